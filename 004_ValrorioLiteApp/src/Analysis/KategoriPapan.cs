/*
 * Defines the text values used as board categories, plus a wildcard for all of them, and compares
 * two category values ignoring case, with null treated as empty.
 */
using System;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Nilai kategori papan. Perbandingan selalu tanpa mempedulikan kapital huruf.
/// </summary>
public static class KategoriPapan
{
    public const string Ponsel = "";
    public const string SubBoard = "SubBoard";
    public const string MacApple = "MacApple";
    public const string Laptop = "Laptop";
    public const string SmartWatch = "Smart Watch";
    public const string Tablet = "Tablet";
    public const string PcDesktop = "PCDesktop";
    public const string Drone = "Drone";
    public const string GraphicsCard = "GraphicsCard";
    public const string Server = "Server";
    public const string Konsol = "Console";
    public const string Multilayer = "Multilayer";

    /// <summary>Berlaku untuk semua kategori.</summary>
    public const string Semua = "*";

    /// <summary>
    /// The ordinal comparison ignores case without culture rules, so "laptop" matches Laptop and
    /// "SUBBOARD" matches SubBoard.
    /// </summary>
    public static bool Sama(string a, string b)
    {
        return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
    }
}
