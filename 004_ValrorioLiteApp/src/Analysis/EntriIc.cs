/*
 * Plain data records for an IC catalogue: EntriIc is one searchable catalogue row with short
 * package summaries, while TipeIc, KemasanIc and PinIc carry a looked-up type with full package
 * and pin detail. EntriIc computes its diode, boardview and pin-count readouts from its Kemasan
 * array on every read. Its normalized match keys stay empty until NormalizeKeys runs.
 */
namespace Valrorio.Lite.App.Analysis {

    // Data

    /// <summary>Satu baris di katalog: sebutan yang dicari → kemasan + jumlah pinnya.</summary>
    public sealed class EntriIc {

        public string Tipe = "";                // nama kanonik, contoh "SM6225"

        public string Kategori = "";            // "Prosesor"/"PMIC"/"Charger"/...

        public string Berkas = "";

        public string[] Alias = System.Array.Empty<string>();

        public KemasanRingkas[] Kemasan = System.Array.Empty<KemasanRingkas>();

        public int JumlahNama;



        /// <summary>Ada donor dioda.</summary>

        public bool AdaDiodeIc {

            // Exact, case-sensitive match on the source code "D"; false when Kemasan is empty.
            get { return System.Array.Exists(Kemasan, k => k.Sumber == "D"); }

        }

        /// <summary>Ada boardview-nya.</summary>

        public bool AdaBoardview {

            // Same check with "b", and also case-sensitive, unlike KemasanIc.DariBoardview.
            get { return System.Array.Exists(Kemasan, k => k.Sumber == "b"); }

        }



        public string TeksJumlahPin {

            get {

                // Collects distinct pin counts in first-seen order, so packages with 48, 48 and 64
                // pins give "48 / 64"; no packages give an empty string.
                var dipakai = new System.Collections.Generic.List<string>();

                for (int i = 0; i < Kemasan.Length; i++) {

                    string t = Kemasan[i].JumlahPin.ToString();

                    if (!dipakai.Contains(t)) dipakai.Add(t);

                }

                return string.Join(" / ", dipakai);

            }

        }



        // Kunci pencocok yang sudah dinormalkan (DataPinIc.Normal).

        public string NamaPin = "";

        public string KunciTipe = "";

        public string[] KunciAlias = System.Array.Empty<string>();

        public string KunciPin = "";



        /// <summary>
        /// Must run after Tipe, NamaPin and Alias are set, and again whenever they change, because
        /// the keys are computed here and not on read; KunciAlias is rebuilt with the same length
        /// and order as Alias.
        /// </summary>
        internal void NormalizeKeys() {

            KunciTipe = DataPinIc.Normal(Tipe); KunciPin = DataPinIc.Normal(NamaPin);

            KunciAlias = new string[Alias.Length];

            for (int i = 0; i < Alias.Length; i++) KunciAlias[i] = DataPinIc.Normal(Alias[i]);

        }

    }



    public sealed class KemasanRingkas {

        public string Sumber = "";

        public int JumlahPin;

    }



    public sealed class PowerPinRef {

        public string Nama = "";

        public string Kelas = "";

        public string Katalog = "";

    }



    /// <summary>Hasil pemeriksaan sebutan terhadap katalog.</summary>

    public sealed class TipeIc {

        public string Tipe = "";

        public string Kategori = "";

        public string[] Alias = System.Array.Empty<string>();

        public KemasanIc[] Kemasan = System.Array.Empty<KemasanIc>();

    }



    public sealed class KemasanIc {

        public string Sumber = "";

        public string Ref = "";

        public int JumlahPin;

        public bool Bulat;

        public double Rasio = 1;

        public string Pin1 = "";

        public PinIc[] Pins = System.Array.Empty<PinIc>();



        public const string SumberBoardview = "boardview";

        /// <summary>
        /// Compares case-insensitively with "boardview", so "Boardview" also counts.
        /// </summary>
        public bool DariBoardview { get { return string.Equals(Sumber, SumberBoardview, System.StringComparison.OrdinalIgnoreCase); } }



    }



    public sealed class PinIc {

        public string Pin = "";

        public string Nama = "";

        public string Kategori = "";

        public string Status = "";

        public double X, Y, W, H;

        /// <summary>Indeks pin ke-n.</summary>

        public int Indeks;

        public double? Dioda;

    }



}
