// Stand-in for the registration service DaftarClient calls (001 Akun/DaftarClient.cs, base
// "https://daftar.example"): POST /tiket and POST /daftar with "Authorization: Bearer <idToken>"
// from the sign-in stand-in. Tickets carry trial "0" and are signed with this server's own key.
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static Valrorio.Stubs.Server.PelayanPengganti;

namespace Valrorio.Stubs.Server;

/// <summary>Pendaftaran: resi tiket (RESI_T) dan resi registrasi (RESI_B) dari RESI_A yang sah.</summary>
public sealed class DaftarPengganti
{
    /// <summary>Umur resi tiket.</summary>
    private const long UmurTiket = 600;

    private readonly AkunPengganti akun;
    private readonly (byte[] Priv, byte[] Pub) kunci;

    public DaftarPengganti(AkunPengganti akun, (byte[] Priv, byte[] Pub) kunci)
    {
        this.akun = akun;
        this.kunci = kunci;
    }

    public void Pasang(WebApplication app)
    {
        app.MapPost("/tiket", async (HttpRequest r) =>
        {
            var uid = akun.UidDari(Bearer(r));
            if (uid is null) return Galat(401, "token_tolak", "Sesi akun tidak berlaku. Masuk lagi.");
            var edPub = Base64(Teks(await BacaJsonAsync(r), "ed_pub_b64"));
            if (edPub is not { Length: 32 }) return Galat(400, "bad_key", "Kunci perangkat tidak sah.");
            var uidHash = KriptoPelayan.Sha256Hex("valrorio-uid|" + uid);
            var edHash = KriptoPelayan.Sha256Hex(edPub);
            var issued = Sekarang().ToString();
            var expires = (Sekarang() + UmurTiket).ToString();
            // Teks baku resi-tiket, sama dengan KontenKripto.TeksResiT klien.
            var teks = "valrorio-resi-tiket|v1|" + uidHash + "|" + edHash + "|0|" + issued + "|" + expires;
            return Json(200, new()
            {
                ["resi_t"] = new Dictionary<string, object?>
                {
                    ["versi"] = 1, ["uid_hash"] = uidHash, ["ed_pub_hash"] = edHash, ["trial"] = "0",
                    ["issued"] = issued, ["expires"] = expires,
                    ["sig_hex"] = KriptoPelayan.Hex(KriptoPelayan.TandaTangan(kunci.Priv, Encoding.ASCII.GetBytes(teks))),
                },
            });
        });
        app.MapPost("/daftar", async (HttpRequest r) =>
        {
            var uid = akun.UidDari(Bearer(r));
            if (uid is null) return Galat(401, "token_tolak", "Sesi akun tidak berlaku. Masuk lagi.");
            var isi = await BacaJsonAsync(r);
            JsonElement? resiA = isi is { } o && o.TryGetProperty("resi_a", out var a) && a.ValueKind == JsonValueKind.Object ? a : null;
            var unitId = Teks(resiA, "unit_id");
            var issued = Teks(resiA, "issued");
            var expires = Teks(resiA, "expires");
            // RESI_A sah hanya bila ditandatangani kunci pelayan lisensi ini (yang tak pernah menerbitkannya).
            var pesan = Encoding.ASCII.GetBytes("valrorio-resi-aktivasi|v1|" + unitId + "|" + issued + "|" + expires);
            if (!KriptoPelayan.Periksa(kunci.Pub, pesan, Convert.FromHexString(Hex(Teks(resiA, "sig_hex")))))
                return Galat(400, "resi_tolak", "Resi aktivasi tidak dikenal layanan pendaftaran.");
            var uidHash = KriptoPelayan.Sha256Hex("valrorio-uid|" + uid);
            var b = "valrorio-resi-registrasi|v1|" + unitId + "|" + uidHash + "|" + issued + "|" + expires;
            return Json(200, new()
            {
                ["resi_b"] = new Dictionary<string, object?>
                {
                    ["unit_id"] = unitId, ["uid_hash"] = uidHash, ["issued"] = issued, ["expires"] = expires,
                    ["sig_hex"] = KriptoPelayan.Hex(KriptoPelayan.TandaTangan(kunci.Priv, Encoding.ASCII.GetBytes(b))),
                },
            });
        });
    }

    private static string Hex(string s) => s.Length % 2 == 0 && s.All(Uri.IsHexDigit) ? s : "";

    private static IResult Galat(int status, string galat, string pesan) =>
        Json(status, new() { ["galat"] = galat, ["pesan"] = pesan });
}
