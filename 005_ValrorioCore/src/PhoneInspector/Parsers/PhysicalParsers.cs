/*
 * Three small parsers over shell command output: one pulls the physical screen density as an int,
 * one finds a refresh rate in display dumps, and one returns trimmed uname text. Each returns a
 * failure result when raw.Ok is false or the expected value is absent.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>
/// Output of <c>wm density</c> looks like <c>Physical density: 480</c>.
/// </summary>
public sealed class WmDensityParser : IParser<int> {
    private static readonly Regex Pattern = new(@"Physical density:\s*(?<v>\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public ParseResult<int> Parse(CommandResult raw) {
        if (!raw.Ok) return ParseResult<int>.Failure($"command status {raw.Status}");
        Match m = Pattern.Match(raw.StdOut);
        // Only the first match counts: Physical density: 480 yields 480, and a number too large
        // for int fails TryParse and becomes a failure.
        if (!m.Success || !int.TryParse(m.Groups["v"].Value, out int dpi))
            return ParseResult<int>.Failure("physical density not found");
        return ParseResult<int>.Success(dpi);
    }
}

/// <summary>
/// Looks for a refresh-rate value in <c>dumpsys display</c> output
/// (<c>fps=</c>, <c>refreshRate=</c> or <c>peakRefreshRate</c>).
/// </summary>
public sealed class DisplayRefreshParser : IParser<double> {
    /// <summary>
    /// Pattern order sets priority, since a later pattern is consulted only when earlier ones found
    /// no positive value. With IgnoreCase, the refreshRate= pattern also matches inside
    /// peakRefreshRate=.
    /// </summary>
    private static readonly Regex[] Patterns = {
        new(@"fps=(?<v>\d+(\.\d+)?)", RegexOptions.Compiled | RegexOptions.IgnoreCase),
        new(@"refreshRate=(?<v>\d+(\.\d+)?)", RegexOptions.Compiled | RegexOptions.IgnoreCase),
        new(@"peakRefreshRate\D*(?<v>\d+(\.\d+)?)", RegexOptions.Compiled | RegexOptions.IgnoreCase),
    };

    public ParseResult<double> Parse(CommandResult raw) {
        if (!raw.Ok) return ParseResult<double>.Failure($"command status {raw.Status}");
        double best = 0;
        foreach (Regex re in Patterns) {
            MatchCollection matches = re.Matches(raw.StdOut);
            foreach (Match m in matches) {
                // Within one pattern the largest value wins: fps=60 and fps=120 give 120. Zero
                // never replaces the starting 0, so output holding only zeros fails.
                if (double.TryParse(m.Groups["v"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > best)
                    best = v;
            }
            if (best > 0) break;
        }
        if (best <= 0) return ParseResult<double>.Failure("refresh rate not found");
        return ParseResult<double>.Success(best);
    }
}

/// <summary>
/// Returns the trimmed output of <c>uname</c>.
/// </summary>
public sealed class UnameParser : IParser<string> {
    public ParseResult<string> Parse(CommandResult raw) {
        if (!raw.Ok) return ParseResult<string>.Failure($"command status {raw.Status}");
        // Surrounding whitespace and the trailing newline are removed, so output that is only
        // whitespace is treated as empty.
        string trimmed = raw.StdOut.Trim();
        if (trimmed.Length == 0) return ParseResult<string>.Failure("empty uname output");
        return ParseResult<string>.Success(trimmed);
    }
}
