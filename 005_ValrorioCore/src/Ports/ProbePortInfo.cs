namespace Valrorio.Core.Ports;

/// <summary>A port that a transport discovered; Id is what Open and RequestAccessAsync are given back.</summary>
public sealed class ProbePortInfo
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int VendorId { get; set; }
    public int ProductId { get; set; }
    public bool LooksLikeProbe { get; set; }

    public override string ToString() => string.IsNullOrEmpty(DisplayName) ? Id : DisplayName;
}
