using System;
using System.Collections.Generic;

namespace Valrorio.Lite.App.BoardViewer;

public sealed class ComponentInfo
{
    public required string Name { get; init; }
    public int DeclaredPinCount { get; init; }
    public List<Pad> Pads { get; } = new();
    /// <summary>
    /// Start inverted so the first pad sets all four bounds; with no pads they stay inverted and
    /// the centre works out to zero.
    /// </summary>
    public double MinX { get; private set; } = double.MaxValue;
    public double MinY { get; private set; } = double.MaxValue;
    public double MaxX { get; private set; } = double.MinValue;
    public double MaxY { get; private set; } = double.MinValue;

    // Center dari bounding box — bukan rata-rata pad.
    public double CenterX => (MinX + MaxX) / 2.0;
    public double CenterY => (MinY + MaxY) / 2.0;

    // Radius lingkaran pin1, di-scale dari jarak pad terdekat dalam komponen.
    // Clamp 0.015–0.09 mm (15-90 mikron).
    public double PadRadius { get; private set; } = 0.12;

    /// <summary>
    /// Jarak mm antara dua pad (posisi X/Y) yang paling dekat dalam komponen ini.
    /// 0 jika hanya satu pad atau semua pad sekolokasi.
    /// </summary>
    public double JarakPadTerdekat { get; private set; } = 0;

    internal PmicDiagram.PadGeometry? layoutData;

    /// <summary>
    /// Bounds only grow, so calling this again after removing pads keeps the old extent.
    /// </summary>
    internal void ComputeBounds()
    {
        foreach (var p in Pads)
        {
            if (p.X < MinX) MinX = p.X;
            if (p.Y < MinY) MinY = p.Y;
            if (p.X > MaxX) MaxX = p.X;
            if (p.Y > MaxY) MaxY = p.Y;
        }

        // Cari jarak pad terdekat — dipakai untuk PadRadius dan JarakPadTerdekat.
        // O(n²) per komponen.
        double minPitch = double.MaxValue;
        for (int i = 0; i < Pads.Count; i++)
            for (int j = i + 1; j < Pads.Count; j++)
            {
                double dx = Pads[i].X - Pads[j].X;
                double dy = Pads[i].Y - Pads[j].Y;
                double d  = Math.Sqrt(dx * dx + dy * dy);
                // Distances of 0.0001 or less are treated as the same spot, so stacked pads do not
                // set the pitch.
                if (d > 0.0001 && d < minPitch) minPitch = d;
            }

        // 40% of the pitch, clamped, e.g. a pitch of 0.1 gives 0.04; with no usable pitch it falls
        // back to 0.04.
        PadRadius = minPitch > 0.0001 && minPitch < double.MaxValue
            ? Math.Clamp(minPitch * 0.4, 0.015, 0.09)
            : 0.04;

        JarakPadTerdekat = minPitch > 0.0001 && minPitch < double.MaxValue
            ? minPitch
            : 0;
    }
}
