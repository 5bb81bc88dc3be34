/*
 * Loads the pattern interpreter's weights and thresholds from JSON text and caches one
 * PatternWeights instance for the whole app. Muat first asks SumberKonten for the shared text and
 * falls back to the embedded resource from BacaBundel when that text is blank. It then hands the
 * text to Urai, which copies each known key onto a freshly constructed PatternWeights through the
 * Baca overloads, so any key that is missing or malformed keeps its constructor default. The cache
 * and Sumber are set together under one lock. Callers that bring in new data call Lupakan, and the
 * next Muat rebuilds the cache from the sources.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>
    /// Pemuat <c>pola-bobot.json</c> ke <see cref="PatternWeights"/> — bobot serta ambang
    /// aturan heuristik interpreter pola.
    ///
    /// Dua sumber, menurut urutan prioritas:
    ///   1. Repositori bersama (lewat <see cref="SumberKonten"/>).
    ///   2. Bundel aplikasi (<see cref="BacaBundel"/>) bila sumber bersama kosong.
    /// Keduanya tak ada / rusak → <c>new PatternWeights()</c> (nilai bobot bawaan, sehingga
    /// aplikasi tak pernah macet).
    /// </summary>
    public static class BerkasBobotPola
    {
        /// <summary>
        /// Used both as the lookup name for the shared source and as the suffix matched against
        /// embedded resource names in BacaBundel.
        /// </summary>
        public const string NamaBerkas = "pola-bobot.json";

        /// <summary>
        /// Guards muatan across Muat and Lupakan, so concurrent first calls wait and receive the
        /// same instance instead of each reading the sources.
        /// </summary>
        static readonly object gembok = new object();
        /// <summary>
        /// The cached result; null means "load on next Muat". A default instance produced from
        /// empty or broken text is cached too, so a failed load is not retried until Lupakan runs.
        /// </summary>
        static PatternWeights muatan;

        /// <summary>Asal data yang sedang dipakai — "bersama" atau "bundel" — untuk tanda tampilan.</summary>
        public static string Sumber = "";

        /// <summary>
        /// Muat (atau kembalikan dari muatan lama) bobot pola. Sumber bersama lebih diutamakan
        /// dari bundel — lihat <see cref="SumberKonten"/>. Tak pernah melempar.
        /// </summary>
        public static PatternWeights Muat()
        {
            // The lock is held through all source reads and parsing, so a slow read blocks every
            // other caller of Muat and Lupakan.
            lock (gembok)
            {
                if (muatan != null) return muatan;

                string teks = "";
                string asal = "bersama";
                // An exception from the shared source is treated the same as an empty answer, so
                // control falls through to the bundle.
                try { teks = SumberKonten.TeksBersama(NamaBerkas); }
                catch { teks = ""; }

                // Only blank text triggers the fallback. Non-blank but malformed shared text is
                // not replaced by the bundle: it goes to Urai, yields defaults, and Sumber stays
                // "bersama".
                if (string.IsNullOrWhiteSpace(teks))
                {
                    teks = BacaBundel();
                    asal = "bundel";
                }

                // Sumber changes only when a load actually happens. After Lupakan it keeps the
                // previous origin until the next Muat.
                Sumber = asal;
                muatan = Urai(teks);
                return muatan;
            }
        }

        /// <summary>
        /// Lupakan muatan yang ditembolok — dipanggil setelah data baru tiba, agar pembacaan
        /// berikutnya memakai isi terbaru.
        /// </summary>
        public static void Lupakan()
        {
            // Clearing the reference is enough, because Muat's null check decides whether to
            // reload.
            lock (gembok) muatan = null;
        }

        /// <summary>
        /// Urai dokumen pola-bobot (teks) menjadi <see cref="PatternWeights"/>. Teks kosong /
        /// JSON rusak → instance baru. Kunci yang tak ada dalam dokumen tetap memegang nilai
        /// awal (bobot bawaan), agar berkas lama yang belum tahu kunci baru tetap berjalan.
        /// </summary>
        public static PatternWeights Urai(string teks)
        {
            // Starts from the constructor's defaults, which every early return and every absent
            // key below falls back to.
            PatternWeights b = new PatternWeights();
            if (string.IsNullOrWhiteSpace(teks)) return b;

            try
            {
                using JsonDocument dok = JsonDocument.Parse(teks);
                JsonElement j = dok.RootElement;
                // A root that is an array, string or number carries no named keys, so all defaults
                // are kept.
                if (j.ValueKind != JsonValueKind.Object) return b;

                // Lookups are case-sensitive and exact, so the version must be under the lowercase
                // key "versi", while every other key matches its property name spelling.
                b.Version = Baca(j, "versi", b.Version);
                b.ScoreFloor = Baca(j, "ScoreFloor", b.ScoreFloor);
                b.ShowMax = Baca(j, "ShowMax", b.ShowMax);
                b.DeadIdleMilliAmps = Baca(j, "DeadIdleMilliAmps", b.DeadIdleMilliAmps);
                b.HardShortSaturatedFraction = Baca(j, "HardShortSaturatedFraction", b.HardShortSaturatedFraction);
                b.RailSagMilliVolts = Baca(j, "RailSagMilliVolts", b.RailSagMilliVolts);
                b.RegulatedShortSpikeRatio = Baca(j, "RegulatedShortSpikeRatio", b.RegulatedShortSpikeRatio);
                b.PeriodicIntervalCv = Baca(j, "PeriodicIntervalCv", b.PeriodicIntervalCv);
                b.ProtectionDutyMax = Baca(j, "ProtectionDutyMax", b.ProtectionDutyMax);
                b.AmplitudeTrendRatio = Baca(j, "AmplitudeTrendRatio", b.AmplitudeTrendRatio);
                b.AmplitudeFlatTolerance = Baca(j, "AmplitudeFlatTolerance", b.AmplitudeFlatTolerance);
                b.FinalActivityRippleMilliAmps = Baca(j, "FinalActivityRippleMilliAmps", b.FinalActivityRippleMilliAmps);
                b.LastChangeEarlyFraction = Baca(j, "LastChangeEarlyFraction", b.LastChangeEarlyFraction);
                b.FlatLevelToleranceFraction = Baca(j, "FlatLevelToleranceFraction", b.FlatLevelToleranceFraction);
                b.PartialSaturationFraction = Baca(j, "PartialSaturationFraction", b.PartialSaturationFraction);
                // Integer fields go through the int overload, so a fractional or out-of-range
                // number leaves the default rather than being truncated.
                b.MinPeriodicEvents = Baca(j, "MinPeriodicEvents", b.MinPeriodicEvents);
                b.HighLevelMilliAmps = Baca(j, "HighLevelMilliAmps", b.HighLevelMilliAmps);
                b.PriorUp = Baca(j, "PriorUp", b.PriorUp);
                b.PriorDown = Baca(j, "PriorDown", b.PriorDown);

                b.P1IdleLow = Baca(j, "P1IdleLow", b.P1IdleLow);
                b.P1NoEvents = Baca(j, "P1NoEvents", b.P1NoEvents);
                b.P1FinalAtIdle = Baca(j, "P1FinalAtIdle", b.P1FinalAtIdle);
                b.P2HighDraw = Baca(j, "P2HighDraw", b.P2HighDraw);
                b.P2RailSag = Baca(j, "P2RailSag", b.P2RailSag);
                b.P3FlatSingle = Baca(j, "P3FlatSingle", b.P3FlatSingle);
                b.P3AboveIdle = Baca(j, "P3AboveIdle", b.P3AboveIdle);
                b.P3EndsFlat = Baca(j, "P3EndsFlat", b.P3EndsFlat);
                b.P3NoInrush = Baca(j, "P3NoInrush", b.P3NoInrush);
                b.P4MinEvents = Baca(j, "P4MinEvents", b.P4MinEvents);
                b.P4RegularSpacing = Baca(j, "P4RegularSpacing", b.P4RegularSpacing);
                b.P4AmpFlat = Baca(j, "P4AmpFlat", b.P4AmpFlat);
                b.P4DutyLow = Baca(j, "P4DutyLow", b.P4DutyLow);
                b.P5MinEvents = Baca(j, "P5MinEvents", b.P5MinEvents);
                b.P5AmpRising = Baca(j, "P5AmpRising", b.P5AmpRising);
                b.P5AttemptStructure = Baca(j, "P5AttemptStructure", b.P5AttemptStructure);
                b.P6InrushPresent = Baca(j, "P6InrushPresent", b.P6InrushPresent);
                b.P6ManyStates = Baca(j, "P6ManyStates", b.P6ManyStates);
                b.P6LastChangeEarly = Baca(j, "P6LastChangeEarly", b.P6LastChangeEarly);
                b.P6FinalQuiet = Baca(j, "P6FinalQuiet", b.P6FinalQuiet);
                b.P7InrushPresent = Baca(j, "P7InrushPresent", b.P7InrushPresent);
                b.P7ManyStates = Baca(j, "P7ManyStates", b.P7ManyStates);
                b.P7EndsHigh = Baca(j, "P7EndsHigh", b.P7EndsHigh);
                b.P7FinalActive = Baca(j, "P7FinalActive", b.P7FinalActive);
                b.P8DownTrend = Baca(j, "P8DownTrend", b.P8DownTrend);
                b.P8FirstAboveLast = Baca(j, "P8FirstAboveLast", b.P8FirstAboveLast);
                b.P8NoIdlePrefix = Baca(j, "P8NoIdlePrefix", b.P8NoIdlePrefix);
                b.P9NotClipped = Baca(j, "P9NotClipped", b.P9NotClipped);
                b.P9HighFlat = Baca(j, "P9HighFlat", b.P9HighFlat);
                b.P9NoInrush = Baca(j, "P9NoInrush", b.P9NoInrush);
                b.P9NoStaircase = Baca(j, "P9NoStaircase", b.P9NoStaircase);
                b.P10SatPartial = Baca(j, "P10SatPartial", b.P10SatPartial);
                b.P10SatRuns = Baca(j, "P10SatRuns", b.P10SatRuns);
                b.P11SpikeNotHeld = Baca(j, "P11SpikeNotHeld", b.P11SpikeNotHeld);
                b.P11NoRailSag = Baca(j, "P11NoRailSag", b.P11NoRailSag);
                b.P11LowFinal = Baca(j, "P11LowFinal", b.P11LowFinal);
                b.P11HasAttempt = Baca(j, "P11HasAttempt", b.P11HasAttempt);
                b.P1aIdleLow = Baca(j, "P1aIdleLow", b.P1aIdleLow);
                b.P1aNoEvents = Baca(j, "P1aNoEvents", b.P1aNoEvents);
                b.P1aPadNeverRose = Baca(j, "P1aPadNeverRose", b.P1aPadNeverRose);
                b.P1bPadRose = Baca(j, "P1bPadRose", b.P1bPadRose);
                b.P1bPressNotSeen = Baca(j, "P1bPressNotSeen", b.P1bPressNotSeen);
                b.P1bNoEvents = Baca(j, "P1bNoEvents", b.P1bNoEvents);
                b.P1cPadRose = Baca(j, "P1cPadRose", b.P1cPadRose);
                b.P1cPressSeen = Baca(j, "P1cPressSeen", b.P1cPressSeen);
                b.P1cNoEvents = Baca(j, "P1cNoEvents", b.P1cNoEvents);
                b.P1cFinalAtIdle = Baca(j, "P1cFinalAtIdle", b.P1cFinalAtIdle);
                b.P3NoPmicSurge = Baca(j, "P3NoPmicSurge", b.P3NoPmicSurge);
                b.P6PmicSurgePresent = Baca(j, "P6PmicSurgePresent", b.P6PmicSurgePresent);
                b.P7PmicSurgePresent = Baca(j, "P7PmicSurgePresent", b.P7PmicSurgePresent);
                b.P9NoPmicSurge = Baca(j, "P9NoPmicSurge", b.P9NoPmicSurge);
            }
            catch (Exception) { /* dokumen rusak → pakai nilai bawaan */ }
            // Only JsonDocument.Parse can throw here, and it does so before any field is assigned,
            // so broken JSON returns a fully default instance rather than a half-filled one.
            return b;
        }

        // ── pembaca nilai toleran-hilang ──────────────────────────────────────────

        static double Baca(JsonElement b, string c, double d)
        {
            // Accepts only a JSON number. For example, "ShowMax": "5" is a string, so it fails the
            // ValueKind check and d is returned unchanged.
            return b.TryGetProperty(c, out JsonElement e)
                && e.ValueKind == JsonValueKind.Number
                && e.TryGetDouble(out double hsl) ? hsl : d;
        }

        static int Baca(JsonElement b, string c, int d)
        {
            // TryGetInt32 fails on values such as 2.5 or 5000000000, and the default d is kept in
            // those cases.
            return b.TryGetProperty(c, out JsonElement e)
                && e.ValueKind == JsonValueKind.Number
                && e.TryGetInt32(out int hsl) ? hsl : d;
        }

        static string BacaBundel()
        {
            try
            {
                Assembly asm = typeof(BerkasBobotPola).Assembly;
                // Manifest resource names usually carry a namespace or folder prefix, so matching
                // is by case-insensitive suffix, and the first readable match wins.
                foreach (string nama in asm.GetManifestResourceNames())
                    if (nama.EndsWith(NamaBerkas, StringComparison.OrdinalIgnoreCase))
                        using (Stream flow = asm.GetManifestResourceStream(nama))
                        {
                            // A null stream skips to the next matching name. Leaving through
                            // continue still disposes the using block.
                            if (flow == null) continue;
                            // Returns the whole resource text at once. Disposing the reader also
                            // closes the underlying stream.
                            using (StreamReader baca = new StreamReader(flow)) return baca.ReadToEnd();
                        }
            }
            catch (Exception) { }
            // No matching resource, or any read error, yields an empty string, which Urai turns
            // into a default PatternWeights.
            return "";
        }
    }
}
