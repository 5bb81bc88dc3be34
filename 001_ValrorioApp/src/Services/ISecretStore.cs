namespace Valrorio.App.Services;

/// <summary>Simpanan rahasia kecil, misalnya token sesi.</summary>
public interface ISecretStore
{
    /// <summary>
    /// Holds small secrets by key; null means nothing is stored under that key.
    /// </summary>
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
    Task RemoveAsync(string key);

    /// <summary>Keterangan simpanan untuk log diagnostik.</summary>
    string Describe();
}
