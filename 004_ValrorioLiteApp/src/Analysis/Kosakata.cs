/*
 * Holds the allowed ids and display labels for the journal's bentuk and sistem fields, and
 * converts attribution levels to and from their stored text. Bentuk ids come from PatternTable
 * plus TidakTahu. Sistem ids come from the block diagram, three extra entries and TidakTahu. Both
 * lists are rebuilt on every call, and the Sah checks are what JurnalVonisIO uses to reject lines.
 */
using System;
using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis
{
    public static class Kosakata
    {
        public const string TidakTahu = "tidak_tahu";

        /// <summary>
        /// Each row pairs an id with its label. The labels are translated once, when the class is
        /// first initialized, not on each call.
        /// </summary>
        private static readonly string[][] ExtraSystems = new string[][]
        {
            new string[] { "charging", Bahasa.Translate("Jalur pengisian daya") },
            new string[] { "leak", Bahasa.Translate("Kebocoran tanpa sistem tertentu") },
            new string[] { "bukan_papan", Bahasa.Translate("Bukan kerusakan papan (kabel, konektor, salah pasang)") }
        };

        public static List<string> BentukIds()
        {
            List<string> ids = new List<string>();
            ids.AddRange(PatternTable.SemuaId());
            ids.Add(TidakTahu);
            return ids;
        }

        public static List<string> SistemIds()
        {
            List<string> ids = new List<string>();
            DiagramBlock[] blocks = BlockDiagram.Blocks();
            for (int i = 0; i < blocks.Length; i++)
                ids.Add(blocks[i].Id);
            for (int i = 0; i < ExtraSystems.Length; i++)
                ids.Add(ExtraSystems[i][0]);
            ids.Add(TidakTahu);
            return ids;
        }

        /// <summary>
        /// Matches diagram blocks first, then the extra entries, ignoring case. When nothing
        /// matches it returns the id itself.
        /// </summary>
        public static string SistemLabel(string id)
        {
            if (string.IsNullOrEmpty(id))
                return "";
            if (id == TidakTahu)
                return Bahasa.Translate("tidak tahu");
            DiagramBlock[] blocks = BlockDiagram.Blocks();
            for (int i = 0; i < blocks.Length; i++)
            {
                if (string.Equals(blocks[i].Id, id, StringComparison.OrdinalIgnoreCase))
                    return blocks[i].Label;
            }
            for (int i = 0; i < ExtraSystems.Length; i++)
            {
                if (string.Equals(ExtraSystems[i][0], id, StringComparison.OrdinalIgnoreCase))
                    return ExtraSystems[i][1];
            }
            return id;
        }

        public static string BentukLabel(string id)
        {
            if (string.IsNullOrEmpty(id))
                return "";
            if (id == TidakTahu)
                return Bahasa.Translate("tidak tahu");
            return TeksHasil.NamaPola(id);
        }

        /// <summary>
        /// Empty counts as valid. The lookup is case-sensitive, unlike SistemLabel, so an id that
        /// differs only in case is rejected.
        /// </summary>
        public static bool BentukSah(string id)
        {
            return string.IsNullOrEmpty(id) || BentukIds().Contains(id);
        }

        public static bool SistemSah(string id)
        {
            return string.IsNullOrEmpty(id) || SistemIds().Contains(id);
        }

        public static string AtribusiKeTeks(Atribusi a)
        {
            if (a == Atribusi.Terbukti)
                return "terbukti";
            if (a == Atribusi.SatuTindakan)
                return "satu_tindakan";
            if (a == Atribusi.BanyakTindakan)
                return "banyak_tindakan";
            return "belum_selesai";
        }

        /// <summary>
        /// Trims and lowercases first, so " Terbukti " reads as Terbukti. Empty or unknown text
        /// becomes BelumSelesai, which is also what AtribusiKeTeks writes for any level other than
        /// the three named ones.
        /// </summary>
        public static Atribusi AtribusiDariTeks(string t)
        {
            string text = (t ?? "").Trim().ToLowerInvariant();
            if (text == "terbukti")
                return Atribusi.Terbukti;
            if (text == "satu_tindakan")
                return Atribusi.SatuTindakan;
            if (text == "banyak_tindakan")
                return Atribusi.BanyakTindakan;
            return Atribusi.BelumSelesai;
        }
    }
}
