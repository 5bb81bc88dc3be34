/*
 * Holds the brand, model, market variant and board revision a device reports, and compares two
 * identities field by field without regard to case. The hash upper-cases each field, so identities
 * that differ only in letter case hash alike. ToString builds a readable label that fills in
 * missing parts.
 */
using System;

namespace Valrorio.Core.Model;

/// <summary>
/// Brand / Model / MarketVariant as the device itself reports them, unmapped.
/// A probe's identity does not guarantee it has a Diode Mode module.
/// </summary>
public sealed class DeviceIdentity : IEquatable<DeviceIdentity>
{
    public string Brand { get; set; }

    public string Model { get; set; }

    public string MarketVariant { get; set; }

    public string BoardRevision { get; set; }

    /// <summary>
    /// Null, empty and whitespace-only revisions all count as absent.
    /// </summary>
    public bool HasBoardRevision
    {
        get { return !string.IsNullOrWhiteSpace(BoardRevision); }
    }

    public bool Equals(DeviceIdentity other)
    {
        if (other == null)
        {
            return false;
        }
        // Two null fields match each other but never a non-null string, so "abc" equals "ABC" but
        // null does not equal "".
        return string.Equals(Brand, other.Brand, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Model, other.Model, StringComparison.OrdinalIgnoreCase)
            && string.Equals(MarketVariant, other.MarketVariant, StringComparison.OrdinalIgnoreCase)
            && string.Equals(BoardRevision, other.BoardRevision, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as DeviceIdentity);
    }

    public override int GetHashCode()
    {
        // A null field adds 0 to the hash.
        return (((17 * 31 + (Brand == null ? 0 : Brand.ToUpperInvariant().GetHashCode())) * 31
            + (Model == null ? 0 : Model.ToUpperInvariant().GetHashCode())) * 31
            + (MarketVariant == null ? 0 : MarketVariant.ToUpperInvariant().GetHashCode())) * 31
            + (BoardRevision == null ? 0 : BoardRevision.ToUpperInvariant().GetHashCode());
    }

    public override string ToString()
    {
        // For example, Brand "X", Model null and MarketVariant "EU" give "X ? (EU)".
        string core = (Brand ?? "?") + " " + (Model ?? "?");
        if (!string.IsNullOrWhiteSpace(MarketVariant))
        {
            core = core + " (" + MarketVariant + ")";
        }
        return HasBoardRevision ? core + " rev " + BoardRevision : core;
    }
}
