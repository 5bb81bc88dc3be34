/*
 * Immutable display row for one service-mode event, built only through From. From formats the
 * event time in local time with milliseconds and builds the message. Errors get the danger color
 * whatever their confidence, and other events are colored by confidence. DeskripsiPeristiwa maps
 * each event type to a translated sentence and appends the event detail in parentheses only for
 * mode events.
 */
using Microsoft.Maui.Graphics;
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Live;
using Valrorio.Lite.App.Services;

namespace Valrorio.Lite.App.ViewModels;

/// <summary>
/// Satu baris kronologi peristiwa mode servis.
/// </summary>
public sealed class TimelineEntryRow
{
    /// <summary>Jam peristiwa, lokal.</summary>
    public string Time { get; }

    /// <summary>Uraian peristiwa.</summary>
    public string Message { get; }

    /// <summary>
    /// Warna aksen baris, token tema menurut jenis
    /// dan keyakinan peristiwa.
    /// </summary>
    public Color Accent { get; }

    private TimelineEntryRow(string waktu, string pesan,
        Color warna)
    {
        Time = waktu;
        Message = pesan;
        Accent = warna;
    }

    /// <summary>Bentuk satu peristiwa menjadi baris tampil.</summary>
    public static TimelineEntryRow From(
        ServiceModeEvent e)
    {
        // The time uses a 24-hour format with milliseconds, e.g. 14:03:07.250.
        var waktu = e.TimestampUtc.ToLocalTime()
            .ToString("HH:mm:ss.fff");
        var pesan = DeskripsiPeristiwa(e);
        // The Error type overrides confidence. Verified and High share the good color, and any
        // confidence value not listed falls back to the dim text color.
        Color warna = e.Type is
            ServiceModeEventType.Error
            ? Theme.Current.Danger
            : e.Confidence switch
            {
                Confidence.Verified
                    => Theme.Current.DummyGood,
                Confidence.High
                    => Theme.Current.DummyGood,
                Confidence.Medium
                    => Theme.Current.Accent,
                Confidence.Low
                    => Theme.Current.WarnAccent,
                _ => Theme.Current.TextDim
            };
        return new TimelineEntryRow(waktu, pesan,
            warna);
    }

    private static string DeskripsiPeristiwa(
        ServiceModeEvent e)
    {
        // The two ADB strings are not passed through Bahasa.Translate. Unlisted event types show
        // their enum name. Error and Warning already include Detail here.
        string inti = e.Type switch
        {
            ServiceModeEventType.DeviceConnected
                => Bahasa.Translate("Perangkat terhubung"),
            ServiceModeEventType.DeviceDisconnected
                => Bahasa.Translate("Perangkat dicabut"),
            ServiceModeEventType.ModeDetected
                => string.Format(
                    Bahasa.Translate("Mode terdeteksi: {0}"),
                    e.CurrentState),
            ServiceModeEventType.ModeChanged
                => string.Format(
                    Bahasa.Translate("Mode berubah: {0} → {1}"),
                    e.PreviousState,
                    e.CurrentState),
            ServiceModeEventType.AdbAuthorized
                => "ADB authorized",
            ServiceModeEventType.AdbUnauthorized
                => "ADB unauthorized",
            ServiceModeEventType.BootloaderDetected
                => Bahasa.Translate("Bootloader/Fastboot terdeteksi"),
            ServiceModeEventType.RecoveryDetected
                => Bahasa.Translate("Recovery terdeteksi"),
            ServiceModeEventType.DeviceIdentityChanged
                => Bahasa.Translate("Identitas perangkat berubah"),
            ServiceModeEventType.Error
                => Bahasa.Translate("Kesalahan: ") + e.Detail,
            ServiceModeEventType.Warning
                => Bahasa.Translate("Peringatan: ") + e.Detail,
            _ => e.Type.ToString()
        };
        string det = e.Detail;
        // Detail is appended after two spaces, in parentheses, only when it is non-empty and the
        // event is ModeDetected or ModeChanged. This keeps Error and Warning from showing the
        // detail twice.
        bool tampilkan = det is not null
            && det.Length > 0
            && e.Type is
                ServiceModeEventType.ModeDetected
                or ServiceModeEventType.ModeChanged;
        return inti + (tampilkan ? "  (" + det + ")" : "");
    }
}
