// Stand-in for the sign-in service AkunClient calls (001 Akun/AkunClient.cs): identitytoolkit
// accounts:signUp / signInWithPassword / sendOobCode / lookup (+ update, resetPassword for the
// mailed codes) and securetoken token. Accounts live in memory; mail goes to the server log.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static Valrorio.Stubs.Server.PelayanPengganti;

namespace Valrorio.Stubs.Server;

/// <summary>Akun di memori, token sesi dan kode surel, dengan bentuk jawaban REST yang dibaca AkunClient.</summary>
public sealed class AkunPengganti
{
    private const int UmurToken = 3600;

    private sealed class Akun
    {
        public string Uid = "", Email = "";
        public byte[] Garam = [], Sandi = [];
        public bool Terverifikasi;
    }

    private readonly ConcurrentDictionary<string, Akun> akun = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (string Uid, DateTime Sampai)> idToken = new();
    private readonly ConcurrentDictionary<string, string> refreshToken = new();
    private readonly ConcurrentDictionary<string, (string Uid, string Jenis)> kodeSurel = new();
    private readonly Action<string> catat;

    public AkunPengganti(Action<string> catat) => this.catat = catat;

    /// <summary>Uid pemilik idToken yang masih berlaku, atau null.</summary>
    public string? UidDari(string? token) =>
        token is not null && idToken.TryGetValue(token, out var t) && t.Sampai > DateTime.UtcNow ? t.Uid : null;

