using Valrorio.Hal;

namespace Valrorio.App.Services;

/// <summary>
/// The app's activation holding area. The SecureStorage mirror holds each device's key and
/// session token, so no secret travels in a Shell route. A device-key file left in the
/// per-UUID directory is read as a fallback and removed once the mirror holds the key.
/// Never holds the config blob, recordings, captures, or logs.
/// </summary>
public sealed class ActivationService
{
    /// <summary>
    /// Prefix of every SecureStorage mirror name; the rest of the name is the device UUID,
    /// normalized when the normalization yields a non-empty value, otherwise as given.
    /// </summary>
    private const string ProbeKeyPrefix = "valrorio.probe.";

    private readonly ISecretStore secrets;

    public ActivationService(ISecretStore store)
    {
        if (store == null) throw new System.ArgumentNullException("store");
        secrets = store;
    }

    public string StorageDescription { get { return secrets.Describe(); } }

    /// <summary>
    /// Renders a 16-byte UUID as 32 lowercase hex characters, high nibble first: byte 0xA7 becomes
    /// "a7". Any other length, or null, gives null.
    /// </summary>
    public static string UuidToHex(byte[] uuid)
    {
        if (uuid == null || uuid.Length != 16) return null;
        var c = new char[32];
        for (var i = 0; i < 16; i++)
        {
            c[i * 2] = "0123456789abcdef"[uuid[i] >> 4];
            c[i * 2 + 1] = "0123456789abcdef"[uuid[i] & 0x0f];
        }
        return new string(c);
    }

    private static string MirrorKey(string c)
    {
        return "valrorio.probe." + NormalizeUuid(c);
    }

    /// <summary>
    /// Falls back to the input when normalization yields null or empty, so a mirror name is always
    /// built from some non-empty string.
    /// </summary>
    private static string NormalizeUuid(string c)
    {
        var hex = DeviceKeyFile.Normalize(c);
        return string.IsNullOrEmpty(hex) ? c : hex;
    }

