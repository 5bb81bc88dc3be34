/*
 * Turns one recording into a Hasil and serialises its segments as JSON. DariTeks parses CSV text,
 * reads its metadata, clips it to the boot window and measures the key pad. DariLarik wraps arrays
 * already on screen and has no metadata. Both pass their data to Selesaikan, which runs the
 * signature engine, then the boot timeline, pattern and phase map, then the diagram state and two
 * report pages. A failure before the reports fills Galat and returns with Ok false, while a report
 * failure becomes error pages and Ok stays true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Valrorio.Lite.App.Services;
using PmicDiagram;

namespace Valrorio.Lite.App.Analysis
{
    public static class JalankanAnalisa
    {
        /// <summary>Hasil satu jalan. Ok=false berarti Galat terisi.</summary>
        public sealed class Hasil
        {
            /// <summary>
            /// Only the last step of Selesaikan sets this to true. Every early return leaves it
            /// false with Galat filled.
            /// </summary>
            public bool Ok;
            public string Galat = "";
            public string NamaRekaman = "";
            public string Folder = "";

            public CaptureMeta Meta;
            public WaveSignature Sidik;
            /// <summary>
            /// This holds the clipped time array, so the segment indices in Sidik point into it,
            /// and SegmenJson reads them that way.
            /// </summary>
            public double[] Waktu;   // sumbu mendatar grafik
            /// <summary>
            /// Garis, Pola and Fase stay null for charging recordings and when no boot window
            /// exists, because the boot layer is skipped.
            /// </summary>
            public BootTimeline Garis;
            public PatternResult Pola;
            public BootPhaseMap Fase;
            public KeadaanDiagram Keadaan;

            public string Observasi = "";
            public string Analisis = "";
        }

        /// <summary>Analisa rekaman dari teks berkasnya.</summary>
        public static Hasil DariTeks(string isiPolos, string namaSumber)
        {
            var h = new Hasil();
            h.NamaRekaman = namaSumber ?? "";

            // Null or empty text stops here, before any parsing or metadata reading.
            if (string.IsNullOrEmpty(isiPolos))
            {
                h.Galat = Bahasa.Translate("Rekamannya kosong.");
                return h;
            }

            var p = new SignatureParams();

            Valrorio.Lite.App.Services.CurrentCsv.Result read;
            try
            {
                using (var ms = CaptureFile.AsStream(isiPolos))
                    read = Valrorio.Lite.App.Services.CurrentCsv.Read(ms, 600000);
            }
            catch (Exception e) { h.Galat = Bahasa.Translate("Gagal membaca rekaman — ") + e.Message; return h; }

            // A reader that reports failure supplies its own Error text. Exceptions from opening
            // or reading the stream are caught separately above.
            if (!read.Ok) { h.Galat = Bahasa.Translate("Gagal membaca rekaman — ") + read.Error; return h; }
            if (read.TimeCurrent.Count < 2)
            { h.Galat = Bahasa.Translate("Rekaman ini tidak membawa satu pun kolom arus yang dapat dibaca."); return h; }

            CaptureMeta meta = CaptureMeta.Read(isiPolos);
            meta.SourceName = namaSumber ?? "";

            // Voltage arrays are passed only when they hold more than one point. Otherwise null is
            // passed, so clipping leaves the voltage axis out.
            JalurAnalisa.WindowClip clip = JalurAnalisa.ClipToBootWindow(meta,
                read.TimeCurrent.ToArray(), read.Current.ToArray(),
                read.TimeVolt.Count > 1 ? read.TimeVolt.ToArray() : null,
                read.Volt.Count > 1     ? read.Volt.ToArray()     : null, p);

            // The key pad is measured from the full read result, not from the clipped arrays.
            KeySense key = JalurAnalisa.UkurPadTombol(meta, read, p);

            if (clip.Time == null || clip.Time.Length < 2)
            {
                // The message names the window that was applied, or a generic word when no
                // clipping took place.
                h.Galat = string.Format(
                    Bahasa.Translate("Rekaman ini berisi kurang dari dua titik di dalam jendela {0}-nya."),
                    clip.Analysed != null ? clip.Analysed.Name : Bahasa.Translate("pengukuran"));
                return h;
            }

            // BootNeverAttempted makes Selesaikan skip the boot layer and tells the report that
            // power was never pressed.
            return Selesaikan(h, meta, clip, key, p, clip.BootNeverAttempted);
        }

        /// <summary>
        /// Analisa rekaman di layar tanpa berkas di baliknya; metadata-nya kosong.
        /// </summary>
        public static Hasil DariLarik(double[] waktu, double[] arus, string namaSumber)
        {
            var h = new Hasil();
            h.NamaRekaman = namaSumber ?? "";

            if (waktu == null || arus == null || waktu.Length < 2)
            { h.Galat = Bahasa.Translate("Rekaman di layar berisi kurang dari dua titik."); return h; }

            var p = new SignatureParams();
            // The bare clip has no voltage, levels or window. With meta null, Selesaikan passes a
            // NaN shunt ceiling, Unknown battery and a zero sample rate.
            var clip = new JalurAnalisa.WindowClip();
            clip.Time = waktu;
            clip.Current = arus;
            return Selesaikan(h, null, clip, null, p, false);
        }

        /// <summary>
        /// Menyusun sidik → garis → pola → fase → keadaan → laporan, dipakai oleh
        /// kedua sumber (berkas & rekaman di layar).
        /// </summary>
        private static Hasil Selesaikan(Hasil h, CaptureMeta meta, JalurAnalisa.WindowClip clip,
                                        KeySense key, SignatureParams p, bool bootTakSempatDicoba)
        {
            // Meta and Waktu are set before the engine runs, so they are present even in a failed
            // Hasil.
            h.Meta = meta;
            h.Waktu = clip.Time;

            try
            {
                h.Sidik = SignatureEngine.Analyse(
                    clip.Time, clip.Current, p,
                    meta == null ? double.NaN : meta.ShuntCeilingMilliAmps,
                    clip.VoltTime, clip.Volt,
                    meta == null ? BatteryPresence.Unknown : meta.Battery,
                    meta == null ? 0 : meta.SampleRateSps,
                    clip.Levels, key);
            }
            catch (Exception e) { h.Galat = Bahasa.Translate("Mesin sidik gagal — ") + e.Message; return h; }

            // The engine reports non-increasing time as a flag rather than throwing, and that flag
            // is treated as fatal here.
            if (h.Sidik.Flags.Contains("TIME_NOT_INCREASING"))
            { h.Galat = Bahasa.Translate("Kolom waktu rekaman ini tidak naik (nilainya sama semua atau terbalik), jadi tidak dapat dianalisa."); return h; }

            // Rekaman pengisian (daya masuk lewat USB): lapisan boot tidak dijalankan.
            bool pengisian = meta != null && meta.RailFromUsb;

            // The steps run in order because each one takes the outputs of the steps before it:
            // the timeline needs Sidik, and the pattern and phase map need both Sidik and Garis.
            if (!pengisian && !bootTakSempatDicoba)
            {
                try { h.Garis = BootTimeline.Build(h.Sidik, p); }
                catch (Exception e) { h.Galat = Bahasa.Translate("Lapisan boot gagal — ") + e.Message; return h; }

                try { h.Pola = PatternTable.Match(h.Sidik, h.Garis, meta, BerkasBobotPola.Muat()); }
                catch (Exception e) { h.Galat = Bahasa.Translate("Lapisan boot gagal — ") + e.Message; return h; }

                try { h.Fase = BootPhaseMap.Build(h.Sidik, h.Garis, meta, p); }
                catch (Exception e) { h.Galat = Bahasa.Translate("Lapisan boot gagal — ") + e.Message; return h; }
            }

            // The charging map exists only for charging recordings, which is exactly when Fase is
            // null.
            PetaPengisian petaPengisian = pengisian ? FasePengisian.Build(h.Sidik, meta) : null;

            // This is three-valued: null when there is no meta or the LCD is Unknown, true for
            // Connected, and false for any other known value.
            bool? lcdYaTerpasang = (meta != null && meta.Lcd != LcdPresence.Unknown)
                ? (bool?)(meta.Lcd == LcdPresence.Connected) : null;

            // The diagram state is built even when Fase is null, from the charging map or from
            // nothing at all.
            h.Keadaan = KeadaanGelombang.Dari(h.Fase, lcdYaTerpasang, petaPengisian);

            // A short pattern overrides timings in the state that has already been built, so it
            // must run after KeadaanGelombang.Dari.
            if (BootReport.IsShortPattern(h.Pola))
                KeadaanGelombang.TerapkanShort(h.Keadaan, BootReport.ShortTimingFrom(h.Pola, h.Sidik));

            try
            {
                string[] na = BootReport.BuildReports(new BootReport.CaptureInput
                {
                    RecordingName = h.NamaRekaman,
                    Meta = meta,
                    Signature = h.Sidik,
                    PhaseMap = h.Fase,
                    Pattern = h.Pola,
                    SampleTimes = clip.Time,
                    SampleCurrents = clip.Current,
                    IsCharging = pengisian,
                    PowerNeverPressed = bootTakSempatDicoba
                });
                // BuildReports returns the observation page at index 0 and the analysis page at
                // index 1.
                h.Observasi = na[0];
                h.Analisis  = na[1];
            }
            catch (Exception e)
            {
                // Both pages get the full exception text, and the result still counts as Ok.
                h.Observasi = AnalisisHtml.Gagal(Bahasa.Translate("merakit halaman observasi"), e.ToString());
                h.Analisis  = AnalisisHtml.Gagal(Bahasa.Translate("merakit halaman analisis"),  e.ToString());
            }

            h.Ok = true;
            return h;
        }

        /// <summary>Warna hex per jenis segmen.</summary>
        public static string HexSegmen(SegmentKind k)
        {
            switch (k)
            {
                case SegmentKind.Idle:    return "#5A6577";
                case SegmentKind.Plateau: return "#00C8FF";
                case SegmentKind.Active:  return "#31D07B";
                case SegmentKind.Ramp:    return "#FFB020";
                case SegmentKind.Spike:   return "#E879F9";
                case SegmentKind.Clipped: return "#FF5C5C";
                // Any kind not listed above gets neutral grey.
                default:                  return "#969696";
            }
        }

        /// <summary>
        /// JSON segmen rekaman beserta nama dan warnanya, serta blok/peran dari
        /// keadaan diagram.
        /// </summary>
        public static string SegmenJson(Hasil h)
        {
            var s = new StringBuilder(4096);
            s.Append("{\n  \"valrorio\": \"segmen\",\n  \"versi\": 2,\n");
            s.Append("  \"basis_waktu\": \"detik-berkas-mentah\",\n");
            s.Append("  \"rekaman\": ").Append(EscJson(h == null ? null : h.NamaRekaman)).Append(",\n");

            s.Append("  \"capture_id\": ").Append(EscJson(h == null || h.Meta == null ? null : h.Meta.CaptureId)).Append(",\n");

            // With a null Hasil every field writes null and both arrays come out empty, so the
            // output is still valid JSON.
            KeadaanDiagram k = h == null ? null : h.Keadaan;
            s.Append("  \"catatan\": ").Append(EscJson(k == null ? null : k.Catatan)).Append(",\n");
            EscStage(s, "blok", k == null ? null : k.Blok);
            EscStage(s, "peran", k == null ? null : k.Peran);

            s.Append("  \"segmen\": [");
            // Segments are written only when both the segment list and the time axis are
            // non-empty.
            if (h != null && h.Sidik != null && h.Sidik.Segments != null && h.Sidik.Segments.Count > 0
                && h.Waktu != null && h.Waktu.Length > 0)
            {
                bool pertama = true;
                for (int i = 0; i < h.Sidik.Segments.Count; i++)
                {
                    WaveSegment g = h.Sidik.Segments[i];
                    // Indices are clamped to the time axis. For example, EndIndex 1200 on 1000
                    // times becomes 999, and a segment whose end is then before its start is
                    // dropped.
                    int a = g.StartIndex < 0 ? 0 : g.StartIndex;
                    int b = g.EndIndex >= h.Waktu.Length ? h.Waktu.Length - 1 : g.EndIndex;
                    if (b < a) continue;
                    if (!pertama) s.Append(',');
                    pertama = false;
                    // The "R" format with invariant culture writes dot decimals and values that
                    // parse back exactly.
                    s.Append("\n    { \"mulai\": ").Append(h.Waktu[a].ToString("R", CultureInfo.InvariantCulture))
                     .Append(", \"selesai\": ").Append(h.Waktu[b].ToString("R", CultureInfo.InvariantCulture))
                     .Append(", \"jenis\": ").Append(((int)g.Kind).ToString(CultureInfo.InvariantCulture))
                     .Append(", \"nama\": ").Append(EscJson(TeksHasil.SegmentKindLabel(g.Kind)))
                     .Append(", \"warna\": ").Append(EscJson(HexSegmen(g.Kind))).Append(" }");
                }
                // The line break before the closing bracket is added only when something was
                // written, so an empty list prints as [].
                if (!pertama) s.Append("\n  ");
            }
            s.Append("]\n}\n");
            return s.ToString();
        }

        private static void EscStage(StringBuilder s, string key, Dictionary<string, BlockState> peta)
        {
            // The entry always ends with a comma, because the "segmen" key follows it. Null or
            // empty ids are skipped.
            s.Append("  ").Append(EscJson(key)).Append(": [");
            if (peta != null && peta.Count > 0)
            {
                bool pertama = true;
                // Keadaan ditulis sebagai angka enum, bukan teksnya.
                foreach (KeyValuePair<string, BlockState> kv in peta)
                {
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    if (!pertama) s.Append(',');
                    pertama = false;
                    s.Append("\n    { \"id\": ").Append(EscJson(kv.Key))
                     .Append(", \"keadaan\": ").Append(((int)kv.Value).ToString(CultureInfo.InvariantCulture)).Append(" }");
                }
                if (!pertama) s.Append("\n  ");
            }
            s.Append("],\n");
        }

        /// <summary>String JSON dengan escape dasarnya; karakter kontrol lain ditulis sebagai \u-escape.</summary>
        private static string EscJson(string s)
        {
            // Null becomes the bare JSON literal null, without quotes.
            if (s == null) return "null";
            var b = new StringBuilder(s.Length + 8);
            b.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"':  b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n");  break;
                    case '\r': b.Append("\\r");  break;
                    case '\t': b.Append("\\t");  break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                        else b.Append(c);
                        break;
                }
            }
            b.Append('"');
            return b.ToString();
        }
    }
}
