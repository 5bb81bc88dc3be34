using System;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Mode dan berkas yang terpilih untuk Analysis. Statis.
///
/// Tiga mode: Bebas, Tracing, dan Role Check.
/// </summary>
public static class PilihanSolusi
{
    public const int ModeBebas = 0;
    /// <summary>
    /// The mode values are not contiguous; PasangMode rejects any value other than these three.
    /// </summary>
    public const int ModeTracing = 2;
    public const int ModeRoleCheck = 3;

    public static int Mode => mode;

    /// Kategori berkas yang diikuti. Kosong di mode Bebas.
    public static string Kategori => (mode == ModeTracing || mode == ModeRoleCheck) ? KatalogSolusi.Kategori[2] : "";

    public static string Berkas => berkas;

    private static int mode = ModeBebas;
    private static string berkas = "";

    public static event EventHandler? Berubah;

    public static void PasangMode(int modeBaru)
    {
        if (modeBaru != ModeBebas && modeBaru != ModeTracing && modeBaru != ModeRoleCheck) return;
        if (modeBaru == mode) return;
        mode = modeBaru;
        Kabari();
    }

    public static void PasangBerkas(string? berkasBaru)
    {
        // Notifies listeners even when the value has not changed, unlike PasangMode and Lepas.
        berkas = berkasBaru?.Trim() ?? "";
        Kabari();
    }

    public static void Lepas()
    {
        if (berkas.Length == 0) return;
        berkas = "";
        Kabari();
    }

    private static void Kabari()
    {
        // Copying the handler into a local means a listener unsubscribing during the call cannot
        // null it mid-loop. Each listener is called separately, so one that throws does not stop
        // the rest.
        var siapa = Berubah;
        if (siapa == null) return;
        foreach (Delegate d in siapa.GetInvocationList())
        {
            try { ((EventHandler)d).Invoke(null, EventArgs.Empty); }
            catch (Exception) { /* pendengar tidak boleh menjatuhkan yang lain */ }
        }
    }
}
