/*
 * Bit-flag requirements and the fixed combination required by each form.
 */
using System;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Values are distinct powers of two, so they combine with | and Tidak (0) means none set.
/// </summary>
[Flags]
public enum SyaratPapan
{
    Tidak = 0,
    Boardview = 1,
    RailCheck = 2,
    Dioda = 4,
    Pmic = 8,
    Skema = 16,
    Buku = 32
}

/// <summary>Syarat papan untuk setiap formulir.</summary>
public static class SyaratForm
{
    /// <summary>
    /// PowerBoot and Troubleshooting hold the same two flags, so they compare equal.
    /// </summary>
    public const SyaratPapan PowerBoot = SyaratPapan.Boardview | SyaratPapan.RailCheck;
    public const SyaratPapan Troubleshooting = SyaratPapan.Boardview | SyaratPapan.RailCheck;
    public const SyaratPapan Boardview = SyaratPapan.Boardview;
    public const SyaratPapan Schematics = SyaratPapan.Skema;
    public const SyaratPapan BoardArchitecture = SyaratPapan.Pmic;
    /// <summary>
    /// Combines two flags, unlike the other single-flag constants except PowerBoot and
    /// Troubleshooting.
    /// </summary>
    public const SyaratPapan Buku = SyaratPapan.Skema | SyaratPapan.Buku;
}
