/*
 * Bindable view-model row for one ladder step. The constructor copies the step's label and example
 * and remembers its AnakTangga value. Setel then compares that value with the step reached so far
 * and sets four visual properties, each of which raises PropertyChanged. The ordering of steps
 * comes from comparing enum values.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.ViewModels;

/// <summary>
/// One row of the ladder: a step name, an example, and how
/// that step looks against what the signal shows ([L2]).
/// </summary>
public sealed class TanggaRow : INotifyPropertyChanged
{
    /// <summary>
    /// This is the step this row stands for, and Setel compares it with the reached step.
    /// </summary>
    private readonly AnakTangga anak;
    /// <summary>
    /// These four colors are read from Theme.Current once, when the type is first used. Other
    /// colors in this class are read again on each Setel call.
    /// </summary>
    private static readonly Color WarnaBaik = Theme.Current.DummyGood;
    private static readonly Color WarnaAksen = Theme.Current.Accent;
    private static readonly Color WarnaPeringatan = Theme.Current.WarnAccent;
    private static readonly Color WarnaPudar = Theme.Current.TextFaint;

    /// <summary>Nama anak tangga.</summary>
    public string Label { get; }

    /// <summary>Contoh satu kalimat.</summary>
    public string Contoh { get; }

    public TanggaRow(ButirTangga butir)
    {
        anak = butir.Anak;
        Label = butir.Label;
        Contoh = butir.Contoh;
    }

    /// <summary>
    /// These defaults give the faded look shown until Setel is first called.
    /// </summary>
    private Color warna = WarnaPudar;
    public Color Warna
    {
        get => warna;
        private set { warna = value; Notify(); }
    }

    private Color warnaTeks = Theme.Current.TextGhost;
    public Color WarnaTeks
    {
        get => warnaTeks;
        private set { warnaTeks = value; Notify(); }
    }

    private Color latar = Colors.Transparent;
    public Color Latar
    {
        get => latar;
        private set { latar = value; Notify(); }
    }

    private FontAttributes tebal;
    public FontAttributes Tebal
    {
        get => tebal;
        private set { tebal = value; Notify(); }
    }

    /// <summary>
    /// Setel seperti apa anak tangga ini sekarang
    /// terhadap yang tercapai.
    /// </summary>
    public void Setel(AnakTangga tercapai)
    {
        // The "not detected" row is handled apart from the ordering. It lights up in warning
        // colors only when nothing was detected, and is otherwise faded.
        if (anak == AnakTangga.TidakTerdeteksi)
        {
            var cocok = tercapai == AnakTangga.TidakTerdeteksi;
            Warna = cocok ? WarnaPeringatan : WarnaPudar;
            WarnaTeks = cocok ? WarnaPeringatan : Theme.Current.TextFaint;
            Latar = cocok
                ? Theme.Current.WarnBg.WithAlpha(0.2f)
                : Colors.Transparent;
            Tebal = cocok
                ? FontAttributes.Bold
                : FontAttributes.None;
            return;
        }

        // The reached step gets the accent color, bold text and a highlighted background.
        if (anak == tercapai)
        {
            Warna = WarnaAksen;
            WarnaTeks = WarnaAksen;
            Latar = Theme.Current.Selected.WithAlpha(0.2f);
            Tebal = FontAttributes.Bold;
        }
        else if (anak < tercapai)
        {
            // Steps ordered before the reached one are shown in the good color, without emphasis.
            Warna = WarnaBaik;
            WarnaTeks = WarnaBaik;
            Latar = Colors.Transparent;
            Tebal = FontAttributes.None;
        }
        else
        {
            // Steps after the reached one fall back to the faded look.
            Warna = WarnaPudar;
            WarnaTeks = Theme.Current.TextFaint;
            Latar = Colors.Transparent;
            Tebal = FontAttributes.None;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter raises a change for
    /// its own property.
    /// </summary>
    private void Notify([CallerMemberName] string? nama = null)
        => PropertyChanged?.Invoke(this,
            new PropertyChangedEventArgs(nama));
}
