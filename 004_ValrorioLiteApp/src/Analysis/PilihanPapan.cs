using System;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Papan yang sedang dipilih (merek + tipe) untuk seluruh aplikasi. Berubah dikabarkan hanya bila
/// merek, tipe atau tanda luar-katalognya sungguh berganti.
/// </summary>
public sealed class PilihanPapan
{
    /// <summary>Pilihan bersama satu aplikasi.</summary>
    public static PilihanPapan Kini { get; } = new PilihanPapan();

    public string Merek { get; private set; } = "";
    public string Tipe { get; private set; } = "";

    /// <summary>Papan diketik tangan, tidak (seluruhnya) dikenal katalog.</summary>
    public bool LuarKatalog { get; private set; }

    public bool AdaPapan => Merek.Length > 0 && Tipe.Length > 0;

    /// <summary>Ada papan dan papan itu dari katalog.</summary>
    public bool AdaPapanKatalog => AdaPapan && !LuarKatalog;

    public event EventHandler Berubah;

    /// <summary>Pasang pilihan; null jadi kosong, spasi tepi dibuang.</summary>
    public void Pasang(string merek, string tipe, bool luarKatalog = false)
    {
        string m = (merek ?? "").Trim(), t = (tipe ?? "").Trim();
        if (m == Merek && t == Tipe && luarKatalog == LuarKatalog) return;
        Merek = m;
        Tipe = t;
        LuarKatalog = luarKatalog;
        Berubah?.Invoke(this, EventArgs.Empty);
    }
}
