using Valrorio.App.Konten;

namespace Valrorio.App.Akun;

/// <summary>
/// Hasil <see cref="DaftarClient.DaftarAsync"/>.
/// </summary>
public sealed class DaftarReply
{
    /// <summary>
    /// True only when the HTTP status is a success and the reply carried a RESI_B complete as a B
    /// receipt; a 2xx with no usable RESI_B leaves this false with Error set to "bad_reply".
    /// </summary>
    public bool Ok { get; set; }

    /// <summary>0 bila tidak sempat ada reply HTTP (<see cref="Jaringan"/>).</summary>
    public int Status { get; set; }

    /// <summary>Kode galat layanan atau "no_token"/"bad_resi_a"/"bad_profil"/"bad_reply".</summary>
    public string? Error { get; set; }

    /// <summary>Pesan dari reply layanan.</summary>
    public string? Pesan { get; set; }

    /// <summary>RESI_B dari reply.</summary>
    public Resi? ResiB { get; set; }

    /// <summary>Tak ada sambungan ke layanan.</summary>
    public bool Jaringan { get; set; }

    /// <summary>Reply 409: terikat ke perangkat/lisensi lain.</summary>
    public bool UnitLain => !Jaringan && Status == 409;

    /// <summary>Token Auth ditolak/kosong (401/no_token): perlu Masuk ulang.</summary>
    public bool PerluMasuk => !Jaringan && (Status == 401 || Error == "no_token");

    /// <summary>Baris tampilan singkat untuk kasus negatif.</summary>
    public string Describe() =>
        Ok ? "Success." :
        !string.IsNullOrWhiteSpace(Pesan) ? Pesan! :
        Jaringan ? "Tidak ada sambungan ke layanan pendaftaran. Periksa koneksi internet." :
        "Pendaftaran ditolak (" + (Error ?? Status.ToString()) + ").";
}
