/*
 * Wraps account sign-up, password sign-in, verification and password-reset emails, token lookup
 * and token refresh as POSTs to identity and secure-token REST endpoints, each with the API key in
 * the query string. Every public call builds a fresh AkunReply and goes through either KirimAsync
 * or SegarkanAsync. Those two map non-success HTTP replies to a short error code, malformed bodies
 * to "bad_reply", and other exceptions to the Jaringan flag, rethrowing only caller-requested
 * cancellation. Field reads go through AmbilString and AmbilInt, which turn missing or mistyped
 * fields into null or zero.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Valrorio.App.Akun;

// Terminal identitas LANGSUNG ke Google Identity Toolkit lewat REST, memakai
// Web API Key milik terminal (dari console.firebase.google.com).
public sealed class AkunClient : IAkunAuth
{
    /// <summary>
    /// When VALRORIO_SERVER is non-empty, both bases point at that server with trailing slashes
    /// trimmed and /identitytoolkit or /securetoken appended; otherwise the public endpoints are
    /// used. Being static readonly, they are read once per process.
    /// </summary>
    private static readonly string IdentityBaseUrl = (Environment.GetEnvironmentVariable("VALRORIO_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') + "/identitytoolkit" : "https://identitytoolkit.googleapis.com") + "/v1/accounts:";
    private static readonly string TokenUrl = (Environment.GetEnvironmentVariable("VALRORIO_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') + "/securetoken" : "https://securetoken.googleapis.com") + "/v1/token";

    /// <summary>
    /// Used by every instance built without its own client, so connections are reused; the
    /// 20-second timeout applies only to this one.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly HttpClient _http;
    private readonly string _apiKey;

    public AkunClient(string apiKey, HttpClient? client = null)
    {
        // Null, empty or whitespace keys are rejected here because every request URL carries the
        // key.
        if (string.IsNullOrWhiteSpace(apiKey)) throw new ArgumentException("apiKey kosong", nameof(apiKey));
        _apiKey = apiKey;
        this._http = client ?? SharedHttp;
    }

    /// <summary>
    /// A null email or password is sent as an empty string rather than omitted, leaving validation
    /// to the server.
    /// </summary>
    public Task<AkunReply> BuatAkunAsync(string email, string sandi, CancellationToken cancel)
        => KirimAsync("signUp", new Dictionary<string, object?>
        {
            ["email"] = email ?? string.Empty,
            ["password"] = sandi ?? string.Empty,
            ["returnSecureToken"] = true,
        }, cancel);

    public Task<AkunReply> MasukAsync(string email, string sandi, CancellationToken cancel)
        => KirimAsync("signInWithPassword", new Dictionary<string, object?>
        {
            ["email"] = email ?? string.Empty,
            ["password"] = sandi ?? string.Empty,
            ["returnSecureToken"] = true,
        }, cancel);

    public Task<AkunReply> KirimVerifikasiAsync(string idToken, CancellationToken cancel)
        => KirimAsync("sendOobCode", new Dictionary<string, object?>
        {
            ["requestType"] = "VERIFY_EMAIL",
            ["idToken"] = idToken ?? string.Empty,
        }, cancel);

    public Task<AkunReply> KirimResetSandiAsync(string email, CancellationToken cancel)
        => KirimAsync("sendOobCode", new Dictionary<string, object?>
        {
            ["requestType"] = "PASSWORD_RESET",
            ["email"] = email ?? string.Empty,
        }, cancel);

    public Task<AkunReply> PeriksaAsync(string idToken, CancellationToken cancel)
        => KirimAsync("lookup", new Dictionary<string, object?> { ["idToken"] = idToken ?? string.Empty }, cancel);

    /// <summary>
    /// The token endpoint takes a form-encoded body and answers with snake_case fields, so this
    /// path cannot share KirimAsync and IsiDari.
    /// </summary>
    public async Task<AkunReply> SegarkanAsync(string refreshToken, CancellationToken cancel)
    {
        AkunReply reply = new();
        // An empty token returns the INVALID_REFRESH_TOKEN code without sending any request.
        if (string.IsNullOrEmpty(refreshToken)) { reply.Error = "INVALID_REFRESH_TOKEN"; return reply; }

        Dictionary<string, string> isi = new()
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
        };

        // Only cancellation of the caller's token propagates; a client timeout also raises
        // OperationCanceledException, but with that token unset it falls through to the last catch
        // and sets Jaringan.
        try
        {
            using FormUrlEncodedContent content = new(isi);
            using HttpResponseMessage response = await _http.PostAsync(TokenUrl + "?key=" + Uri.EscapeDataString(_apiKey), content, cancel).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                reply.Error = AmbilKodeError(body);
                return reply;
            }

            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement el = doc.RootElement;
            reply.IdToken = AmbilString(el, "id_token");
            reply.RefreshToken = AmbilString(el, "refresh_token");
            reply.Uid = AmbilString(el, "user_id");
            reply.UmurDetik = AmbilInt(el, "expires_in");
            // A success status whose body lacks id_token is still treated as a malformed reply.
            reply.Ok = !string.IsNullOrEmpty(reply.IdToken);
            if (!reply.Ok) reply.Error = "bad_reply";
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (JsonException) { reply.Error = "bad_reply"; }
        catch (InvalidOperationException) { reply.Error = "bad_reply"; }
        catch (Exception) { reply.Jaringan = true; }

        return reply;
    }

    private async Task<AkunReply> KirimAsync(string endpoint, Dictionary<string, object?> isi, CancellationToken cancel)
    {
        AkunReply reply = new();
        string url = IdentityBaseUrl + endpoint + "?key=" + Uri.EscapeDataString(_apiKey);

        try
        {
            using StringContent content = new(JsonSerializer.Serialize(isi), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await _http.PostAsync(url, content, cancel).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                reply.Error = AmbilKodeError(body);
                return reply;
            }

            IsiDari(reply, body);
            // Unlike refresh, any success status with parseable JSON counts as Ok here, even when
            // no tokens came back.
            reply.Ok = true;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (JsonException) { reply.Error = "bad_reply"; }
        catch (InvalidOperationException) { reply.Error = "bad_reply"; }
        catch (Exception) { reply.Jaringan = true; }

        return reply;
    }

    /// <summary>
    /// Top-level camelCase fields are read first; for replies carrying a users array, Uid and Email
    /// are filled from the first entry only when still empty.
    /// </summary>
    private static void IsiDari(AkunReply reply, string body)
    {
        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement el = doc.RootElement;
        reply.IdToken = AmbilString(el, "idToken");
        reply.RefreshToken = AmbilString(el, "refreshToken");
        reply.Uid = AmbilString(el, "localId");
        reply.Email = AmbilString(el, "email");
        reply.UmurDetik = AmbilInt(el, "expiresIn");

        if (el.TryGetProperty("users", out JsonElement users) && users.ValueKind == JsonValueKind.Array && users.GetArrayLength() > 0)
        {
            JsonElement user = users[0];
            if (string.IsNullOrEmpty(reply.Uid)) reply.Uid = AmbilString(user, "localId");
            if (string.IsNullOrEmpty(reply.Email)) reply.Email = AmbilString(user, "email");
            // EmailTerverifikasi keeps its default unless emailVerified is present; any kind other
            // than JSON true, including the string "true", gives false.
            if (user.TryGetProperty("emailVerified", out JsonElement ev))
                reply.EmailTerverifikasi = ev.ValueKind == JsonValueKind.True;
        }
    }

    /// <summary>
    /// Returns the first word of error.message, so "WEAK_PASSWORD : Password should be..." gives
    /// "WEAK_PASSWORD". A message with no space or starting with one is returned whole; an
    /// unparseable body or missing message gives "bad_reply".
    /// </summary>
    private static string AmbilKodeError(string body)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out JsonElement error))
            {
                string? message = AmbilString(error, "message");
                if (!string.IsNullOrEmpty(message))
                {
                    int spasi = message.IndexOf(' ');
                    return spasi > 0 ? message[..spasi] : message;
                }
            }
        }
        catch (Exception) { }
        return "bad_reply";
    }

    private static string? AmbilString(JsonElement obj, string nama)
        => obj.TryGetProperty(nama, out JsonElement el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>
    /// Accepts JSON numbers or numeric strings, so "3600" gives 3600; an absent field, a fraction,
    /// a value beyond int range or any other kind gives 0.
    /// </summary>
    private static int AmbilInt(JsonElement obj, string nama)
    {
        if (!obj.TryGetProperty(nama, out JsonElement e)) return 0;
        if (e.ValueKind == JsonValueKind.Number) return e.TryGetInt32(out int a) ? a : 0;
        if (e.ValueKind == JsonValueKind.String)
            return int.TryParse(e.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int a) ? a : 0;
        return 0;
    }
}
