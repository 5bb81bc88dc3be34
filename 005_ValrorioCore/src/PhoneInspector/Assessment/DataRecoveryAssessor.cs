/*
 * Turns an AssessmentInput into a DataRecoveryAssessment in two steps. It first scans the
 * session's mode transitions for high-risk modes, then branches on the current mode to set
 * outlook, access, data and hardware risk, confidence and a recommendation. Reasons are added in
 * order: the transition note, if there is one, comes before the single reason added by the chosen
 * state branch. The recommendation string is stored both inside the RiskAssessment and on the
 * result. The two Label overloads turn outlook and access into the upper-case summary text.
 */
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Live;

namespace Valrorio.Core.PhoneInspector.Assessment;

/// <summary>
/// Menilai kemungkinan data pengguna masih dapat diselamatkan berdasarkan kondisi mode perangkat.
/// </summary>
public sealed class DataRecoveryAssessor : IDataRecoveryAssessor
{
    /// <summary>
    /// Only these modes count when scanning transition history. Recovery, VendorService and Other
    /// are not in this set, so passing through them adds no history reason, even though their own
    /// branches below rate data risk Medium.
    /// </summary>
    static readonly ServiceModeState[] HighRiskModes =
        { ServiceModeState.Fastboot, ServiceModeState.Bootloader, ServiceModeState.EDL, ServiceModeState.Download };

