/*
 * Exercises the app's content code. PaketPapan opens board zips and merges them. KlienKonten's
 * challenge call reads nonces and refusals from a local HTTP listener. AkunClient's account calls
 * are redirected to that listener by a handler. PelayanLokal answers each request with whatever
 * status and body its callback returns, and records the path.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Valrorio.App.Akun;
using Valrorio.App.Konten;
using Xunit;

namespace Valrorio.Hal.Tests;

/// <summary>A local HTTP listener that answers each path with a fixed status and body.</summary>
internal sealed class PelayanLokal : IDisposable
{
    private readonly HttpListener _http = new();
    /// <summary>
    /// Request paths in arrival order. The listener loop runs on a pool thread, so the list is
    /// written under a lock.
    /// </summary>
    public readonly List<string> Jalur = new();
    public string Url { get; }

    public PelayanLokal(Func<string, string, (int, string)> jawab)
    {
        // Binding a TcpListener to port 0 makes the OS choose a free port. It is stopped again so
        // that HttpListener can take that port as its prefix.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Url = "http://127.0.0.1:" + port;
        _http.Prefixes.Add(Url + "/");
        _http.Start();
        _ = Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                // After Dispose closes the listener, GetContextAsync throws, and the catch ends
                // the loop.
                try { c = await _http.GetContextAsync(); } catch { return; }
                lock (Jalur) Jalur.Add(c.Request.Url!.AbsolutePath);
                // The callback gets the request path and the whole request body, and returns the
                // status and the JSON body to send.
                var (status, badan) = jawab(c.Request.Url!.AbsolutePath, new StreamReader(c.Request.InputStream).ReadToEnd());
                var b = Encoding.UTF8.GetBytes(badan);
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(b);
                c.Response.Close();
            }
        });
    }

    public void Dispose() => _http.Close();
}

public class KontenTests
{
    /// <summary>
    /// leaveOpen keeps ms readable. Disposing the archive before ToArray writes out its central
    /// directory.
    /// </summary>
    private static byte[] Zip(params (string nama, string isi)[] berkas)
    {
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (nama, isi) in berkas)
            {
                using var s = z.CreateEntry(nama).Open();
                s.Write(Encoding.UTF8.GetBytes(isi));
            }
        return ms.ToArray();
    }

    [Fact]
    public void PaketPapan_OpensCopiesAndMerges()
    {
        var bitmap = Zip(("BitmapBoardFiles/board.json", "{}"), ("PmicFiles/x.pmic.json", "lama"));
        var paket = PaketPapan.Buka(bitmap, "abc");
        // Clearing the source buffer after Buka shows that the package does not read from the
        // caller's array later.
        Array.Clear(bitmap);
        Assert.Equal("{}", Encoding.UTF8.GetString(paket.Ambil("BitmapBoardFiles/board.json")!));

        var skema = new List<byte[]> { Zip(("SchematicsFiles/a.pdf", "pdf"), ("PmicFiles/x.pmic.json", "baru")) };
        // In the merge, the schematics zip's "baru" replaces the bitmap zip's "lama" for the same
        // name, and the merge yields a new package. paket itself stays without the schematic.
        var gabung = PaketPapan.Gabung(paket, skema, "abc");
        Array.Clear(skema[0]);
        Assert.Equal(new[] { "BitmapBoardFiles/board.json", "PmicFiles/x.pmic.json", "SchematicsFiles/a.pdf" }, gabung.Nama());
        Assert.Equal("baru", Encoding.UTF8.GetString(gabung.Ambil("PmicFiles/x.pmic.json")!));
        Assert.Equal(new[] { "SchematicsFiles/a.pdf" }, gabung.Dibawah("SchematicsFiles/"));
        Assert.True(gabung.Ada("SchematicsFiles/a.pdf"));
        Assert.False(paket.Ada("SchematicsFiles/a.pdf"));
        Assert.Null(gabung.Ambil("tidak/ada"));
        Assert.Equal("abc", gabung.BoardId);

        // Bytes that are not a zip are refused with InvalidDataException or a subclass of it.
        Assert.ThrowsAny<InvalidDataException>(() => PaketPapan.Buka(new byte[] { 1, 2, 3 }, "x"));
    }

    [Fact]
    public async Task KlienKonten_ParsesChallengeAndRefusals()
    {
        // A well-formed 32-byte nonce in base64.
        var nonce = Convert.ToBase64String(new byte[32]);
        // The reply depends on the uuid in the request body. "u-habis" gets a 403 with an error
        // and a sebab field. "u-pendek" gets a nonce far shorter than 32 bytes. Any other uuid
        // gets the 32-byte nonce.
        using var server = new PelayanLokal((j, badan) => badan.Contains("\"u-habis\"")
            ? (403, "{\"error\":\"expired\",\"sebab\":\"lisensi\"}")
            : badan.Contains("\"u-pendek\"") ? (200, "{\"nonce_b64\":\"AAAA\"}")
            : (200, "{\"nonce_b64\":\"" + nonce + "\"}"));
        var klien = new KlienKonten(server.Url);

        var ok = await klien.ChallengeAsync("u1", "manifest", CancellationToken.None);
        Assert.True(ok.Ok);
        Assert.Equal(32, ok.Nonce.Length);
        // A nonce of the wrong length is reported as "bad_reply", even though the status is 200.
        Assert.Equal("bad_reply", (await klien.ChallengeAsync("u-pendek", "manifest", CancellationToken.None)).Error);

        var tolak = await klien.ChallengeAsync("u-habis", "manifest", CancellationToken.None);
        Assert.False(tolak.Ok);
        Assert.Equal(403, tolak.Status);
        Assert.Equal("lisensi", tolak.Sebab);
        Assert.Equal("expired", tolak.Error);

        // Nothing listens on loopback port 1, so the call fails to connect and reports "network"
        // with status 0.
        var putus = await new KlienKonten("http://127.0.0.1:1").ChallengeAsync("u1", "manifest", CancellationToken.None);
        Assert.Equal("network", putus.Error);
        Assert.Equal(0, putus.Status);
    }

    /// <summary>Sends AkunClient's Google-host requests to the local listener.</summary>
    private sealed class KeLokal(string url) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken c)
        {
            // Keeps the path and query and swaps the scheme, host and port for the listener's.
            r.RequestUri = new Uri(url + r.RequestUri!.PathAndQuery);
            return base.SendAsync(r, c);
        }
    }

    [Fact]
    public async Task AkunClient_ReadsLookupAndErrorReplies()
    {
        // lookup succeeds. signUp gets a 500 with an HTML body. Everything else gets a 400 whose
        // message has a code before " : ".
        using var server = new PelayanLokal((j, _) => j.EndsWith(":lookup")
            ? (200, "{\"users\":[{\"localId\":\"u\",\"email\":\"a@b.c\",\"emailVerified\":true}]}")
            : j.EndsWith(":signUp") ? (500, "<html>gateway</html>")
            : (400, "{\"error\":{\"message\":\"EMAIL_NOT_FOUND : no such user\"}}"));
        var akun = new AkunClient("kunci-uji", new HttpClient(new KeLokal(server.Url)));

        var cek = await akun.PeriksaAsync("t", CancellationToken.None);
        Assert.True(cek.Ok && cek.EmailTerverifikasi);
        Assert.Equal("u", cek.Uid);
        // Only the code part of the error message, before " : ", ends up in Error.
        Assert.Equal("EMAIL_NOT_FOUND", (await akun.KirimResetSandiAsync("x@b.c", CancellationToken.None)).Error);
        // A non-JSON body is reported as "bad_reply", not as the HTTP status.
        Assert.Equal("bad_reply", (await akun.BuatAkunAsync("a@b.c", "s", CancellationToken.None)).Error);

        var putus = await new AkunClient("k", new HttpClient(new KeLokal("http://127.0.0.1:1"))).MasukAsync("a", "b", CancellationToken.None);
        // A failed connection sets Jaringan and leaves Ok false.
        Assert.True(putus.Jaringan && !putus.Ok);
    }
}
