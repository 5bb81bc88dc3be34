/*
 * One mount row as four plain strings; record value equality compares all four fields.
 */
namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

public sealed record MountEntry(
    string Source,
    string MountPoint,
    string FsType,
    string Options);
