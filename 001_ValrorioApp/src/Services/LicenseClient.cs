using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valrorio.App.Security;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valrorio.App.Services
{
    /// <summary>
    /// One reply from the licence server.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="Ok"/> is whether the request succeeded, <see cref="Error"/>
    /// says why not. <see cref="Detail"/> is the sentence the server wrote for
    /// a human and is preferred over the error code when describing the result.
    /// </para>
    /// <para>
    /// A reply that cannot be parsed is its own result rather than a thrown
    /// exception, so the caller can tell "server said no" from "did not get a
    /// sensible answer".
    /// </para>
    /// </remarks>
    public sealed class LicenseReply
    {
        /// <summary>True if the server accepted the request.</summary>
        public bool Ok { get; set; }

        /// <summary>
        /// The error code, for example <c>unknown_code</c>, <c>code_used</c>,
        /// <c>code_mismatch</c>, <c>revoked</c>, <c>unknown_device</c>,
        /// <c>rate_limited</c>, <c>bad_app_key</c>; locally <c>network</c>,
        /// <c>empty_reply</c> or <c>bad_reply</c>.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// The server's own sentence for a human. When the reply could not be
        /// read it holds the start of the reply text.
        /// </summary>
        public string Detail { get; set; }

        /// <summary>The authorised token, hexadecimal on the wire. Null when absent or malformed.</summary>
        public byte[] Token { get; set; }

        /// <summary>The board's app key, base64 on the wire. Null when absent or malformed.</summary>
        public byte[] AppKey { get; set; }

        /// <summary>
        /// True when the server reports the same request was already on record.
        /// </summary>
        public bool Repeat { get; set; }

        /// <summary>
        /// A sentence for a human. Prefers the server's own text.
        /// </summary>
        public string Describe()
        {
            if (Ok)
                return "Success.";
            // The server's sentence wins over the fixed texts below, even when an error code is
            // also present.
            if (!string.IsNullOrWhiteSpace(Detail))
                return Detail;
            switch (Error)
            {
                case "unknown_code": return "Unknown license code.";
                case "code_used": return "This code is already used for another board.";
                case "code_mismatch": return "License code does not match this board.";
                case "revoked": return "This license has been revoked.";
                case "unknown_device": return "This board has never been activated through the server.";
                case "rate_limited": return "Too many attempts. Wait one minute.";
                case "bad_app_key": return "Invalid app key.";
                case "network": return "The license server could not be reached.";
                // An unrecognised code is shown as it is, and a null code is shown as "?".
                default: return "The server rejected the request (" + (Error ?? "?") + ").";
            }
        }
    }

    /// <summary>
    /// What the server serves as the newest controller build.
    /// </summary>
    public sealed class FirmwareManifest
    {
        /// <summary>Build version the server is serving.</summary>
        public string? Version { get; set; }

        /// <summary>Hardware tag the build is for.</summary>
        public int Size { get; set; }

        /// <summary>MD5 of the image, used only as a transfer integrity check.</summary>
        public string? Md5 { get; set; }

        /// <summary>SHA-256 of the image.</summary>
        public string? Sha256 { get; set; }

        /// <summary>DER-encoded signature over the image, hexadecimal.</summary>
        public string? SignatureHex { get; set; }

        /// <summary>Where to download, absolute or relative to the server.</summary>
        public string? Url { get; set; }

        /// <summary>Release notes.</summary>
        public string? Notes { get; set; }

        /// <summary>Hardware tag the build is for.</summary>
        public string? Hardware { get; set; }
    }

    /// <summary>
    /// HTTPS client for the vendor's licence server.
    /// </summary>
    /// <remarks>
    /// Posts JSON with snake_case keys to <c>/api/v1/activate</c> and <c>/api/v1/appkey</c>.
    /// The verdict is read from the body's <c>ok</c> field, so the status code is not
    /// checked: a clean refusal is shown as such instead of as a network problem.
    /// </remarks>
    public sealed class LicenseClient
    {
        static readonly HttpClient SharedHttp = PinnedHttpClientFactory.Create(TimeSpan.FromSeconds(20));

        readonly HttpClient _http;
        public string BaseUrl { get; private set; }

        public LicenseClient(string baseUrl, HttpClient? client = null)
        {
            BaseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            if (client == null)
            {
                // With no client supplied, all instances share one pinned client with a 20 second
                // timeout, and that client is never disposed.
                _http = SharedHttp;
                return;
            }

            _http = client;
            // This overrides whatever timeout the caller set. HttpClient throws if Timeout is
            // changed after its first request, so the client passed in must not have been used
            // yet.
            _http.Timeout = TimeSpan.FromSeconds(20);
        }

        /// <summary>
        /// Returns a warning when the address is empty or will not carry the request
        /// encrypted, otherwise null.
        /// </summary>
        public static string? Warn(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                return "License server address is empty.";
            if (baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return null;
            return "This address is not HTTPS. The license code will be sent as plain text " +
                   "and can be read by anyone on the same network path.";
        }

        /// <summary>
        /// Activates the device with a licence code.
        /// </summary>
        /// <returns>The server's reply.</returns>
        public Task<LicenseReply> ActivateAsync(string uuidHex, string licenseCode, byte[]? appKey, string owner, string hw, CancellationToken cancel)
        {
            // Null arguments are sent as empty strings, so every key is always present in the
            // request body.
            return PostAsync("/api/v1/activate", new Dictionary<string, object?>
            {
                { "uuid", uuidHex ?? string.Empty },
                { "license_code", licenseCode ?? string.Empty },
                { "app_key_b64", appKey == null ? string.Empty : Convert.ToBase64String(appKey) },
                { "owner", owner ?? string.Empty },
                { "hw", hw ?? string.Empty }
            }, cancel);
        }

        /// <summary>
        /// Hands back the key a board was provisioned with. For a board whose
        /// locally stored one is gone.
        /// </summary>
        public Task<LicenseReply> RecoverAppKeyAsync(string uuidHex, string licenseCode, CancellationToken cancel)
        {
            return PostAsync("/api/v1/appkey", new Dictionary<string, object?>
            {
                { "uuid", uuidHex ?? string.Empty },
                { "license_code", licenseCode ?? string.Empty }
            }, cancel);
        }

        /// <summary>
        /// This never throws except on caller cancellation. Transport failures become a reply with
        /// Error "network".
        /// </summary>
        async Task<LicenseReply> PostAsync(
            string path,
            Dictionary<string, object?> payload,
            CancellationToken cancel)
        {
            var reply = new LicenseReply();
            var body = JsonSerializer.Serialize(payload);

            try
            {
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync(BaseUrl + path, content, cancel).ConfigureAwait(false);
                // The body is read whatever the status code is, so a refusal sent with a 4xx
                // status still yields the server's own error and detail.
                var text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
                Parse(reply, text);
                return reply;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                reply.Ok = false;
                reply.Error = "network";
                reply.Detail = "The license server could not be reached. Check the internet " +
                               "connection and try again.";
                return reply;
            }
        }

        static void Parse(LicenseReply reply, string json)
        {
            // An empty body sets no Detail, so Describe falls through to the default text,
            // "(empty_reply)".
            if (string.IsNullOrWhiteSpace(json))
            {
                reply.Ok = false;
                reply.Error = "empty_reply";
                return;
            }

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Only the JSON literal true counts as success. A string "true", a 1 or a missing
                // field all leave Ok false.
                reply.Ok = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
                if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                    reply.Error = error.GetString();
                if (root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
                    reply.Detail = detail.GetString();
                // A repeat field that is present but not true sets false. An absent field leaves
                // the default, which is also false.
                if (root.TryGetProperty("repeat", out var repeat))
                    reply.Repeat = repeat.ValueKind == JsonValueKind.True;
                // A token that is not valid hex, or has an odd length, leaves Token null.
                if (root.TryGetProperty("token_hex", out var token) && token.ValueKind == JsonValueKind.String)
                    reply.Token = BytesFromHex(token.GetString());
                if (root.TryGetProperty("app_key_b64", out var appKey) && appKey.ValueKind == JsonValueKind.String)
                {
                    try
                    {
                        // A malformed base64 key clears AppKey instead of failing the whole reply,
                        // so Ok and Error still come through.
                        reply.AppKey = Convert.FromBase64String(appKey.GetString()!);
                    }
                    catch (FormatException)
                    {
                        reply.AppKey = null;
                    }
                }
            }
            catch (JsonException)
            {
                reply.Ok = false;
                reply.Error = "bad_reply";
                // Long replies are cut to keep the message readable. A 500-character HTML error
                // page shows its first 160 characters followed by "...".
                reply.Detail = "The server reply could not be read: " +
                               (json.Length > 160 ? json.Substring(0, 160) + "..." : json);
            }
        }

        /// <summary>
        /// Asks the server for the newest build. Returns null when the server does not
        /// answer with success, when the reply cannot be read, and when the network is
        /// unreachable.
        /// </summary>
        public async Task<FirmwareManifest?> LatestFirmwareAsync(string hw, CancellationToken cancel)
        {
            var path = BaseUrl + "/api/v1/firmware/latest";
            // An empty hw leaves out the query string. Otherwise hw is escaped so spaces or '&'
            // cannot break the query.
            if (!string.IsNullOrEmpty(hw))
                path += "?hw=" + Uri.EscapeDataString(hw);

            try
            {
                using var response = await _http.GetAsync(path, cancel).ConfigureAwait(false);
                // Unlike PostAsync, a non-success status is treated as no manifest at all.
                if (!response.IsSuccessStatusCode)
                    return null;
                var text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
                using var json = JsonDocument.Parse(text);
                var root = json.RootElement;
                return new FirmwareManifest
                {
                    Version = Str(root, "version"),
                    Hardware = Str(root, "hw"),
                    Md5 = Str(root, "md5"),
                    Sha256 = Str(root, "sha256"),
                    SignatureHex = Str(root, "signature_der_hex"),
                    Url = Str(root, "url"),
                    Notes = Str(root, "notes"),
                    Size = root.TryGetProperty("size", out var sz) && sz.ValueKind == JsonValueKind.Number ? sz.GetInt32() : 0
                };
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads the image named by a manifest and checks it arrived intact.
        /// </summary>
        /// <remarks>
        /// Returns null when the manifest has no URL or the server does not answer with
        /// success; throws when the size or a checksum does not match the manifest.
        /// </remarks>
        public async Task<byte[]?> DownloadFirmwareAsync(FirmwareManifest manifest, CancellationToken cancel)
        {
            // A null manifest is treated like one without a URL.
            if (manifest == null || string.IsNullOrEmpty(manifest.Url))
                return null;

            // url in the manifest may be relative to the server.
            var url = manifest.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? manifest.Url
                : BaseUrl + manifest.Url;

            byte[] bytes;
            // The response is disposed before hashing. The bytes are already copied into the
            // array.
            using (var response = await _http.GetAsync(url, cancel).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                    return null;
                bytes = await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
            }

            // The size is checked first as the cheapest test. A size of 0 skips it.
            if (manifest.Size > 0 && bytes.Length != manifest.Size)
                throw new System.InvalidOperationException(
                    "Downloaded image is " + bytes.Length + " bytes, the manifest states " + manifest.Size +
                    " bytes. Download is incomplete.");

            if (!string.IsNullOrEmpty(manifest.Sha256))
            {
                string actual;
                using (var sha = SHA256.Create())
                    actual = ToHex(sha.ComputeHash(bytes));
                // ToHex gives lowercase and the comparison ignores case and surrounding
                // whitespace, so a manifest in uppercase hex still matches.
                if (!string.Equals(actual, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new System.InvalidOperationException(
                        "SHA-256 of the downloaded image does not match the manifest. Download is corrupt.");
            }

            if (!string.IsNullOrEmpty(manifest.Md5))
            {
                string actual;
                using (var md5 = MD5.Create())
                    actual = ToHex(md5.ComputeHash(bytes));
                if (!string.Equals(actual, manifest.Md5.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new System.InvalidOperationException(
                        "MD5 of the downloaded image does not match the manifest. Download is corrupt.");
            }

            return bytes;
        }

        static string ToHex(byte[] b)
        {
            var chars = new char[b.Length * 2];
            for (int i = 0; i < b.Length; i++)
            {
                // The high nibble comes first: 0xAB becomes "ab" and 0x05 becomes "05".
                chars[i * 2] = "0123456789abcdef"[b[i] >> 4];
                chars[i * 2 + 1] = "0123456789abcdef"[b[i] & 0xf];
            }
            return new string(chars);
        }

        static string? Str(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
                ? el.GetString()
                : null;
        }

        static byte[]? BytesFromHex(string? text)
        {
            // Hex needs two characters per byte, so an empty or odd-length string gives null:
            // "0a1" is rejected, while "0aff" gives { 0x0A, 0xFF }.
            if (string.IsNullOrEmpty(text) || text.Length % 2 != 0)
                return null;

            var result = new byte[text.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                int hi = HexNibble(text[i * 2]);
                int lo = HexNibble(text[i * 2 + 1]);
                // Any non-hex character rejects the whole string instead of producing a partial
                // result.
                if (hi < 0 || lo < 0)
                    return null;
                result[i] = (byte)((hi << 4) | lo);
            }
            return result;
        }

        static int HexNibble(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
