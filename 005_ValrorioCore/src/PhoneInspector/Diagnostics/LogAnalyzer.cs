/*
 * Scans log text line by line against a fixed table of case-insensitive regex rules and turns
 * matching lines into findings tagged with a category, a severity and the source name; it also
 * derives a battery health percentage from charge readings. Analyze tries the rules in table order
 * and keeps only the first rule that matches each line. Findings are deduplicated by category plus
 * snippet and capped per call.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Valrorio.Core.PhoneInspector.Diagnostics
{
    public static class LogAnalyzer
    {
        /// <summary>
        /// Order decides the category when patterns overlap: a line containing both "kernel panic"
        /// and "I/O error" is filed under Boot/Kernel only.
        /// </summary>
        private static readonly Rule[] Rules =
        {
            new(R("kernel panic|unable to handle kernel|internal error:\\s*oops|\\bsError\\b|watchdog.*(bark|bite)|soft ?lockup|hard ?lockup"),
                "Boot/Kernel", LogSeverity.Critical),
            new(R("mmc\\d+:.*error|ufshcd.*(error|fail)|ext4-fs error|f2fs.*error|\\bI/O error\\b|blk_update_request.*error|end_request:.*error"),
                "Storage", LogSeverity.Error),
            new(R("thermal.*shutdown|thermal_shutdown|over ?temp|too hot|emergency.*thermal"),
                "Thermal", LogSeverity.Error),
            new(R("over ?voltage|over ?current|vbus.*(error|fault)|charging.*(disabled|stopped|error)|charger.*(fault|error|not)"),
                "Cas/Power", LogSeverity.Warning),
            new(R("dsi.*(fail|error|timeout)|panel.*(fail|error|not found)|msm_drm.*error|failed to.*(panel|display)"),
                "Display", LogSeverity.Error),
            new(R("avc:\\s*denied"), "SELinux", LogSeverity.Warning),
            new(R("fatal exception|fatal signal|signal 11|sigsegv|beginning of crash|process.*crashed"),
                "Aplikasi", LogSeverity.Error),
            new(R("\\bANR in\\b|not responding"), "Aplikasi", LogSeverity.Warning),
            new(R("lowmemorykiller|out of memory|oom-killer|page allocation failure"),
                "Memori", LogSeverity.Warning),
            new(R("modem.*(crash|reset|fail)|subsys.*restart|ramdump|SSR"),
                "Modem/SubSys", LogSeverity.Error),
        };

        private static Regex R(string p)
            => new(p, RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static IReadOnlyList<LogFinding> Analyze(string source, string text, int maxPerSource = 40)
        {
            var findings = new List<LogFinding>();
            if (string.IsNullOrWhiteSpace(text)) return findings;
            var seen = new HashSet<string>();
            foreach (var rawLine in text.Split('\n'))
            {
                // The cap is checked before each line, so at most maxPerSource findings are
                // returned, and none if it is zero or negative.
                if (findings.Count >= maxPerSource) break;
                // Trim also strips the '\r' that splitting CRLF text on '\n' leaves behind.
                var line = rawLine.Trim();
                if (line.Length == 0) continue;
                foreach (var r in Rules)
                {
                    if (!r.Pattern.IsMatch(line)) continue;
                    var snippet = line.Length > 240 ? line.Substring(0, 240) + "…" : line;
                    // The key is built from the truncated snippet, so two long lines that share
                    // their first 240 characters and category count as one finding.
                    var key = r.Category + "|" + snippet;
                    // A duplicate ends the rule loop for this line rather than falling through to
                    // a later category.
                    if (!seen.Add(key)) break;
                    findings.Add(new LogFinding(r.Category, r.Severity, snippet, source));
                    break;
                }
            }
            return findings;
        }

        public static BatteryHealth ComputeBatteryHealth(int? cycleCount, long? chargeFull, long? chargeFullDesign)
        {
            int? pct = null;
            // Example: chargeFull 3600000 and design 4000000 give 90. A full charge above the
            // design value yields more than 100, and a null or non-positive input leaves pct null.
            if (chargeFull is > 0 && chargeFullDesign is > 0)
                pct = (int)Math.Round(chargeFull.Value * 100.0 / chargeFullDesign.Value);
            return new BatteryHealth(cycleCount, chargeFull, chargeFullDesign, pct);
        }

        private sealed record Rule(Regex Pattern, string Category, LogSeverity Severity);
    }
}
