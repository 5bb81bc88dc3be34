/*
 * Two row models for list views, built from EntriIc and PinIc. Each copies its display text and
 * colors once, in the constructor, and keeps one mutable selection flag. Setting Terpilih raises
 * PropertyChanged for both Terpilih and Latar, so a bound background refreshes together with the
 * flag. Category colors come from PinIcDrawable lookup tables, with a fallback for categories that
 * are not in them.
 */
#nullable enable

using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;

namespace Valrorio.Lite.App.Pages;

public sealed class BarisIc : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public Valrorio.Lite.App.Analysis.EntriIc Entri { get; }
    public string Nama { get; }
    public string Ket { get; }
    public string PinHit { get; }
    public bool AdaHit { get; }
    public bool AdaDiode { get; }
    public bool AdaBoardview { get; }
    public Microsoft.Maui.Graphics.Color WarnaKategori { get; }

    public BarisIc(Valrorio.Lite.App.Analysis.EntriIc e, string pinHit, bool terpilih)
    {
        Entri       = e;
        Nama        = e.Tipe;
        AdaDiode    = e.AdaDiodeIc;
        AdaBoardview = e.AdaBoardview;
        // Any non-empty pinHit counts as a hit: "3" gives PinHit "pin: 3", while "" gives an empty
        // PinHit and AdaHit false.
        AdaHit      = pinHit.Length > 0;
        PinHit      = AdaHit ? "pin: " + pinHit : "";
        // A category missing from WarnaIc falls back to grey #888888, so an unknown category still
        // gets a color.
        WarnaKategori = PinIcDrawable.WarnaIc.TryGetValue(e.Kategori, out Microsoft.Maui.Graphics.Color w)
            ? w : Microsoft.Maui.Graphics.Color.FromArgb("#888888");
        // Parts are separated by three spaces, and the alias suffix is added only when Alias has
        // entries.
        Ket = e.Kategori + "   " + e.TeksJumlahPin + " " + Bahasa.Translate("pin")
            + "   " + e.JumlahNama + " " + Bahasa.Translate("nama pin")
            + (e.Alias.Length > 0 ? "   alias " + string.Join(", ", e.Alias) : "");
        // Writing the backing field directly means no PropertyChanged fires during construction.
        terpilihInt = terpilih;
    }

    bool terpilihInt;
    public bool Terpilih
    {
        get => terpilihInt;
        set
        {
            // The equality guard stops repeated notifications when the same value is assigned
            // again.
            if (terpilihInt == value) return;
            terpilihInt = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Terpilih)));
            // Latar is computed and has no setter of its own, so it must be announced here or
            // bound backgrounds stay stale.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Latar)));
        }
    }
    public Microsoft.Maui.Graphics.Color Latar => terpilihInt ? Theme.Current.Selected : Microsoft.Maui.Graphics.Colors.Transparent;
}

public sealed class BarisPin : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public int Indeks { get; }
    public string Pin { get; }
    public string Nama { get; }
    public string Kategori { get; }
    public bool AdaKategori { get; }
    public Microsoft.Maui.Graphics.Color WarnaKategori { get; }
    public string Dioda { get; }

    public BarisPin(Valrorio.Lite.App.Analysis.PinIc p, bool terpilih)
    {
        Indeks        = p.Indeks;
        Pin           = p.Pin;
        Nama          = p.Nama;
        Kategori      = p.Kategori;
        AdaKategori   = p.Kategori.Length > 0;
        WarnaKategori = PinIcDrawable.WarnaPin.TryGetValue(p.Kategori, out Microsoft.Maui.Graphics.Color w)
            ? w : PinIcDrawable.TanpaWarna;
        // With invariant culture, 0.5 formats as "0.500" in every locale. With no value, Status
        // "OL" shows "OL" and any other status shows "".
        Dioda         = p.Dioda.HasValue ? p.Dioda.Value.ToString("0.000", CultureInfo.InvariantCulture)
                                          : (p.Status == "OL" ? "OL" : "");
        terpilihInt   = terpilih;
    }

    bool terpilihInt;
    public bool Terpilih
    {
        get => terpilihInt;
        set
        {
            if (terpilihInt == value) return;
            terpilihInt = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Terpilih)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Latar)));
        }
    }
    public Microsoft.Maui.Graphics.Color Latar => terpilihInt ? Theme.Current.Selected : Microsoft.Maui.Graphics.Colors.Transparent;
}