    /// <summary>
    /// Loads the activation for a device. The SecureStorage mirror first (a mirror stored under
    /// the raw UUID is moved to the normalized name), then the device-key file in the directory.
    /// Returns null when the device has never been activated.
    /// </summary>
    public async System.Threading.Tasks.Task<ActivationRecord> LoadAsync(string uuidHex)
    {
        if (string.IsNullOrEmpty(uuidHex)) return null;
        var key = MirrorKey(uuidHex);
        string blob;
        try { blob = await secrets.GetAsync(key).ConfigureAwait(false); }
        catch (System.Exception) { return LoadFromDirectory(uuidHex); } // protected store unavailable -> directory path
        if (string.IsNullOrEmpty(blob))
        {
            // The only older name is the prefix joined to the UUID exactly as passed. It is
            // skipped when it equals the normalized name, because moving a value onto its own name
            // would then remove it.
            foreach (string legacy in new[] { ProbeKeyPrefix + uuidHex })
            {
                if (string.Equals(legacy, key, System.StringComparison.Ordinal)) continue;
                try
                {
                    blob = await secrets.GetAsync(legacy).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(blob))
                    {
                        // The value is written under the new name before the old one is removed. A
                        // failure between the two steps leaves a copy rather than losing the key.
                        await secrets.SetAsync(key, blob).ConfigureAwait(false);
                        await secrets.RemoveAsync(legacy).ConfigureAwait(false);
                        break;
                    }
                }
                catch (System.Exception) { }
            }
        }
        if (string.IsNullOrEmpty(blob)) return LoadFromDirectory(uuidHex);
        // The mirror format is "base64(key)|base64(token)". Either side may be empty, so "|" alone
        // means neither value is stored.
        string[] parts = blob.Split('|');
        var record = new ActivationRecord { Uuid = NormalizeUuid(uuidHex) };
        try
        {
            if (parts.Length != 0 && parts[0].Length > 0)
            {
                byte[] appKey = System.Convert.FromBase64String(parts[0]);
                // A decoded key that is not exactly 32 bytes is dropped rather than rejected. The
                // record then carries only the token.
                if (appKey.Length == 32) record.AppKey = appKey;
            }
            if (parts.Length > 1 && parts[1].Length > 0)
                record.Token = System.Convert.FromBase64String(parts[1]);
        }
        catch (System.FormatException) { return null; }
        // The directory file is deleted only after a usable key has come from the mirror, so the
        // key is never left with no stored copy.
        if (record.HasKey) ForgetDirectoryFile(uuidHex);
        return record;
    }

    /// <summary>
    /// The device-key file at the UUID's directory. A missing file, a read failure and
    /// a key of the wrong length all answer as NOT STORED.
    /// </summary>
    private static ActivationRecord LoadFromDirectory(string c)
    {
        try
        {
            var dk = DeviceKeyFile.Load(c);
            if (dk == null || dk.AppKey == null || dk.AppKey.Length != 32) return null;
            return new ActivationRecord { Uuid = NormalizeUuid(c), AppKey = dk.AppKey, Token = dk.Token };
        }
        catch (System.Exception) { return null; }
    }

    /// <summary>Removes the device-key file from the directory once the SecureStorage mirror holds the key.</summary>
    private static void ForgetDirectoryFile(string c)
    {
        if (string.IsNullOrEmpty(c)) return;
        try
        {
            // Forgetting happens only when a file loads, so a UUID with no file costs only a read.
            var existing = DeviceKeyFile.Load(c);
            if (existing == null) return;
            DeviceKeyFile.Forget(c);
        }
        catch (System.Exception) { } // best effort
    }

    /// <summary>
    /// Stores the per-device key in the SecureStorage mirror, keeping any stored session token,
    /// and removes the device-key file from the directory.
    /// </summary>
    public async System.Threading.Tasks.Task SaveKeyAsync(string uuidHex, byte[] appKey)
    {
        if (string.IsNullOrEmpty(uuidHex) || appKey == null || appKey.Length != 32) return;
        // Reading first keeps the existing token. This read may also move an older mirror entry or
        // delete the directory file.
        var current = await LoadAsync(uuidHex).ConfigureAwait(false);
        byte[] token = current == null ? null : current.Token;
        await WriteMirrorAsync(uuidHex, appKey, token).ConfigureAwait(false);
        ForgetDirectoryFile(uuidHex);
    }

    /// <summary>Stores or updates a session token without regenerating the device key.</summary>
    public async System.Threading.Tasks.Task SaveTokenAsync(string uuidHex, byte[] token)
    {
        if (string.IsNullOrEmpty(uuidHex)) return;
        var current = await LoadAsync(uuidHex).ConfigureAwait(false);
        // A null key is written as an empty first field, which keeps any token without inventing a
        // key.
        byte[] key = current == null ? null : current.AppKey;
        await WriteMirrorAsync(uuidHex, key, token).ConfigureAwait(false);
        ForgetDirectoryFile(uuidHex);
    }

    /// <summary>Removes the local device-key file AND the SecureStorage mirror for a UUID (deactivate / forget). Preserves the configuration (D-023).</summary>
    public System.Threading.Tasks.Task ForgetAsync(string uuidHex)
    {
        if (string.IsNullOrEmpty(uuidHex)) return System.Threading.Tasks.Task.CompletedTask;
        try { DeviceKeyFile.Forget(uuidHex); }
        catch (System.Exception) { } // best effort; the SecureStorage purge follows
        // Both the normalized and the raw-UUID names are removed, so no older copy survives a
        // forget. When both names are the same, it is removed only once.
        return RemoveMirrorsAsync(new[] { MirrorKey(uuidHex), ProbeKeyPrefix + uuidHex });
    }

    /// <summary>
    /// Removes the mirror under every given name. A failed removal must not prevent deleting
    /// the other copies.
    /// </summary>
    private async System.Threading.Tasks.Task RemoveMirrorsAsync(string[] c)
    {
        var seen = new System.Collections.Generic.List<string>();
        for (var i = 0; i < c.Length; i++)
        {
            var key = c[i];
            // Skips null, empty and repeated names.
            if (string.IsNullOrEmpty(key) || seen.Contains(key)) continue;
            seen.Add(key);
            try { await secrets.RemoveAsync(key).ConfigureAwait(false); }
            catch (System.Exception) { } // keep draining the retained aliases
        }
    }

    /// <summary>Writes the SecureStorage mirror from an explicit key and token.</summary>
    private System.Threading.Tasks.Task WriteMirrorAsync(string c, byte[] d, byte[] e)
    {
        string j = d == null ? string.Empty : System.Convert.ToBase64String(d);
        string k = e == null ? string.Empty : System.Convert.ToBase64String(e);
        return secrets.SetAsync(MirrorKey(c), j + "|" + k);
    }
}
