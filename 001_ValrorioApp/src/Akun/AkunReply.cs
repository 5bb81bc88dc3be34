namespace Valrorio.App.Akun;

/// <summary>
/// Jawaban satu panggilan layanan akun.
///
/// <see cref="Jaringan"/> membedakan kegagalan sambungan dari jawaban server —
/// yang pertama tidak boleh dianggap sesi habis.
/// </summary>
public sealed class AkunReply
{
    public bool Ok { get; set; }
    public string Error { get; set; }
    public bool Jaringan { get; set; }
    public string IdToken { get; set; }
    public string RefreshToken { get; set; }
    public string Uid { get; set; }
    public string Email { get; set; }
    public bool EmailTerverifikasi { get; set; }
    public int UmurDetik { get; set; }

    /// <summary>
    /// True hanya jika kegagalan itu final.
    /// Ini pembeda antara 'kirim ulang dan jangan logout' dan 'sesi memang mati'.
    /// </summary>
    public bool Definitif => !Ok && !Jaringan && !string.IsNullOrEmpty(Error) &&
        Error is "TOKEN_EXPIRED" or "USER_DISABLED" or "USER_NOT_FOUND" or
            "INVALID_REFRESH_TOKEN" or "MISSING_REFRESH_TOKEN" or "INVALID_ID_TOKEN" or
            "CREDENTIAL_TOO_OLD_LOGIN_AGAIN" or "INVALID_GRANT_TYPE";

    /// <summary>Kalimat singkat untuk ditampilkan — tanpa rincian teknis.</summary>
    public string Describe()
    {
        if (Ok) return "Berhasil.";
        // A network failure is checked before the error code, so a stale code cannot produce a
        // misleading message.
        if (Jaringan) return "Tidak bisa menghubungi server akun. Periksa koneksi lalu coba lagi.";
        // A null or unknown code falls to the generic message, so raw server codes never reach the
        // user.
        return Error switch
        {
            "EMAIL_EXISTS" => "Email ini sudah terdaftar. Masuk saja, atau pakai email lain.",
            "EMAIL_NOT_FOUND" or "INVALID_PASSWORD" or "INVALID_LOGIN_CREDENTIALS" => "Email atau kata sandi salah.",
            "USER_DISABLED" => "Akun ini dinonaktifkan. Hubungi dukungan.",
            "TOKEN_EXPIRED" or "USER_NOT_FOUND" or "INVALID_REFRESH_TOKEN" => "Sesi sudah tidak berlaku. Masuk lagi.",
            "WEAK_PASSWORD" => "Kata sandi terlalu pendek. Minimal 6 aksara.",
            "INVALID_EMAIL" => "Alamat email tidak benar.",
            "TOO_MANY_ATTEMPTS_TRY_LATER" => "Terlalu sering mencoba. Tunggu sebentar lalu ulangi.",
            _ => "Gagal menghubungi layanan akun. Coba lagi nanti.",
        };
    }
}
