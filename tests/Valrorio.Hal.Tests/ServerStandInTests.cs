using System.Net.Http.Json;
using System.Text;
using Valrorio.App.Akun;
using Valrorio.App.Konten;
using Valrorio.App.Services;
using Valrorio.Stubs.Server;
using Xunit;

namespace Valrorio.Hal.Tests;

/// <summary>The app's own clients against the outside-servers stand-in (stubs/Server), started in-process.</summary>
public class ServerStandInTests
{
    /// <summary>
    /// A 32-character hex unit UUID used by every request.
    /// </summary>
    private const string Unit = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Fresh Ed25519 and X25519 pairs for each test, so no device keys carry over between tests.
    /// </summary>
    private static KunciDevice KunciBaru()
    {
        KontenKripto.BuatEd25519(out var edPriv, out var edPub);
        KontenKripto.BuatX25519(out var xPriv, out var xPub);
        return new KunciDevice { EdPriv = edPriv, EdPub = edPub, XPriv = xPriv, XPub = xPub };
    }

    [Fact]
    public async Task SignedBoardDownloadOpensWithTheDeviceKey()
    {
        await using var s = await PelayanPengganti.MulaiAsync(uji: true);
        var kunci = KunciBaru();
        using (var http = new HttpClient())
            (await http.PostAsJsonAsync(s.Alamat + "/uji/unit", new Dictionary<string, string>
            {
                ["uuid"] = Unit, ["ed_pub_b64"] = Convert.ToBase64String(kunci.EdPub), ["x_pub_b64"] = Convert.ToBase64String(kunci.XPub),
            })).EnsureSuccessStatusCode();
        var klien = new KlienKonten(s.Alamat, new HttpClient());

        // Each call takes its own challenge nonce, asked for with "manifest" here and with "board"
        // for the download.
        var m = await klien.ManifestAsync(Unit, kunci, (await klien.ChallengeAsync(Unit, "manifest", default)).Nonce, "", default);
        var id = Manifest.Urai(m.Badan)!.BoardId("Sampel", "S1");
        var nonce = (await klien.ChallengeAsync(Unit, "board", default)).Nonce;
        var b = await klien.BoardAsync(Unit, id, nonce, kunci, default);
        Assert.True(b.Ok, b.Describe());
        var aad = Encoding.UTF8.GetBytes(b.Paket!.Aad!);
        // Unwraps the content key with the device's X25519 private key, the ephemeral public key
        // and the wrapped key. Then the object is opened with that key, and the same aad string is
        // used in both steps.
        var isi = KontenKripto.AeadBuka(KontenKripto.BukaCek(kunci.XPriv, b.Paket.Epk!, b.Paket.WrappedCek!, aad), b.Paket.Objek!, aad);
        var paket = PaketPapan.Buka(isi, id);
        Assert.Equal(File.ReadAllBytes(Path.Combine(s.FolderKonten, "boards", id, "bitmap", "BitmapBoardFiles", "S1.json")),
            paket.Ambil("BitmapBoardFiles/S1.json"));
    }

    [Fact]
    public async Task LicenceAnswersRefuseIntoTheRefusalScreen()
    {
        await using var s = await PelayanPengganti.MulaiAsync();
        var kunci = KunciBaru();

        // The splash's catalogue refresh: an unlicensed unit gets the gate refusal that has a screen.
        var katalog = new KatalogKonten(new KlienKonten(s.Alamat, new HttpClient()),
            new SimpananManifest(new SimpananUji(), Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        // The unit was never registered here. The refresh is expected to fail, leave the catalogue
        // gated and give "denied" as the refusal code.
        Assert.False(await katalog.SegarkanAsync(Unit, kunci, default));
        Assert.True(katalog.Tergerbang);
        Assert.Equal("denied", katalog.KodeTolak);
    }

    [Fact]
    public async Task SignInAndRegistrationRoundTrip()
    {
        await using var s = await PelayanPengganti.MulaiAsync();
        var akun = new AkunClient("KUNCI-UJI", new HttpClient(new KeServer(s.Alamat)));
        var baru = await akun.BuatAkunAsync("teknisi@contoh.id", "sandi-panjang", default);
        Assert.True(baru.Ok);
        var masuk = await akun.MasukAsync("teknisi@contoh.id", "sandi-panjang", default);
        var cek = await akun.PeriksaAsync(masuk.IdToken, default);
        Assert.Equal(baru.Uid, cek.Uid);
        // A new account starts with an unverified email.
        Assert.False(cek.EmailTerverifikasi);
        var segar = await akun.SegarkanAsync(masuk.RefreshToken, default);
        Assert.True(segar.Ok);

        var kunci = KunciBaru();
        var daftar = new DaftarClient(s.Alamat, new HttpClient());
        // A stale token gets a ticket reply that asks the user to sign in again, not a generic
        // failure.
        Assert.True((await daftar.TiketAsync("token-basi", kunci.EdPub, default)).PerluMasuk);
        var tiket = await daftar.TiketAsync(segar.IdToken, kunci.EdPub, default);
        Assert.True(tiket.Ok, tiket.Error);
        // The ticket carries the hash of the account's uid, not the uid itself.
        Assert.Equal(KontenKripto.UidHash(baru.Uid), tiket.Tiket!.UidHash);
    }

    /// <summary>Sends AkunClient's Google-host requests to the stand-in's /identitytoolkit and /securetoken.</summary>
    private sealed class KeServer(string alamat) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken c)
        {
            if (r.RequestUri!.Host.EndsWith(".googleapis.com", StringComparison.Ordinal))
                r.RequestUri = new Uri(alamat + "/" + r.RequestUri.Host.Split('.')[0] + r.RequestUri.PathAndQuery);
            return base.SendAsync(r, c);
        }
    }

    /// <summary>
    /// An in-memory secret store for SimpananManifest, so the catalogue test touches no store on
    /// the machine.
    /// </summary>
    private sealed class SimpananUji : ISecretStore
    {
        private readonly Dictionary<string, string> isi = new();
        public Task<string?> GetAsync(string key) => Task.FromResult(isi.TryGetValue(key, out var v) ? v : null);
        public Task SetAsync(string key, string value) { isi[key] = value; return Task.CompletedTask; }
        public Task RemoveAsync(string key) { isi.Remove(key); return Task.CompletedTask; }
        public string Describe() => "uji";
    }
}
