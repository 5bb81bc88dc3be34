/*
 * Builds the user-facing Explanation for a device state. The headline pairs a fixed state label
 * with the summary of an existing DataRecoveryAssessment, and each state gets its own lists of
 * next steps and things to avoid. The reasons are taken straight from the assessment, so this
 * class adds no reasoning of its own. It expects the assessment to come from the same input, and
 * nothing here checks that. The state branches mirror those in DataRecoveryAssessor, including the
 * three-way split on ADB authorization.
 */
using Valrorio.Core.PhoneInspector.Live;

namespace Valrorio.Core.PhoneInspector.Assessment;

/// <summary>Penjelasan user-friendly: penyebab, langkah aman berikutnya, dan yang dihindari.</summary>
public sealed record Explanation(
    string Headline,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> NextSteps,
    IReadOnlyList<string> Avoid);

/// <summary>Menyusun penjelasan berorientasi-pengguna dari keadaan + penilaian.</summary>
public sealed class ExplanationEngine : IExplanationEngine
{
    public Explanation Explain(AssessmentInput input, DataRecoveryAssessment assessment)
    {
        var stateLabel = StateLabel(input.CurrentState);
        // Example: an authorized ADB device gives "Perangkat menyala (ADB) — Data: BERPELUANG
        // DISELAMATKAN · Akses: DAPAT DIBACA".
        var headline = stateLabel + " — " + assessment.Summary;

        string[] next, avoid;
        switch (input.CurrentState)
        {
            // The guarded ADB cases must come before the plain Adb case, because C# rejects a
            // guarded case placed after an unguarded case for the same value.
            case ServiceModeState.Adb when input.AdbAuthorized == true:
                next = new[]
                {
                    "Backup baca-saja SEKARANG: adb pull / adb backup data penting (foto, kontak, chat).",
                    "Verifikasi hasil backup sebelum tindakan lain.",
                    "Setelah data aman, baru lanjut diagnosa/perbaikan."
                };
                avoid = new[] { "factory reset", "menghapus akun sebelum backup", "adb shell recovery --wipe_data" };
                break;
            case ServiceModeState.Adb when input.AdbAuthorized == false:
                next = new[]
                {
                    "Buka layar HP, setujui 'Allow USB debugging' (centang 'Always allow').",
                    "Bila prompt tak muncul: ganti kabel data / port, atau cabut-colok.",
                    "Setelah authorized → backup baca-saja."
                };
                avoid = new[] { "factory reset untuk 'memperbaiki' otorisasi" };
                break;
            // Reached only when AdbAuthorized is null, after both guards fail; this uncertain
            // state lists nothing to avoid.
            case ServiceModeState.Adb:
                next = new[] { "Periksa layar HP; pastikan status otorisasi ADB.", "Aktifkan USB debugging bila belum." };
                avoid = Array.Empty<string>();
                break;
            case ServiceModeState.Recovery:
                next = new[]
                {
                    "Bila hanya butuh data: reboot ke system, aktifkan USB debugging, backup via ADB.",
                    "adb sideload hanya untuk paket update resmi — bukan alat penyelamatan data.",
                    "Dokumentasikan menu recovery bila perlu."
                };
                avoid = new[] { "Wipe data / factory reset", "Wipe cache saat ragu" };
                break;
            case ServiceModeState.Fastboot:
            case ServiceModeState.Bootloader:
                next = new[]
                {
                    "Untuk data: `fastboot reboot` ke system, aktifkan ADB, lalu backup.",
                    "Catat status bootloader (locked/unlocked) untuk dokumentasi."
                };
                // These entries name the same fastboot operations that the assessor's
                // recommendation marks as erasing userdata.
                avoid = new[] { "fastboot flashing unlock (MENGHAPUS userdata)", "fastboot erase / format", "fastboot -w" };
                break;
            case ServiceModeState.Download:
            case ServiceModeState.EDL:
                next = new[]
                {
                    "Identifikasi saja: catat VID/PID & nama mode.",
                    "Amankan data lewat jalur normal/ADB DULU bila masih memungkinkan.",
                    "Flashing hanya bila data sudah di-backup / diikhlaskan."
                };
                // Every step here is read-only identification; each write operation to the device
                // is listed under avoid.
                avoid = new[] { "Menjalankan firehose/DA/loader", "Flash firmware penuh", "Format / repartition userdata" };
                break;
            case ServiceModeState.VendorService:
            case ServiceModeState.Other:
                next = new[] { "Verifikasi mode secara manual sebelum tindakan apa pun.", "Hindari operasi menulis sampai mode dipastikan." };
                avoid = new[] { "Menjalankan tool servis yang menulis ke perangkat" };
                break;
            case ServiceModeState.Disconnected:
                next = new[] { "Sambungkan perangkat.", "Aktifkan USB debugging bila memungkinkan.", "Coba kabel/port lain." };
                avoid = Array.Empty<string>();
                break;
            // Unmapped states get one combined step and an empty avoid array rather than null, as
            // do Disconnected and ADB with unknown authorization, so callers can iterate Avoid
            // without a null check.
            default:
                next = new[] { "Sambungkan perangkat & aktifkan USB debugging, atau periksa mode perangkat." };
                avoid = Array.Empty<string>();
                break;
        }

        // Reasons is the assessment's list passed along unchanged, so both records refer to the
        // same list.
        return new Explanation(headline, assessment.Reasons, next, avoid);
    }

    /// <summary>
    /// Used only for the headline; any value without an explicit arm reads as "Kondisi belum
    /// pasti".
    /// </summary>
    static string StateLabel(ServiceModeState s) => s switch
    {
        ServiceModeState.Adb => "Perangkat menyala (ADB)",
        ServiceModeState.Recovery => "Mode Recovery",
        ServiceModeState.Fastboot => "Mode Fastboot",
        ServiceModeState.Bootloader => "Mode Bootloader",
        ServiceModeState.EDL => "Mode EDL",
        ServiceModeState.Download => "Mode Download",
        ServiceModeState.VendorService => "Mode Servis Vendor",
        ServiceModeState.Disconnected => "Tidak terhubung",
        _ => "Kondisi belum pasti"
    };
}
