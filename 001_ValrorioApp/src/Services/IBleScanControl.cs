namespace Valrorio.App.Services;

/// <summary>
/// Kontrol scan fisik BLE, bukan data alat.
/// </summary>
public interface IBleScanControl
{
    /// <summary>
    /// Scan control only; seen devices are reported through DevicesChanged.
    /// </summary>
    bool ScansForDevices { get; }
    bool IsSupported { get; }
    string UnsupportedReason { get; }
    bool IsScanning { get; }
    string LastScanProblem { get; }

    /// <summary>
    /// Call before StartScan; the result tells whether scanning can go ahead.
    /// </summary>
    Task<BleReadiness> EnsureReadyAsync();

    void StartScan();
    void StopScan();

    /// <summary>Dipanggil tiap kali daftar device yang terlihat berubah.</summary>
    event EventHandler? DevicesChanged;
}