    public DataRecoveryAssessment Assess(AssessmentInput input)
    {
        var reasons = new List<string>();

        // Riwayat transisi ke mode berisiko.
        var riskyHistory = input.Transitions
            .SelectMany(t => new[] { t.From, t.To })
            .Where(s => HighRiskModes.Contains(s))
            .Distinct()
            .Select(s => s.ToString())
            .ToArray();
        // Both ends of each transition are checked, and Distinct keeps first-seen order. For
        // example, transitions Adb→Fastboot and Fastboot→Adb yield just "Fastboot" and one reason.
        // With no risky mode, no history reason is added at all.
        if (riskyHistory.Length != 0)
            reasons.Add($"Perangkat sempat berada di mode berisiko selama sesi: {string.Join(", ", riskyHistory)}.");

        // Every branch of the switch below must assign all six of these locals, because C#
        // definite assignment rejects a case that leaves one unset; this keeps the returned record
        // fully populated.
        RecoveryOutlook outlook;
        DataAccess access;
        RiskLevel dataRisk, hardwareRisk;
        Confidence confidence;
        string recommendation;

        switch (input.CurrentState)
        {
            case ServiceModeState.Adb:
                // AdbAuthorized is a nullable bool checked three ways: true means accessible with
                // High confidence, false means restricted until the on-device prompt is accepted,
                // and null falls to the third branch with Unknown access and Low confidence.
                if (input.AdbAuthorized == true)
                {
                    outlook = RecoveryOutlook.Likely;
                    access = DataAccess.Accessible;
                    dataRisk = RiskLevel.None;
                    hardwareRisk = RiskLevel.Low;
                    confidence = Confidence.High;
                    recommendation = "ADB authorized — data pengguna dapat dibaca. Lakukan backup baca-saja (adb backup/adb pull) SEKARANG sebelum tindakan lain. Hindari perintah destruktif.";
                    reasons.Add("ADB authorized: filesystem pengguna dapat diakses read-only.");
                }
                else if (input.AdbAuthorized == false)
                {
                    outlook = RecoveryOutlook.Uncertain;
                    access = DataAccess.Restricted;
                    dataRisk = RiskLevel.None;
                    hardwareRisk = RiskLevel.Low;
                    confidence = Confidence.Medium;
                    recommendation = "ADB terlihat tapi belum authorized. Setujui 'Allow USB debugging' di layar HP untuk membaca data. JANGAN factory reset — itu menghapus data.";
                    reasons.Add("ADB unauthorized: butuh persetujuan di perangkat sebelum data terbaca.");
                }
                else
                {
                    outlook = RecoveryOutlook.Uncertain;
                    access = DataAccess.Unknown;
                    dataRisk = RiskLevel.None;
                    hardwareRisk = RiskLevel.Low;
                    confidence = Confidence.Low;
                    recommendation = "ADB terlihat; status otorisasi belum pasti. Periksa layar HP.";
                    reasons.Add("ADB terdeteksi tanpa status otorisasi yang pasti.");
                }
                break;

            // Recovery rates hardware risk High but data risk only Medium, since the reason
            // recorded is the chance of picking wipe/factory reset from the menu, not the mode
            // itself.
            case ServiceModeState.Recovery:
                outlook = RecoveryOutlook.Uncertain;
                access = DataAccess.Restricted;
                dataRisk = RiskLevel.Medium;
                hardwareRisk = RiskLevel.High;
                confidence = Confidence.Medium;
                recommendation = "Di Recovery: JANGAN pilih wipe/factory reset. Untuk menyelamatkan data, keluar recovery lalu coba ADB. (adb sideload memasang paket, tidak menghapus userdata — tetap hati-hati.)";
                reasons.Add("Menu recovery menyediakan wipe/factory reset — risiko kehilangan data bila salah pilih.");
                break;

            // Fastboot and Bootloader share one outcome with High confidence, unlike EDL/Download,
            // and access is Restricted rather than Unavailable.
            case ServiceModeState.Fastboot:
            case ServiceModeState.Bootloader:
                outlook = RecoveryOutlook.Uncertain;
                access = DataAccess.Restricted;
                dataRisk = RiskLevel.High;
                hardwareRisk = RiskLevel.High;
                confidence = Confidence.High;
                recommendation = "Di Fastboot: JANGAN `flashing unlock`/`erase`/`format`/`-w`. Unlock bootloader MENGHAPUS userdata. Untuk data, kembalikan perangkat ke mode normal/ADB.";
                reasons.Add("Fastboot: unlock/erase/format akan menghapus data pengguna.");
                break;

            // Among connected modes, only these two report DataAccess.Unavailable; the advice is
            // to identify the device only and not run a loader or flash.
            case ServiceModeState.Download:
            case ServiceModeState.EDL:
                outlook = RecoveryOutlook.Uncertain;
                access = DataAccess.Unavailable;
                dataRisk = RiskLevel.High;
                hardwareRisk = RiskLevel.High;
                confidence = Confidence.Medium;
                recommendation = "Mode EDL/Download: flashing firmware berpotensi menimpa/menghapus userdata. JANGAN jalankan loader/flash bila data penting — identifikasi saja, amankan data lewat jalur lain dulu.";
                reasons.Add("EDL/Download: operasi flashing berisiko menimpa data pengguna.");
                break;

            case ServiceModeState.VendorService:
            case ServiceModeState.Other:
                outlook = RecoveryOutlook.Unknown;
                access = DataAccess.Unknown;
                dataRisk = RiskLevel.Medium;
                hardwareRisk = RiskLevel.Medium;
                confidence = Confidence.Low;
                recommendation = "Mode servis vendor terdeteksi — verifikasi manual. Hindari operasi menulis sampai mode dipastikan.";
                reasons.Add("Mode servis vendor belum dipetakan pasti — perlu verifikasi manual.");
                break;

            // Disconnected is the only branch with both risks None and High confidence, while its
            // outlook stays Unknown because nothing has been measured.
            case ServiceModeState.Disconnected:
                outlook = RecoveryOutlook.Unknown;
                access = DataAccess.Unavailable;
                dataRisk = RiskLevel.None;
                hardwareRisk = RiskLevel.None;
                confidence = Confidence.High;
                recommendation = "Perangkat tidak terhubung. Sambungkan untuk menilai.";
                reasons.Add("Tidak ada perangkat terhubung.");
                break;

            // Any other state value lands here with Unknown outlook and access and Low confidence,
            // so an unmapped state never reports data as reachable.
            default:
                outlook = RecoveryOutlook.Unknown;
                access = DataAccess.Unknown;
                dataRisk = RiskLevel.None;
                hardwareRisk = RiskLevel.None;
                confidence = Confidence.Low;
                recommendation = "Kondisi belum cukup untuk menilai. Aktifkan USB debugging atau periksa mode perangkat.";
                reasons.Add("Sinyal belum cukup untuk menyimpulkan kondisi data.");
                break;
        }

        // The same recommendation text goes into the RiskAssessment and onto the returned record.
        var risk = new RiskAssessment(dataRisk, hardwareRisk, recommendation);
        // Example: authorized ADB gives "Data: BERPELUANG DISELAMATKAN · Akses: DAPAT DIBACA".
        var summary = $"Data: {Label(outlook)} · Akses: {Label(access)}";
        return new DataRecoveryAssessment(outlook, access, risk, confidence, summary, recommendation, reasons);
    }

    /// <summary>
    /// Unknown, and any value without its own arm, falls through to "TIDAK DIKETAHUI".
    /// </summary>
    static string Label(RecoveryOutlook o) => o switch
    {
        RecoveryOutlook.Likely => "BERPELUANG DISELAMATKAN",
        RecoveryOutlook.Uncertain => "TIDAK PASTI",
        RecoveryOutlook.Unlikely => "KECIL",
        _ => "TIDAK DIKETAHUI"
    };

    /// <summary>
    /// Unknown, and any value without its own arm, falls through to "TIDAK DIKETAHUI", matching the
    /// outlook labels.
    /// </summary>
    static string Label(DataAccess a) => a switch
    {
        DataAccess.Accessible => "DAPAT DIBACA",
        DataAccess.Restricted => "TERBATAS",
        DataAccess.Unavailable => "TIDAK TERSEDIA",
        _ => "TIDAK DIKETAHUI"
    };
}
