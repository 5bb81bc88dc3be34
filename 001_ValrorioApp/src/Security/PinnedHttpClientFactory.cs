/*
 * Builds HttpClient instances that do not follow redirects and accept a server certificate only
 * when the platform reports no SSL policy errors. Each request is also tagged with an app-version
 * header. TandaVersi computes the tag once from app info and caches it in a static field. The
 * inner handler then adds the tag to any request that does not already carry the header.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Maui.ApplicationModel;

namespace Valrorio.App.Security;

public static class PinnedHttpClientFactory
{
    public const string HeaderVersi = "X-Onion-App";

    private static string? tandaVersi;

    public static HttpClient Create(TimeSpan timeout)
    {
        var pelapis = new ValidasiRantaiHandler(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback =
                (pesan, sertifikat, rantai, eSsl) => eSsl == System.Net.Security.SslPolicyErrors.None,
        });
        var client = new HttpClient(pelapis) { Timeout = timeout };
        return client;
    }

    public static string TandaVersi()
    {
        // The result is cached after the first call that does not throw, including an empty
        // result. An exception returns "" without caching, so the next call tries again.
        if (tandaVersi != null) return tandaVersi;
        var v = "";
        try
        {
            var raw = AppInfo.Current.VersionString ?? "";
            var bersih = new System.Text.StringBuilder();
            foreach (char c in raw)
                if ((c >= '0' && c <= '9') || c == '.') { if (bersih.Length < 16) bersih.Append(c); }
            v = bersih.ToString();
        }
        catch { return ""; }
        return tandaVersi = v.Length > 0 ? v + "; windows" : "";
    }

    private sealed class ValidasiRantaiHandler : DelegatingHandler
    {
        public ValidasiRantaiHandler(HttpMessageHandler d) : base(d) { }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var tanda = PinnedHttpClientFactory.TandaVersi();
            // A header already set by the caller is left alone, and nothing is added when the tag
            // is empty.
            if (tanda.Length > 0 && !request.Headers.Contains(HeaderVersi))
                request.Headers.TryAddWithoutValidation(HeaderVersi, tanda);
            return base.SendAsync(request, ct);
        }
    }

}
