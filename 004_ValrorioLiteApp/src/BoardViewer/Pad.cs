using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrorio.Lite.App.BoardViewer;

/// <summary>
/// A component pin at X, Y with its technician readings; Net is settable so it can be linked after
/// construction.
/// </summary>
public sealed class Pad
{
    public required ComponentInfo Component { get; init; }
    public required string Pin { get; init; }
    public string PinName { get; init; } = "";
    public int Footprint { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public int NetId { get; init; }
    public NetInfo? Net { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public int Shape { get; init; }

    /// <summary>Nilai pengukuran Diode (mV). String kosong = belum diisi.</summary>
    public string Dioda { get; set; } = "";

    /// <summary>Nilai pengukuran Tegangan (mV). String kosong = belum diisi.</summary>
    public string Tegangan { get; set; } = "";

    /// <summary>Nilai pengukuran Resistansi (Ω). String kosong = belum diisi.</summary>
    public string Resistansi { get; set; } = "";

    /// <summary>Nilai pengukuran Kapasitor (µF). String kosong = belum diisi.</summary>
    public string Kapasitor { get; set; } = "";

    /// <summary>
    /// Component is required, so the label is always the component name, a dot, then the pin, e.g.
    /// "U1.3".
    /// </summary>
    public string Label => Component.Name + "." + Pin;

    /// <summary>
    /// Satu baris ringkas semua pengukuran yang sudah diisi.
    /// Kosong jika semua kolom belum diisi.
    /// </summary>
    public string NilaiUkur {
        // Empty readings are skipped and the rest joined by two spaces in fixed D, V, R, C order,
        // e.g. "D:512  R:10".
        get {
            var parts = new List<string>(4);
            if (Dioda.Length > 0) { parts.Add($"D:{Dioda}"); }
            if (Tegangan.Length > 0) { parts.Add($"V:{Tegangan}"); }
            if (Resistansi.Length > 0) { parts.Add($"R:{Resistansi}"); }
            if (Kapasitor.Length > 0) { parts.Add($"C:{Kapasitor}"); }
            return string.Join("  ", parts);
        }
    }
}
