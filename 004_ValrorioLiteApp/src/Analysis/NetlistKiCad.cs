using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Valrorio.App.Konten;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Netlist KiCad (<c>.net</c>, bentuk S-expression) papan yang paketnya sedang terbuka: daftar
/// pad per net, <c>(node (ref U1) (pin 5))</c>.
/// </summary>
public static class NetlistKiCad
{
    private static readonly Regex simpul = new(@"\(node\s+\(ref\s+""?[^\s)""]+""?\)\s*\(pin\s+""?[^\s)""]+""?\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Teks netlist papan ini dari paket yang sudah terbuka, tanpa mengunduh dan tanpa dialog;
    /// kosong bila paketnya milik papan lain atau tidak memuat berkas .net.
    /// </summary>
    public static Task<string> CobaAmbilBlokedDaftarTanpaDialogAsync(string merek, string tipe) => Task.Run(() =>
    {
        PaketPapan paket = SumberKonten.Paket;
        Manifest katalog = SumberKonten.Katalog;
        if (paket == null || katalog == null) return "";
        string id = katalog.BoardId(merek, tipe);
        if (id.Length == 0 || !string.Equals(id, paket.BoardId, StringComparison.OrdinalIgnoreCase)) return "";
        foreach (string nama in paket.Nama())
            if (nama.EndsWith(".net", StringComparison.OrdinalIgnoreCase))
            {
                byte[] isi = paket.Ambil(nama);
                return isi == null ? "" : Encoding.UTF8.GetString(isi);
            }
        return "";
    });

    /// <summary>Netlist memuat sedikitnya satu pad (node ref + pin).</summary>
    public static bool AdaBlokedPad(string teks) => !string.IsNullOrEmpty(teks) && simpul.IsMatch(teks);
}
