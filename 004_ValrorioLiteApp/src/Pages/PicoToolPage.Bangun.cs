/*
 * Builds the Pico tool page: a status and profile bar, a scrolling group of Lightning mode
 * buttons, and a log filling the rest. Action buttons for the physical keys, DFU and resetting the
 * Pico are added only when the tool object is a PicoToolPalsu, and they call its methods directly.
 */
using Valrorio.Hal;

namespace Valrorio.Lite.App.Pages;

public sealed partial class PicoToolPage
{
    /// Susun halaman: bilah status + profil, grup tombol mode & aksi, lalu log.
    private View BangunUI()
    {
        // Holds both button groups so they scroll together inside the height-capped ScrollView
        // below.
        var grup = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(12, 8) };
        grup.Add(Grup(Bahasa.Translate("MODE LIGHTNING"),
            Bahasa.Translate("Jalur yang dipasang Pico ke port Lightning; tombol menyala selama modenya aktif."),
            TombolMode(PicoMode.Tidak, "USB", Bahasa.Translate("jalur USB data biasa")),
            TombolMode(PicoMode.Jtag, "JTAG / SWD", Bahasa.Translate("debug SWD lewat pin 5/6")),
            TombolMode(PicoMode.Dcsd, "DCSD", Bahasa.Translate("serial 1.8V — log boot iBoot"))));

        // Aksi tombol fisik & DFU hanya ada di Pico tiruan.
        if (_picoTool is PicoToolPalsu palsu)
        {
            grup.Add(Grup(Bahasa.Translate("AKSI"), null,
                Tombol("RESET DEVICE", Bahasa.Translate("tahan VOL DOWN + SIDE 10 detik"), palsu.ResetDevice),
                Tombol("DFU", Bahasa.Translate("urutan tombol masuk DFU"), palsu.MasukDfu),
                Tombol("PWNDFU", Bahasa.Translate("checkm8, A11 ke bawah"), palsu.MasukPwnDfu),
                Tombol("RESET PICO", Bahasa.Translate("reboot RP2040, jalur netral"), palsu.ResetPico)));
        }

        // The two Auto rows size to the bar and the button group, and the Star row gives all
        // remaining height to the log.
        var akar = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };
        akar.Add(BangunBilah(), 0, 0);
        // The 420 cap keeps the button groups from pushing the log off screen on short windows.
        akar.Add(new ScrollView { Content = grup, MaximumHeightRequest = 420 }, 0, 1);
        akar.Add(BangunLog(), 0, 2);
        return akar;
    }
}
