namespace Valrorio.App.Akun;

/// <summary>
/// Ada tidaknya resi yang berlaku untuk unit ini.
/// </summary>
public interface IKeadaanResi
{
    /// <summary>
    /// True only when a currently valid registration exists.
    /// </summary>
    Task<bool> PunyaResiBerlakuAsync();
}
