/*
 * Wraps each server endpoint the app calls in a typed async method that funnels into one send
 * path. That path adds a bearer header, serializes any body as web-style JSON and turns every
 * outcome (success, HTTP error, timeout, bad JSON, pin failure, network fault) into a Result
 * rather than an exception. The bearer is the stored access token while it has more than 30
 * seconds left, otherwise the device key. On a 401 the token pair is refreshed under a lock shared
 * by all callers, and the call is retried once. Two static builders map a saved fight onto upload
 * payloads of at most 50 rows.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VeldeRo.App.Services;

public sealed class ApiClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads; null properties are
    /// left out of request bodies, so an optional field such as Zone is omitted rather than sent as
    /// null.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public string BaseUrl { get; set; } = "https://service.example";
    public string? DeviceKey { get; set; }      // v1 fallback: permanent device key
    public StoredTokens? Tokens { get; set; }   // v2: OAuth access/refresh pair
    /// <summary>
    /// When false, a refresh or a rejected refresh changes the tokens only in memory and TokenStore
    /// is never touched.
    /// </summary>
    public bool PersistTokens { get; set; } = true;

    /// <summary>
    /// A request that outlives the 15-second timeout surfaces in SendOnceAsync as an
    /// OperationCanceledException and becomes "Request timed out.", the same message a cancelled
    /// token produces.
    /// </summary>
    private readonly HttpClient _http = CertPinService.CreateHttpClient(TimeSpan.FromSeconds(15));
    /// <summary>
    /// A single slot, so at most one refresh call to the token endpoint runs at a time across all
    /// concurrent requests.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// Status is filled only for non-success HTTP responses, so a timeout or offline failure has a
    /// null Status and never triggers the 401 retry in SendAsync.
    /// </summary>
    public sealed record Result<T>(T? Value, string? Error, int? Status = default)
    {
        /// <summary>
        /// For reference-type results a success always holds a non-null Value. For JsonElement
        /// results a blank body instead yields a success holding a Null-kind element.
        /// </summary>
        public bool Ok => Error is null;
    }

    /// <summary>
    /// A supplied keyOverride is sent instead of the current bearer, and a 401 on that call is
    /// returned as is, with no refresh or retry.
    /// </summary>
    public Task<Result<ConfigResponse>> GetConfigAsync(string? keyOverride = null, CancellationToken ct = default)
        => SendAsync<ConfigResponse>(HttpMethod.Get, "/api/v1/app/config", null, keyOverride, ct);

    /// <summary>
    /// A blank or whitespace region drops the query string; otherwise it is escaped, so "EU West"
    /// becomes "?region=EU%20West".
    /// </summary>
    public Task<Result<JsonElement>> GetBonusAsync(string region, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Get,
            "/api/v1/app/bonus" + (string.IsNullOrWhiteSpace(region) ? "" : "?region=" + Uri.EscapeDataString(region)),
            null, null, ct);

    public Task<Result<JsonElement>> ReportProtocolAsync(ProtocolReportPayload payload, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/api/v1/app/protocol/report", payload, null, ct);

    public Task<Result<JsonElement>> SyncDestinyAsync(DestinySyncPayload payload, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/api/v1/app/destiny/sync", payload, null, ct);

    public Task<Result<JsonElement>> SyncMarketAsync(MarketSyncPayload payload, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/api/v1/app/market/sync", payload, null, ct);

    public Task<Result<JsonElement>> SyncBankAsync(BankSyncPayload payload, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/api/v1/app/bank/sync", payload, null, ct);

    // Share a captured encounter. Returns the server's summary or an error
    // describing the failure rather than throwing.
    public Task<Result<FightShareResult>> ShareFightAsync(FightSharePayload payload, CancellationToken ct = default)
        => SendAsync<FightShareResult>(HttpMethod.Post, "/api/v1/app/fights", payload, null, ct);

    // Maps a locally captured encounter + detected zone onto the server wire shape.
    public static FightSharePayload BuildFightSharePayload(SavedFight f) => new(
        Label: f.Label,
        StartedUtc: new DateTimeOffset(f.StartedUtc.ToUniversalTime()),
        DurationSec: Math.Max(1, (int)Math.Round(f.DurationSec)),
        Zone: f.Zone.Length > 0 ? f.Zone : null,
        Rows: f.Entities.Take(50)
            .Select(e => new FightShareRowDto(
                e.Name, (long)e.Damage, e.Dps, (long)e.Heal, e.Hps, (long)e.TakenDamage, e.CombatSeconds, e.ShareOfTotal))
            .ToList());

    // Upload one raid slice to a named group's pot.
    public Task<Result<JsonElement>> UploadRaidSliceAsync(RaidSlicePayload payload, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/api/v1/app/raid/slices", payload, null, ct);

    // Groups available to this key.
    public Task<Result<System.Collections.Generic.IReadOnlyList<RaidGroupDto>>> GetRaidGroupsAsync(CancellationToken ct = default)
        => SendAsync<System.Collections.Generic.IReadOnlyList<RaidGroupDto>>(HttpMethod.Get, "/api/v1/app/raid/groups", null, null, ct);

    // Mints a brand-new pot from inside the app.
    public Task<Result<CreatedRaidGroup>> CreateRaidGroupAsync(string name, CancellationToken ct = default)
        => SendAsync<CreatedRaidGroup>(HttpMethod.Post, "/api/v1/app/raid/groups", new { name }, null, ct);

    // Maps a locally captured encounter onto the raid-slice wire shape, under
    // the user's chosen group token. Mirrors BuildFightSharePayload.
    public static RaidSlicePayload BuildRaidSlicePayload(SavedFight f, string groupToken) => new(
        GroupToken: groupToken,
        StartedUtc: new DateTimeOffset(f.StartedUtc.ToUniversalTime()),
        DurationSec: Math.Max(1, (int)Math.Round(f.DurationSec)),
        Zone: f.Zone.Length > 0 ? f.Zone : null,
        Rows: f.Entities.Take(50)
            .Select(e => new FightShareRowDto(
                e.Name, (long)e.Damage, e.Dps, (long)e.Heal, e.Hps, (long)e.TakenDamage, e.CombatSeconds, e.ShareOfTotal))
            .ToList());

    // Pure gate so the exact cutoffs (toggle on, group picked, >= 1 minute,
    // at least two contributors) can be unit tested without a live server.
    public static bool ShouldUploadRaidSlice(bool enabled, string? groupToken, double durationSec, int partyContributors)
        => enabled && !string.IsNullOrEmpty(groupToken) && durationSec >= 60 && partyContributors >= 2;

    // ---- Islands ------------------------------------------------------------
    private const string IslandsBase = "/api/v1/app/islands";

    public Task<Result<AppIslandList>> GetIslandsAsync(CancellationToken ct = default)
        => SendAsync<AppIslandList>(HttpMethod.Get, IslandsBase, null, null, ct);

    public Task<Result<AppIslandDetail>> GetIslandDetailAsync(string id, CancellationToken ct = default)
        => SendAsync<AppIslandDetail>(HttpMethod.Get, $"{IslandsBase}/{id}", null, null, ct);

    public Task<Result<AppUploadKeyList>> ListUploadKeysAsync(string id, CancellationToken ct = default)
        => SendAsync<AppUploadKeyList>(HttpMethod.Get, $"{IslandsBase}/{id}/keys", null, null, ct);

    public Task<Result<JsonElement>> CreateSelfIslandAsync(string? region = null, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"{IslandsBase}/self", new CreateSelfBody(region), null, ct);

    public Task<Result<JsonElement>> UpdateIslandConfigAsync(string id, ConfigBody body, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Patch, $"{IslandsBase}/{id}/config", body, null, ct);

    // Writes the island setup in one request.
    public Task<Result<JsonElement>> UpdateIslandSetupAsync(string id, IslandSetupBody body, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"{IslandsBase}/{id}/island-setup", body, null, ct);

    // Single-island add, alongside the bulk IslandBulkSyncBody sync.
    public Task<Result<JsonElement>> AddIslandAsync(string id, AddIslandBody body, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"{IslandsBase}/{id}/islands", body, null, ct);

    public Task<Result<JsonElement>> SyncIslandsAsync(string id, IslandBulkSyncBody body, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"{IslandsBase}/{id}/sync", body, null, ct);

    /// <summary>
    /// The island name travels as a JSON body on a DELETE; SendOnceAsync attaches content for any
    /// method when a body is given.
    /// </summary>
    public Task<Result<JsonElement>> RemoveIslandAsync(string id, string name, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Delete, $"{IslandsBase}/{id}/islands", new RemoveIslandBody(name), null, ct);

    // Move one island to a different region without removing/re-adding it.
    public Task<Result<JsonElement>> SetIslandRegionAsync(string id, string region, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Patch, $"{IslandsBase}/{id}/region", new RegionBody(region), null, ct);

    public Task<Result<JsonElement>> AddPaymentAsync(string id, AddPaymentBody body, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"{IslandsBase}/{id}/payments", body, null, ct);

    /// <summary>
    /// Payment routes are keyed by the payment id alone, without the island id.
    /// </summary>
    public Task<Result<JsonElement>> SetPaymentStatusAsync(string pid, string status, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Patch, $"{IslandsBase}/payments/{pid}",
            new SetPaymentStatusBody(status), null, ct);

    public Task<Result<JsonElement>> UpdatePaymentAsync(string pid, UpdatePaymentBody body, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Put, $"{IslandsBase}/payments/{pid}", body, null, ct);

    public Task<Result<JsonElement>> DeletePaymentAsync(string pid, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Delete, $"{IslandsBase}/payments/{pid}", null, null, ct);

    // Create or edit the island's party cycle.
    public Task<Result<JsonElement>> UpsertCycleAsync(string id, CycleBody body, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"{IslandsBase}/{id}/cycle", body, null, ct);

    public Task<Result<JsonElement>> UpdateCycleAsync(string cid, UpdateCycleBody body, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Patch, $"{IslandsBase}/cycle/{cid}", body, null, ct);

    public Task<Result<JsonElement>> DeleteCycleAsync(string cid, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Delete, $"{IslandsBase}/cycle/{cid}", null, null, ct);

    /// <summary>
    /// The text is wrapped in MessageBody so it is sent as a JSON object, not as raw text.
    /// </summary>
    public Task<Result<JsonElement>> PostMessageAsync(string id, string body, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"{IslandsBase}/{id}/messages", new MessageBody(body), null, ct);

    // ---- Island intake (paste .sat payout code) -----------------------------

    /// <summary>Sends one pasted .sat island payout code to the server for intake.</summary>
    public Task<Result<JsonElement>> IntakeSatCodeAsync(string id, string code, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"{IslandsBase}/{id}/intake", new IntakeBody(code), null, ct);

    public Task<Result<JsonElement>> MintUploadKeyAsync(string id, string label, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"{IslandsBase}/{id}/keys", new MintKeyBody(label), null, ct);

    public Task<Result<JsonElement>> RevokeUploadKeyAsync(string id, string keyId, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Delete, $"{IslandsBase}/{id}/keys/{keyId}", null, null, ct);

    /// <summary>
    /// Single entry point for every endpoint method above; returns the first attempt's result
    /// unless the refresh-and-retry path applies.
    /// </summary>
    private async Task<Result<T>> SendAsync<T>(HttpMethod method, string path, object? body, string? keyOverride, CancellationToken ct)
    {
        var res = await SendOnceAsync<T>(method, path, body, keyOverride ?? CurrentBearer(), ct).ConfigureAwait(false);
        // v2 only: a 401 with a refresh token means our access token expired.
        // Serialize the refresh (single-flight), then retry the call once.
        if (res.Status == 401 && keyOverride is null && Tokens is not null && await TryRefreshAsync(ct).ConfigureAwait(false))
            return await SendOnceAsync<T>(method, path, body, CurrentBearer(), ct).ConfigureAwait(false);
        // Reached when the status is not 401, an override key was used, no tokens are held, or the
        // refresh failed. After a successful refresh the retry's result is returned instead, even
        // if it is another 401.
        return res;
    }

    /// <summary>Bearer for the next request: a live OAuth access token, else the raw v1
    /// device key.</summary>
    private string? CurrentBearer()
    {
        var t = Tokens;
        // The 30-second margin treats a nearly expired token as dead, so a token with 20 seconds
        // left fails this check and is not sent.
        if (t is not null && t.ExpiresUtc > DateTimeOffset.UtcNow.AddSeconds(30))
            return t.AccessToken;
        // When no device key is set, the stale access token is still sent, so the server's 401 can
        // drive a refresh in SendAsync.
        return DeviceKey ?? t?.AccessToken;
    }

    private async Task<bool> TryRefreshAsync(CancellationToken ct)
    {
        // Snapshot taken before waiting on the lock; comparing it by reference afterwards shows
        // whether another caller replaced Tokens in the meantime.
        var stale = Tokens;
        if (stale is null) return false;
        // Cancellation while waiting throws out of this method and out of SendAsync, since only
        // SendOnceAsync converts exceptions into Results.
        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Tokens is read again under the lock, because a concurrent refresh may have cleared
            // or replaced it.
            var cur = Tokens;
            if (cur is null) return false;
            // Another caller already refreshed while we waited - just retry.
            if (!ReferenceEquals(cur, stale)) return true;
            // A refresh grant carries only the stored refresh token; the other request fields are
            // null.
            var (resp, _, status) = await OAuthFlow.PostTokenAsync(
                BaseUrl,
                new OauthTokenRequest("refresh_token", null, null, null, cur.RefreshToken),
                ct).ConfigureAwait(false);
            // A null response means the refresh failed, and the status decides whether the failure
            // is permanent.
            if (resp is null)
            {
                // Only a definite server rejection (400 / 401) drops the tokens.
                // Offline or a timeout (status null) keeps them.
                if (status is 400 or 401)
                {
                    Tokens = null;
                    if (PersistTokens) TokenStore.Clear();
                }
                return false;
            }
            // ExpiresIn is counted from now; a value of 3600 gives an expiry one hour ahead, which
            // CurrentBearer then honours until 30 seconds before it.
            Tokens = new StoredTokens(resp.AccessToken, resp.RefreshToken,
                DateTimeOffset.UtcNow.AddSeconds(resp.ExpiresIn));
            if (PersistTokens) TokenStore.Save(Tokens);
            return true;
        }
        finally
        {
            // Released in finally so a throwing token request cannot leave later refreshes waiting
            // forever.
            _refreshLock.Release();
        }
    }

    private async Task<Result<T>> SendOnceAsync<T>(HttpMethod method, string path, object? body, string? bearer, CancellationToken ct)
    {
        // Every exception from building, sending or parsing becomes a Result with a null Status.
        // Filters are tried in order, so the pin check runs before the catch-all "Offline"
        // message.
        try
        {
            using var req = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + path);
            if (!string.IsNullOrEmpty(bearer))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            if (body is not null)
                req.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read even on failure so ServerError can pull a message out of it.
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return new Result<T>(default, ServerError(resp, text), (int)resp.StatusCode);
            }
            // A blank body is parsed as the JSON literal null, so the deserializer returns a
            // default value instead of throwing on empty input.
            var value = JsonSerializer.Deserialize<T>(string.IsNullOrWhiteSpace(text) ? "null" : text, Json);
            return value is null ? new Result<T>(default, "Empty response from server.") : new Result<T>(value, null);
        }
        catch (OperationCanceledException) { return new Result<T>(default, "Request timed out."); }
        catch (JsonException) { return new Result<T>(default, "Invalid server response."); }
        catch (Exception ex) when (CertPinService.IsPinMismatch(ex))
        {
            return new Result<T>(default, "certificate pin mismatch - connection blocked");
        }
        catch (Exception ex) { return new Result<T>(default, "Offline: " + ex.Message); }
    }

    private static string ServerError(HttpResponseMessage resp, string body)
    {
        // Prefer the specific error (e.g. { "error": { "message": ... } }, or a
        // plain { "message": ... }) over the generic copy.
        try
        {
            // A body that is not JSON throws here and falls through to the generic status text.
            using var doc = JsonDocument.Parse(body);
            var rootEl = doc.RootElement;
            if (rootEl.ValueKind == JsonValueKind.Object)
            {
                // The nested form {"error":{"message":"..."}} is checked first.
                if (rootEl.TryGetProperty("error", out var err)
                    && err.ValueKind == JsonValueKind.Object
                    && err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                    return m.GetString()!;
                // Next the top-level "error" and then "message" are checked, each only if it is a
                // string: {"error":"bad key"} gives "bad key", while
                // {"error":{"code":5},"message":"x"} gives "x".
                foreach (var field in new[] { "error", "message" })
                    if (rootEl.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String)
                        return v.GetString()!;
            }
        }
        catch
        {
            // Fall through to the generic status copy.
        }
        // For example, a 503 with no readable message gives "HTTP 503 Service Unavailable".
        return $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
    }
}
