/*
 * Extracts logical partitions from lpdump text with a line-by-line state machine. Only lines
 * inside the "Partition table:" section count. A Name line starts a new entry, a Group line sets
 * its group, and each extent row adds to its size. Flush emits the pending entry when a new Name,
 * another section header or the end of input is reached.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>One dynamic-partition entry from a super image's metadata (lpdump).</summary>
public sealed record LpPartition(string Name, string Group, long SizeBytes);

/// <summary>
/// Parses `lpdump` output — the inventory of logical partitions inside a super image
/// (system, vendor, product, odm, oem…), read from its partition table section.
/// </summary>
public sealed class LpdumpParser : IParser<IReadOnlyList<LpPartition>>
{
    /// <summary>
    /// Matches rows that begin with "first .. last" sector numbers followed by whitespace.
    /// </summary>
    private static readonly Regex ExtentRow = new(@"^\s*(\d+)\s*\.\.\s*(\d+)\s+", RegexOptions.Compiled);

    public ParseResult<IReadOnlyList<LpPartition>> Parse(CommandResult raw)
    {
        if (!raw.Ok)
            return ParseResult<IReadOnlyList<LpPartition>>.Failure($"command status {raw.Status}");

        var result = new List<LpPartition>();
        bool inPartitionTable = false;

        // cur is the pending partition name; curGroup and acc belong to it and are reset together
        // in Flush.
        string? cur = null, curGroup = null;
        long acc = 0;

        void Flush()
        {
            // A partition with no Group line gets an empty group, and one with no extent rows gets
            // size 0.
            if (cur != null) result.Add(new LpPartition(cur, curGroup ?? "", acc));
            cur = null; curGroup = null; acc = 0;
        }

        foreach (var rawLine in raw.StdOut.Split('\n'))
        {
            // Strips the carriage return so CRLF output parses the same as LF.
            var line = rawLine.TrimEnd('\r');
            var ln = line.Trim();

            if (ln.StartsWith("Partition table:", StringComparison.OrdinalIgnoreCase))
            { inPartitionTable = true; continue; }
            // Leaving the section flushes first, so lines in later sections never attach to the
            // last partition.
            if (ln.StartsWith("Block device table:", StringComparison.OrdinalIgnoreCase)
                || ln.StartsWith("Group table:", StringComparison.OrdinalIgnoreCase)
                || ln.StartsWith("Super partition layout", StringComparison.OrdinalIgnoreCase))
            { Flush(); inPartitionTable = false; continue; }
            if (!inPartitionTable) continue;

            // "    Name: system_a"
            if (ln.StartsWith("Name:", StringComparison.OrdinalIgnoreCase))
            {
                Flush();
                // Flushing before taking the new name closes off the previous partition with its
                // accumulated size.
                cur = ln.Substring("Name:".Length).Trim();
                continue;
            }
            // "    Group: qti_dynamic_partitions_a"
            if (ln.StartsWith("Group:", StringComparison.OrdinalIgnoreCase))
            {
                curGroup = ln.Substring("Group:".Length).Trim();
                continue;
            }
            // extent row "      0 .. 4111999   linear   super     4096"  -> inclusive sector range
            var m = ExtentRow.Match(line);
            // For "0 .. 4111999" the count is 4112000 sectors, times 512 gives 2105344000 bytes;
            // several extents for one partition add up.
            if (m.Success && cur != null
                && long.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out long first)
                && long.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out long last)
                && last >= first)
            {
                // inclusive range of 512-byte sectors -> bytes
                acc += (last - first + 1) * 512L;
            }
        }
        // Emits the last partition, which no later Name or section header would flush.
        Flush();

        if (result.Count == 0)
            return ParseResult<IReadOnlyList<LpPartition>>.Failure("no lpdump partitions parsed");
        return ParseResult<IReadOnlyList<LpPartition>>.Success(result);
    }
}