    public void Pasang(WebApplication app)
    {
        app.MapPost("/identitytoolkit/v1/{aksi}", async (string aksi, HttpRequest r) =>
        {
            var isi = await BacaJsonAsync(r);
            return aksi switch
            {
                "accounts:signUp" => Daftar(Teks(isi, "email").Trim(), Teks(isi, "password")),
                "accounts:signInWithPassword" => Masuk(Teks(isi, "email").Trim(), Teks(isi, "password")),
                "accounts:sendOobCode" => KirimKode(Teks(isi, "requestType"), Teks(isi, "idToken"), Teks(isi, "email")),
                "accounts:lookup" => Periksa(Teks(isi, "idToken")),
                "accounts:update" => PakaiKode(Teks(isi, "oobCode"), "VERIFY_EMAIL", null),
                "accounts:resetPassword" => PakaiKode(Teks(isi, "oobCode"), "PASSWORD_RESET", Teks(isi, "newPassword")),
                _ => Galat(404, "NOT_FOUND"),
            };
        });
        app.MapPost("/securetoken/v1/token", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            if (form["grant_type"] != "refresh_token") return Galat(400, "INVALID_GRANT_TYPE");
            var rt = form["refresh_token"].ToString();
            if (rt.Length == 0) return Galat(400, "MISSING_REFRESH_TOKEN");
            // Each refresh token is removed on use here, so it works only once, and a new one
            // comes back; the real token endpoint keeps accepting the same refresh token.
            if (!refreshToken.TryRemove(rt, out var uid)) return Galat(400, "INVALID_REFRESH_TOKEN");
            var (id, baru) = Sesi(uid);
            return Json(200, new()
            {
                ["id_token"] = id, ["refresh_token"] = baru, ["user_id"] = uid,
                ["expires_in"] = UmurToken.ToString(), ["token_type"] = "Bearer",
            });
        });
        // Tautan dari "surel" verifikasi (ditulis ke log pelayan).
        app.MapGet("/identitytoolkit/oob", (string? kode) => PakaiKode(kode ?? "", "VERIFY_EMAIL", null));
    }

    private IResult Daftar(string email, string sandi)
    {
        if (!email.Contains('@') || email.StartsWith('@') || email.EndsWith('@')) return Galat(400, "INVALID_EMAIL");
        if (sandi.Length == 0) return Galat(400, "MISSING_PASSWORD");
        if (sandi.Length < 6) return Galat(400, "WEAK_PASSWORD : Password should be at least 6 characters");
        var baru = new Akun { Uid = KriptoPelayan.Hex(KriptoPelayan.Acak(14)), Email = email, Garam = KriptoPelayan.Acak(16) };
        baru.Sandi = Hash(sandi, baru.Garam);
        if (!akun.TryAdd(email, baru)) return Galat(400, "EMAIL_EXISTS");
        return JawabSesi(baru);
    }

    private IResult Masuk(string email, string sandi)
    {
        if (!akun.TryGetValue(email, out var a) || !CryptographicOperations.FixedTimeEquals(Hash(sandi, a.Garam), a.Sandi))
            return Galat(400, "INVALID_LOGIN_CREDENTIALS");
        return JawabSesi(a);
    }

    private IResult KirimKode(string jenis, string token, string email)
    {
        Akun? a = jenis switch
        {
            "VERIFY_EMAIL" => akun.Values.FirstOrDefault(x => x.Uid == UidDari(token)),
            "PASSWORD_RESET" => akun.TryGetValue(email.Trim(), out var b) ? b : null,
            _ => null,
        };
        if (a is null) return Galat(400, jenis == "VERIFY_EMAIL" ? "INVALID_ID_TOKEN" : jenis == "PASSWORD_RESET" ? "EMAIL_NOT_FOUND" : "INVALID_REQ_TYPE");
        var kode = KriptoPelayan.Hex(KriptoPelayan.Acak(16));
        kodeSurel[kode] = (a.Uid, jenis);
        catat(jenis == "VERIFY_EMAIL"
            ? $"surel ke {a.Email}: verifikasi di /identitytoolkit/oob?kode={kode}"
            : $"surel ke {a.Email}: kode ganti sandi {kode} (POST /identitytoolkit/v1/accounts:resetPassword)");
        return Json(200, new() { ["kind"] = "identitytoolkit#GetOobConfirmationCodeResponse", ["email"] = a.Email });
    }

    private IResult PakaiKode(string kode, string jenis, string? sandiBaru)
    {
        if (!kodeSurel.TryGetValue(kode, out var k) || k.Jenis != jenis) return Galat(400, "INVALID_OOB_CODE");
        var a = akun.Values.First(x => x.Uid == k.Uid);
        if (sandiBaru is not null)
        {
            if (sandiBaru.Length < 6) return Galat(400, "WEAK_PASSWORD : Password should be at least 6 characters");
            a.Sandi = Hash(sandiBaru, a.Garam);
        }
        else a.Terverifikasi = true;
        kodeSurel.TryRemove(kode, out _);
        return Json(200, new() { ["email"] = a.Email, ["emailVerified"] = a.Terverifikasi });
    }

    private IResult Periksa(string token)
    {
        var uid = UidDari(token);
        var a = uid is null ? null : akun.Values.FirstOrDefault(x => x.Uid == uid);
        if (a is null) return Galat(400, "INVALID_ID_TOKEN");
        return Json(200, new()
        {
            ["kind"] = "identitytoolkit#GetAccountInfoResponse",
            ["users"] = new[] { new Dictionary<string, object?> { ["localId"] = a.Uid, ["email"] = a.Email, ["emailVerified"] = a.Terverifikasi } },
        });
    }

    private IResult JawabSesi(Akun a)
    {
        var (id, rt) = Sesi(a.Uid);
        return Json(200, new()
        {
            ["localId"] = a.Uid, ["email"] = a.Email, ["idToken"] = id, ["refreshToken"] = rt,
            ["expiresIn"] = UmurToken.ToString(), ["registered"] = true,
        });
    }

    private (string Id, string Refresh) Sesi(string uid)
    {
        // Tokens are random hex strings kept in memory in this stub, not the signed JWTs the real
        // service issues, so only this server can check them and they are lost on restart.
        var id = KriptoPelayan.Hex(KriptoPelayan.Acak(24));
        var rt = KriptoPelayan.Hex(KriptoPelayan.Acak(24));
        idToken[id] = (uid, DateTime.UtcNow.AddSeconds(UmurToken));
        refreshToken[rt] = uid;
        return (id, rt);
    }

    private static byte[] Hash(string sandi, byte[] garam) =>
        Rfc2898DeriveBytes.Pbkdf2(sandi, garam, 10000, HashAlgorithmName.SHA256, 32);

    private static IResult Galat(int status, string pesan) =>
        Json(status, new() { ["error"] = new Dictionary<string, object?> { ["code"] = status, ["message"] = pesan } });
}
