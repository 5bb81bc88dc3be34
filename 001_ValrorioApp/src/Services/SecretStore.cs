
namespace Valrorio.App.Services;

/// <summary>
/// Secrets in the platform secure store: Android Keystore, or the
/// Data Protection API on Windows, where one is available.
///
/// When the secure store throws before it has ever worked, everything
/// falls back to a plain file in the app data directory, and
/// <see cref="Describe"/> states in plain words where the secret is kept.
/// A write that reaches secure storage clears the file copy again.
/// </summary>
public sealed class SecretStore : ISecretStore
{
    /// <summary>
    /// One lock guards all four state fields, so Describe never sees a half-updated combination.
    /// </summary>
    private readonly object _gemboknya = new();
    private bool? _securestoragejalan;    // Whether secure storage works; null until tried.
    private string? _sebabkalahutuh;     // The last thing it failed with, for <see cref="Describe"/>.
    private bool _sebabKunciFileSempat;   // Secure storage failed after it had worked once.
    private bool _sebabTembusKernel;      // Secure storage has worked at least once.

    public async Task<string?> GetAsync(string key)
    {
        // A null or empty key never touches either store and reads as missing.
        if (string.IsNullOrEmpty(key)) return null;
        if (_SecureStorageOptimis())
        {
            try
            {
                var value = await Microsoft.Maui.Storage.SecureStorage.Default
                    .GetAsync(key).ConfigureAwait(false);
                _SecureStorageHidup();
                // A key missing from secure storage may still have a file copy left by an earlier
                // fallback, so the file is asked next.
                return value ?? _DibacaFile(key);
            }
            catch (Exception first)
            {
                // Secure storage can need a second beat on first use.
                // One retry after a short pause.
                try
                {
                    await Task.Delay(200).ConfigureAwait(false);
                    var retried = await Microsoft.Maui.Storage.SecureStorage.Default
                        .GetAsync(key).ConfigureAwait(false);
                    _SecureStorageHidup();
                    return retried ?? _DibacaFile(key);
                }
                catch (Exception) { /* it genuinely refused */ }
                // Secure storage has never worked: it is marked refused, and from then on every
                // call goes straight to the file.
                if (!_SecureStorageLoading())
                {
                    _SecureStorageRefused(first);
                }
                else
                {
                    // Storage worked before: only a file copy may answer,
                    // otherwise the failure goes to the caller.
                    var fromFile = _DibacaFile(key);
                    if (fromFile != null) return fromFile;
                    // This rethrows the first failure, not the retry's. The store stays in secure
                    // mode.
                    throw;
                }
            }
        }
        return _DibacaFile(key);
    }

    public async Task SetAsync(string key, string? value)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (_SecureStorageOptimis())
        {
            try
            {
                // A null value is stored as an empty string, so a later read returns "" and not
                // null.
                await Microsoft.Maui.Storage.SecureStorage.Default
                    .SetAsync(key, value ?? string.Empty)
                    .ConfigureAwait(false);
                _SecureStorageHidup();
                // Once the secret is in secure storage, the file copy goes.
                _HapusFile(key);
                return;
            }
            catch (Exception e)
            {
                // If secure storage has never worked, the store switches to the file for good.
                // Otherwise the failure is only recorded. Either way the value still reaches the
                // file.
                _SecureStorageRefused(e);
            }
        }
        _TulisFile(key, value);
    }

    /// <summary>
    /// Best effort by design: the next write is authoritative, and one
    /// failed delete only leaves a stale copy behind. A stuck UI on
    /// sign-out is the worse outcome.
    /// </summary>
    public Task RemoveAsync(string key)
    {
        if (string.IsNullOrEmpty(key))
            return Task.CompletedTask;
        // Secure removal is synchronous, so the method returns an already completed task.
        if (_SecureStorageOptimis() || _SecureStorageLoading())
        {
            try
            {
                Microsoft.Maui.Storage.SecureStorage.Default.Remove(key);
            }
            // A failed removal counts as a refusal of the secure store.
            catch (Exception e) { _SecureStorageRefused(e); }
        }
        // The file copy goes too.
        _HapusFile(key);
        return Task.CompletedTask;
    }

    /// <summary>
    /// One sentence that tells a human where the secret is kept.
    /// </summary>
    public string Describe()
    {
        lock (_gemboknya)
        {
            if (_securestoragejalan == null)
                return "System secure storage (not yet tested).";
            // This must come before the plain success check, or a partial fallback would be
            // reported as fully secure.
            if ( _securestoragejalan.Value && _sebabKunciFileSempat)
                return "System secure storage, but some items fell back to a PLAIN FILE: "
                    + (_sebabkalahutuh ?? "reason unknown");
            if (_securestoragejalan.Value)
                return "System secure storage (DPAPI / Keystore).";
            return "PLAIN FILE, NOT ENCRYPTED — system secure storage failed: "
                + (_sebabkalahutuh ?? "reason unknown");
        }
    }

    // ── Secure store state ────────────────────────────────────────────────
    //
    // Optimistic until it proves otherwise: the first access tries the
    // platform store, and the plain file is only the fallback when it
    // throws.

    private bool _SecureStorageOptimis()
    {
        lock (_gemboknya) return _securestoragejalan != false;    // null = not yet tested.
    }

    private bool _SecureStorageLoading()
    {
        lock (_gemboknya) return _sebabTembusKernel;
    }

    private void _SecureStorageHidup()
    {
        lock (_gemboknya)
        {
            // Only a state that has not been tested becomes true here, so a recorded refusal is
            // never overturned.
            if (_securestoragejalan == null)
                _securestoragejalan = true;
            _sebabTembusKernel = true;
        }
    }

    private void _SecureStorageRefused(Exception e)
    {
        lock (_gemboknya)
        {
            _sebabkalahutuh = e?.Message;
            // Once secure storage has worked, one failure does not switch
            // the whole store to the file; it is only recorded.
            if (_sebabTembusKernel)
                _sebabKunciFileSempat = true;
            else
                _securestoragejalan = false;
        }
    }

    // ── The plain-file store ──────────────────────────────────────────────

    /// <summary>Where one key lives as a file.</summary>
    private static string _BerkasKunci(string key)
    {
        var folder = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "aktivasi");
        // The folder is created on every lookup, so a read or write never fails because the folder
        // is missing.
        Directory.CreateDirectory(folder);
        // Anything but letters, digits, '.' and '-' becomes '_', so no key
        // name can escape the folder.
        var nama = new System.Text.StringBuilder(key.Length);
        foreach (var ch in key)
        {
            // For example, key "user/id:1" becomes "user_id_1.txt". Keys that differ only in
            // replaced characters share one file.
            nama.Append(char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' ? ch : '_');
        }
        return Path.Combine(folder, nama.ToString() + ".txt");
    }

    private static string? _DibacaFile(string key)
    {
        try
        {
            var path = _BerkasKunci(key);
            // Read as UTF-8 to match _TulisFile.
            return File.Exists(path) ? File.ReadAllText(path, System.Text.Encoding.UTF8) : null;
        }
        catch (Exception)
        {
            // An unreadable file is a missing secret.
            return null;
        }
    }

    private static void _HapusFile(string key)
    {
        try
        {
            var path = _BerkasKunci(key);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception)
        {
            // Best effort.
        }
    }

    private static void _TulisFile(string key, string? value)
    {
        try
        {
            File.WriteAllText(_BerkasKunci(key), value ?? string.Empty,
                System.Text.Encoding.UTF8);
        }
        catch (Exception)
        {
            // Best effort: a file that cannot be written degrades the same
            // way a missing secret does.
        }
    }
}
