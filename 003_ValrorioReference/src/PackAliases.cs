namespace Valrorio.Reference {
/// <summary>Which kind of key each capture row carries.</summary>
public static class ValrorioCaptureKeySource {
    /// <summary>A capture key drawn by the application.</summary>
    public const byte AppKey = 1;
    /// <summary>A capture key supplied by the board.</summary>
    public const byte BoardKey = 2;
}

/// <summary>Default policy constants.</summary>
/// <remarks>`AllowPlaintext` defaults to false.</remarks>
public static class ValrorioRefPolicy {
    /// <summary>Whether plaintext reference packs are allowed.</summary>
    public static readonly bool AllowPlaintext;
}

/// <summary>Provides reference keys for a packed source.</summary>
public interface IReferenceKeyProvider {
    /// <summary>Whether the key provider is ready.</summary>
    bool IsReady { get; }
    /// <summary>Why the provider is not ready.</summary>
    string NotReadyReason { get; }
    /// <summary>Derives key material for a pack identifier.</summary>
    ReferenceKeyResult Derive(byte[] packId);
}

/// <summary>Voltage comparison result for one reference point.</summary>
public enum PointVerdict : int {
    /// <summary>The point has not been compared.</summary>
    NotCompared = 0,
    /// <summary>The reading is within the reference window.</summary>
    Within = 1,
    /// <summary>The reading deviates from the reference.</summary>
    Deviating = 2,
    /// <summary>The reading is outside the reference window.</summary>
    Outside = 3,
}
}
