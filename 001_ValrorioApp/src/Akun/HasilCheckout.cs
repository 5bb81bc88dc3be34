/*
 * Mutable result holder for a checkout call; Kue starts as an empty list, so readers need no null
 * check.
 */
using Valrorio.App.Konten;

namespace Valrorio.App.Akun;

public sealed class HasilCheckout
{
    public bool Ok { get; set; }
    public string? Tahap { get; set; }
    public string? Kode { get; set; }
    public int Status { get; set; }
    public bool Jaringan { get; set; }

    public List<KueCheckout> Kue { get; set; } = [];
    public string? Lanjut { get; set; }
}
