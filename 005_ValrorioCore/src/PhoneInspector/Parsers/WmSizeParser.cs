/*
 * Extracts the physical display resolution from wm size output as a string such as "1080x2400". It
 * fails when the command failed or no "Physical size:" text is present.
 */
using System.Text.RegularExpressions;

using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>Parser output <c>wm size</c> (<c>Physical size: 1080x2400</c>).</summary>
public sealed class WmSizeParser : IParser<string>
{
    private static readonly Regex PhysicalSizeRegex = new(
        @"Physical size:\s*(?<v>\d+x\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public ParseResult<string> Parse(CommandResult raw)
    {
        if (!raw.Ok)
        {
            return ParseResult<string>.Failure($"command status {raw.Status}");
        }

        // The regex scans the whole output rather than line by line, ignores case, and the first
        // occurrence wins.
        var match = PhysicalSizeRegex.Match(raw.StdOut);
        if (!match.Success)
        {
            return ParseResult<string>.Failure("physical size not found");
        }

        return ParseResult<string>.Success(match.Groups["v"].Value);
    }
}
