/*
 * Holds raw block-device data: the entries read from the proc partition table, plus several
 * string-to-string maps and a flag for whether sys was readable. Every map defaults to one shared
 * empty dictionary, so no property is null when unset. Proc and Dev can only be given at
 * construction, while the other maps may be replaced later.
 */
using Valrorio.Core.PhoneInspector.Parsers;

namespace Valrorio.Core.PhoneInspector.Inspectors;
public sealed class BlockRawData {
    public IReadOnlyList<ProcPartitionEntry> Proc { get; init; } = Array.Empty<ProcPartitionEntry>();
    public IReadOnlyDictionary<string, string> Dev { get; init; } = EmptyMap;
    public IReadOnlyDictionary<string, string> Size { get; set; } = EmptyMap;
    public IReadOnlyDictionary<string, string> Ro { get; set; } = EmptyMap;
    public IReadOnlyDictionary<string, string> Removable { get; set; } = EmptyMap;
    public IReadOnlyDictionary<string, string> LogicalBlock { get; set; } = EmptyMap;
    public IReadOnlyDictionary<string, string> PhysicalBlock { get; set; } = EmptyMap;
    public IReadOnlyDictionary<string, string> PartitionFlag { get; set; } = EmptyMap;
    public IReadOnlyDictionary<string, string> ByName { get; set; } = EmptyMap;
    public bool SysReadable { get; set; }
    /// <summary>
    /// Although this is declared after the properties, it is static, so it is assigned before any
    /// instance initializer reads it.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> EmptyMap = new Dictionary<string, string>();
}
