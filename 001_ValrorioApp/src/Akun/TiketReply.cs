using Valrorio.App.Konten;

namespace Valrorio.App.Akun;

/// <summary>
/// Hasil <see cref="DaftarClient.TiketAsync"/>.
/// </summary>
public sealed class TiketReply
{
    /// <summary>
    /// True only for a success status whose ticket is complete and whose ed_pub_hash equals the
    /// hash of the key that was sent; any other 2xx gets Error "bad_reply".
    /// </summary>
    public bool Ok { get; set; }

    /// <summary>0 bila tidak sempat ada reply HTTP (<see cref="Jaringan"/>).</summary>
    public int Status { get; set; }

    /// <summary>Kode galat layanan atau "no_token"/"bad_key"/"bad_reply".</summary>
    public string? Error { get; set; }

    /// <summary>Pesan dari reply layanan.</summary>
    public string? Pesan { get; set; }

    /// <summary>Tiket dari reply.</summary>
    public ResiT? Tiket { get; set; }

    /// <summary>Tak ada sambungan ke layanan.</summary>
    public bool Jaringan { get; set; }

    /// <summary>Token Auth ditolak/kosong (401/no_token): perlu Masuk ulang.</summary>
    public bool PerluMasuk => !Jaringan && (Status == 401 || Error == "no_token");

    /// <summary>Reply 409 "lisensi-kode": kode akhir setempat ditolak layanan.</summary>
    public bool LisensiKode => !Jaringan && Status == 409 && Error == "lisensi-kode";
}
