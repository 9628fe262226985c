/*
 * Runs a browser sign-in with PKCE. SignInAsync creates a fresh verifier and state, opens the
 * authorize page with the S256 challenge, and waits on a loopback HttpListener for the redirect.
 * After checking the state it calls PostTokenAsync with the code, the same redirect URI and the
 * verifier; refresh requests use PostTokenAsync directly. Failures are returned as message
 * strings, but cancelling the caller's token during the token request propagates as an exception.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VeldeRo.App.Services;

/// <summary>A token-endpoint request (RFC 6749, authorization code with PKCE, or refresh).</summary>
public sealed record OauthTokenRequest(string GrantType, string? Code, string? RedirectUri, string? CodeVerifier, string? RefreshToken);

/// <summary>
/// ExpiresIn is in seconds, as SignInAsync adds it to the current time.
/// </summary>
public sealed record OauthTokenResponse(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expires_in")] long ExpiresIn);

/// <summary>
/// Browser sign-in: the website's authorize page sends the browser back to a loopback listener
/// with a code, which is exchanged (with the PKCE verifier) at the token endpoint.
/// </summary>
public static class OAuthFlow
{
    /// <summary>
    /// Sent unescaped in both the authorize URL and the token form.
    /// </summary>
    public const string ClientId = "veldero-app";
    public const string AuthorizePath = "/oauth/authorize";
    public const string TokenPath = "/oauth/token";

    /// <summary>
    /// One shared client with a 15-second timeout, built by CertPinService for every token request.
    /// </summary>
    private static readonly HttpClient Http = CertPinService.CreateHttpClient(TimeSpan.FromSeconds(15));

    /// <summary>
    /// 32 random bytes give a 43-character base64url string; used for both the PKCE verifier and
    /// the state.
    /// </summary>
    public static string RandomToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Base64 with padding removed and '+' and '/' swapped for URL-safe characters.
    /// </summary>
    public static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>S256: the challenge is base64url(SHA-256(verifier)).</summary>
    public static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// A trailing slash on the base URL is dropped so the path is not doubled; redirect URI, state
    /// and challenge are percent-escaped.
    /// </summary>
    public static string AuthorizeUrl(string baseUrl, string redirectUri, string state, string challenge) =>
        baseUrl.TrimEnd('/') + AuthorizePath + "?response_type=code&client_id=" + ClientId +
        "&redirect_uri=" + Uri.EscapeDataString(redirectUri) + "&state=" + Uri.EscapeDataString(state) +
        "&code_challenge=" + Uri.EscapeDataString(challenge) + "&code_challenge_method=S256";

    /// <summary>Status is null when no HTTP answer arrived.</summary>
    public static async Task<(OauthTokenResponse? Resp, string? Error, int? Status)> PostTokenAsync(
        string baseUrl, OauthTokenRequest req, CancellationToken ct)
    {
        // Only fields that are non-null are added, so one method serves both the code exchange and
        // refresh.
        var form = new Dictionary<string, string> { ["grant_type"] = req.GrantType, ["client_id"] = ClientId };
        if (req.Code is not null) form["code"] = req.Code;
        if (req.RedirectUri is not null) form["redirect_uri"] = req.RedirectUri;
        if (req.CodeVerifier is not null) form["code_verifier"] = req.CodeVerifier;
        if (req.RefreshToken is not null) form["refresh_token"] = req.RefreshToken;
        // A timeout surfaces as a cancellation while the caller's token is not cancelled and
        // becomes "Request timed out."; a cancellation by the caller is not caught.
        try
        {
            using var resp = await Http.PostAsync(baseUrl.TrimEnd('/') + TokenPath, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The error body's own message is preferred, falling back to the status code and
            // reason.
            if (!resp.IsSuccessStatusCode)
                return (null, TokenError(text) ?? $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}", (int)resp.StatusCode);
            var tok = JsonSerializer.Deserialize<OauthTokenResponse>(text);
            // Both tokens must be non-empty; a JSON null body also lands in the error branch.
            return tok is { AccessToken.Length: > 0, RefreshToken.Length: > 0 }
                ? (tok, null, (int)resp.StatusCode)
                : (null, "Invalid token response.", (int)resp.StatusCode);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return (null, "Request timed out.", null); }
        catch (JsonException) { return (null, "Invalid token response.", null); }
        catch (Exception ex) when (CertPinService.IsPinMismatch(ex)) { return (null, "certificate pin mismatch - connection blocked", null); }
        catch (HttpRequestException ex) { return (null, "Offline: " + ex.Message, null); }
    }

    /// <summary>
    /// Prefers error_description, then error as a string or as an object with a message; any other
    /// shape or invalid JSON gives null.
    /// </summary>
    private static string? TokenError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return null;
            if (r.TryGetProperty("error_description", out var d) && d.ValueKind == JsonValueKind.String) return d.GetString();
            if (r.TryGetProperty("error", out var e))
                return e.ValueKind == JsonValueKind.String ? e.GetString()
                    : e.ValueKind == JsonValueKind.Object && e.TryGetProperty("message", out var m) ? m.GetString() : null;
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Listens on a free loopback port, hands the authorize URL to <paramref name="openBrowser"/>,
    /// waits for the redirect, checks the state and exchanges the code. Cancelling stops the wait.
    /// </summary>
    public static async Task<(StoredTokens? Tokens, string? Error)> SignInAsync(
        string baseUrl, Action<string> openBrowser, CancellationToken ct)
    {
        // The trailing slash is required for an HttpListener prefix, and the exact same string
        // must go to both the authorize and token requests.
        var redirect = $"http://127.0.0.1:{Program.FreePort()}/callback/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        var verifier = RandomToken();
        var state = RandomToken();
        openBrowser(AuthorizeUrl(baseUrl, redirect, state, Challenge(verifier)));
        string? code, error;
        while (true)
        {
            HttpListenerContext ctx;
            // WaitAsync stops waiting on cancellation; the using declaration then closes the
            // listener.
            try { ctx = await listener.GetContextAsync().WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return (null, "Sign-in cancelled."); }
            var q = ctx.Request.QueryString;
            // Requests carrying neither state nor error get a 404 and the loop keeps waiting for
            // the real redirect.
            if (q["state"] is null && q["error"] is null)
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                continue;
            }
            code = q["code"];
            // A provider error wins over a state mismatch, which wins over a missing code.
            error = q["error"] is { } e ? "Sign-in refused: " + e
                : q["state"] != state ? "Sign-in rejected: state mismatch."
                : string.IsNullOrEmpty(code) ? "Sign-in returned no code." : null;
            // The message is HTML-encoded because it can contain the error text from the query
            // string.
            var page = Encoding.UTF8.GetBytes("<!doctype html><html><body><p>" +
                WebUtility.HtmlEncode(error ?? "Signed in - you can close this tab and return to the app.") + "</p></body></html>");
            ctx.Response.ContentType = "text/html; charset=utf-8";
            // A failed write only loses the browser page; the sign-in result is decided already.
            try { await ctx.Response.OutputStream.WriteAsync(page, ct).ConfigureAwait(false); } catch (Exception) { }
            ctx.Response.Close();
            // The first callback with state or error ends the wait, even when it carries an error.
            break;
        }
        if (error is not null) return (null, error);
        var (resp, err, _) = await PostTokenAsync(baseUrl, new OauthTokenRequest("authorization_code", code, redirect, verifier, null), ct).ConfigureAwait(false);
        // Expiry is the local current time plus expires_in, so 3600 gives an expiry one hour from
        // now.
        return resp is null
            ? (null, err)
            : (new StoredTokens(resp.AccessToken, resp.RefreshToken, DateTimeOffset.UtcNow.AddSeconds(resp.ExpiresIn)), null);
    }
}
