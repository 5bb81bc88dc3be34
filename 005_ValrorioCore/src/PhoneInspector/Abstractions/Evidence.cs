using System;
using System.Collections.Generic;

namespace Valrorio.Core.PhoneInspector.Abstractions;

/// <summary>
/// Represents a value together with its availability, confidence and the sources it was read from.
/// </summary>
public sealed record Evidence<T>(
    T Value,
    Availability Availability,
    Confidence Confidence,
    IReadOnlyList<SourceRef> Sources,
    DateTimeOffset TimestampUtc)
{
    /// <summary>
    /// Only Known counts; Unknown, Unavailable, Restricted and NotSupported all read as false here.
    /// </summary>
    public bool IsKnown => Availability == Availability.Known;
}

/// <summary>
/// Convenience factory methods for building Evidence wrappers around values.
/// </summary>
public static class Evidence
{
    /// <summary>
    /// With no sources given, an empty shared array is stored instead of the zero-length params
    /// array.
    /// </summary>
    public static Evidence<T> Known<T>(T value, Confidence confidence, params SourceRef[] sources)
        => new(value, Availability.Known, confidence, sources.Length == 0 ? Array.Empty<SourceRef>() : sources, DateTimeOffset.UtcNow);

    /// <summary>
    /// Value is default, so null for reference types; check Availability or IsKnown before reading
    /// it.
    /// </summary>
    public static Evidence<T> Missing<T>(Availability availability)
        => new(default!, availability, Confidence.Unknown, Array.Empty<SourceRef>(), DateTimeOffset.UtcNow);

    /// <summary>
    /// The four helpers below differ only in the Availability they pass, each with Unknown
    /// confidence.
    /// </summary>
    public static Evidence<T> Unknown<T>() => Missing<T>(Availability.Unknown);

    public static Evidence<T> Unavailable<T>() => Missing<T>(Availability.Unavailable);

    public static Evidence<T> Restricted<T>() => Missing<T>(Availability.Restricted);

    public static Evidence<T> NotSupported<T>() => Missing<T>(Availability.NotSupported);
}
