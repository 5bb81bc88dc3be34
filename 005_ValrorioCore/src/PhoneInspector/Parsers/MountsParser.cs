/*
 * Splits each non-blank line of mount output on spaces and keeps its first four fields as an
 * entry, failing when no line has four.
 */
using System;
using System.Collections.Generic;
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>Parses `mount` output (Linux/Android flavour).</summary>
public sealed class MountsParser : IParser<IReadOnlyList<MountEntry>>
{
    public ParseResult<IReadOnlyList<MountEntry>> Parse(CommandResult raw)
    {
        if (!raw.Ok) return ParseResult<IReadOnlyList<MountEntry>>.Failure($"command status {raw.Status}");

        var list = new List<MountEntry>();
        foreach (var rawLine in raw.StdOut.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0) continue;
            // first four space-separated fields of the line
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4) continue;
            // Fields are stored by position only; a line with fewer than four fields is skipped
            // and any fields after the fourth are dropped.
            list.Add(new MountEntry(parts[0], parts[1], parts[2], parts[3]));
        }

        if (list.Count == 0) return ParseResult<IReadOnlyList<MountEntry>>.Failure("no mounts parsed");
        return ParseResult<IReadOnlyList<MountEntry>>.Success(list);
    }
}
