// STAND-IN for the product's web server (the app API under /api/v1/app and its browser sign-in /
// token service). It is not the real server: it runs on 127.0.0.1 only, keeps everything in memory,
// and answers from what it holds and what it is sent, so the app's ApiClient can make real round trips.
//   dotnet WebServer.dll --port 5080 --key apsk_dev=Tester [--key apsk_other=Other] [--region europe]
//                        [--token-ttl 3600] [--bonus 15:ORE:Thetford:12]
//                        [--capture on|off] [--min-version 0.0.0] [--feed-off destiny|market|events ...]
//                        [--override-name EVENT:88=UpdateFame ...] [--override-alias EVENT:88=82 ...]
// The last five set what /config answers; the defaults answer capture on, any version, all feeds on, no overrides.
// The first key's user is the one the sign-in page approves.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Reads the command-line options into the values that /config, /bonus and token lifetimes answer
// with, exiting with code 2 when --port or --key is missing, and registers one user per --key. It
// then maps a sign-in flow (authorization code with S256 PKCE, a loopback redirect, and refresh
// tokens that are replaced on each use) and a group of /api/v1/app routes behind a filter that
// accepts a known device key or an unexpired access token. All data lives in one in-memory State
// object that handlers lock while they use it. Payment and cycle routes find their island through
// the PaymentOf and CycleOf maps, which are kept in step with each island's lists.
var opts = ParseArgs(args);
if (!opts.TryGetValue("port", out var portArg) || !int.TryParse(portArg[0], out int port) || !opts.ContainsKey("key"))
{
    Console.Error.WriteLine("usage: WebServer --port N --key apsk_...[=Name] [--key ...] [--region R] [--token-ttl S] [--bonus tier:category:city:modifier]"
        + " [--capture on|off] [--min-version V] [--feed-off NAME ...] [--override-name KIND:CODE=Name ...] [--override-alias KIND:CODE=N ...]");
    return 2;
}
string region = opts.TryGetValue("region", out var r) ? r[0] : "europe";
int ttl = opts.TryGetValue("token-ttl", out var t) && int.TryParse(t[0], out int tv) ? tv : 3600;
var state = new State();
foreach (var (k, i) in opts["key"].Select((k, i) => (k, i)))
{
    var parts = k.Split('=', 2);
    var user = new User("u" + (i + 1), parts.Length > 1 ? parts[1] : "Tester " + (i + 1));
    state.Users.Add(user);
    state.Keys[parts[0]] = user;
}
var bonus = (opts.TryGetValue("bonus", out var b) ? b : []).Select(s => s.Split(':')).Where(p => p.Length == 4)
    .Select(p => new JsonObject { ["tier"] = int.Parse(p[0]), ["category"] = p[1],
        ["bestCity"] = new JsonObject { ["name"] = p[2], ["modifier"] = double.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture) } })
    .ToList();

bool capture = !(opts.TryGetValue("capture", out var cap) && cap[0] == "off");
string minVersion = opts.TryGetValue("min-version", out var mv) ? mv[0] : "0.0.0";
var feedsOff = opts.TryGetValue("feed-off", out var fo) ? fo : [];
var overrideNames = new JsonObject();
foreach (var (k, v) in Pairs("override-name")) overrideNames[k] = v;
var overrideAliases = new JsonObject();
foreach (var (k, v) in Pairs("override-alias")) overrideAliases[k] = int.Parse(v);
IEnumerable<(string, string)> Pairs(string name) => (opts.TryGetValue(name, out var l) ? l : [])
    .Select(e => e.Split('=', 2)).Where(p => p.Length == 2).Select(p => (p[0], p[1]));

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");
string baseUrl = $"http://127.0.0.1:{port}";

static IResult Error(int status, string message) => Results.Json(new { error = new { message } }, statusCode: status);
static string NewId(int bytes = 16) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
static async Task<JsonNode?> Body(HttpRequest req)
{
    try { return await JsonNode.ParseAsync(req.Body); } catch (JsonException) { return null; }
}

// ---- sign-in service: approves at once, authorization code + PKCE, rotating refresh tokens ----
app.MapGet("/oauth/authorize", (HttpRequest req) =>
{
    var q = req.Query;
    string? redirect = q["redirect_uri"], challenge = q["code_challenge"];
    if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(challenge)
        || !Uri.TryCreate(redirect, UriKind.Absolute, out var ru) || ru.Scheme != "http" || !ru.IsLoopback)
        return Results.BadRequest(new { error = "invalid_request", error_description = "response_type=code, S256 PKCE and a loopback redirect_uri are required" });
    var code = NewId();
    lock (state) state.Codes[code] = new AuthCode(state.Users[0], redirect!, challenge!, DateTimeOffset.UtcNow.AddMinutes(2));
    return Results.Redirect(redirect + (redirect!.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(q["state"].ToString()));
});
app.MapPost("/oauth/token", async (HttpRequest req) =>
{
    var f = await req.ReadFormAsync();
    IResult InvalidGrant(string why) => Results.BadRequest(new { error = "invalid_grant", error_description = why });
    User user;
    lock (state)
    {
        switch (f["grant_type"].ToString())
        {
            case "authorization_code":
                if (!state.Codes.Remove(f["code"].ToString(), out var c) || c.Expires < DateTimeOffset.UtcNow) return InvalidGrant("unknown, used or expired code");
                if (c.RedirectUri != f["redirect_uri"]) return InvalidGrant("redirect_uri does not match");
                var hash = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString()))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (hash != c.Challenge) return InvalidGrant("PKCE verifier does not match");
                user = c.User;
                break;
            case "refresh_token":
                if (!state.Refresh.Remove(f["refresh_token"].ToString(), out var u)) return InvalidGrant("unknown or used refresh token");
                user = u;
                break;
            default:
                return Results.BadRequest(new { error = "unsupported_grant_type" });
        }
        var access = "aosk_" + NewId();
        var refresh = NewId(24);
        state.Access[access] = (user, DateTimeOffset.UtcNow.AddSeconds(ttl));
        state.Refresh[refresh] = user;
        return Results.Json(new Dictionary<string, object> { ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = ttl, ["token_type"] = "Bearer" });
    }
});

// ---- app API: every route needs a known device key or a live access token ----
var api = app.MapGroup("/api/v1/app").AddEndpointFilter(async (ctx, next) =>
{
    var h = ctx.HttpContext.Request.Headers.Authorization.ToString();
    var bearer = h.StartsWith("Bearer ") ? h[7..].Trim() : "";
    User? user = null;
    lock (state)
    {
        if (state.Keys.TryGetValue(bearer, out var ku)) user = ku;
        else if (state.Access.TryGetValue(bearer, out var a) && a.Expires > DateTimeOffset.UtcNow) user = a.User;
    }
    if (user is null)
        return Error(401, bearer.Length == 0 ? "Sign in or link a device key first." : bearer.StartsWith("aosk_")
            ? "Access token expired or unknown." : "Unknown or revoked device key.");
    ctx.HttpContext.Items["user"] = user;
    return await next(ctx);
});
User Me(HttpContext c) => (User)c.Items["user"]!;

api.MapGet("/config", (HttpContext c) => Results.Json(new
{
    captureEnabled = capture,
    minAppVersion = minVersion,
    feeds = new { destiny = !feedsOff.Contains("destiny"), market = !feedsOff.Contains("market"), events = !feedsOff.Contains("events") },
    protocolOverrides = new JsonObject { ["names"] = overrideNames.DeepClone(), ["aliases"] = overrideAliases.DeepClone() },
    user = new { id = Me(c).Id, displayName = Me(c).DisplayName },
    region,
}));
api.MapGet("/bonus", (HttpRequest req) => Results.Json(new
{
    region = string.IsNullOrWhiteSpace(req.Query["region"]) ? region : req.Query["region"].ToString(),
    date = DateTime.UtcNow.ToString("yyyy-MM-dd"),
    entries = bonus,
}));
api.MapPost("/protocol/report", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    if (body?["fingerprint"] is null || body["changes"] is not JsonArray changes) return Error(400, "fingerprint and changes are required");
    lock (state) state.Reports.Add(body);
    return Results.Json(new { ok = true, changes = changes.Count });
});
api.MapPost("/destiny/sync", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    if (body?["characterId"] is null || body["levels"] is not JsonObject levels) return Error(400, "characterId and levels are required");
    lock (state) state.Destiny[body["characterId"]!.ToString()] = body;
    return Results.Json(new { ok = true, levels = levels.Count });
});
api.MapPost("/market/sync", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    if (body?["prices"] is not JsonArray prices || body["orders"] is not JsonArray orders) return Error(400, "prices and orders are required");
    // A price with neither a sell nor a buy side carries nothing and is dropped.
    int applied = prices.Count(p => (long?)p?["sellPriceMin"] > 0 || (long?)p?["buyPriceMax"] > 0);
    lock (state)
        foreach (var o in orders)
            if (o?["id"] is { } id) state.Orders[(Me(c).Id, id.ToString())] = o.DeepClone();
    return Results.Json(new { city = body["locationId"]?.ToString() ?? "", pricesApplied = applied, pricesDropped = prices.Count - applied, ordersUpserted = orders.Count });
});
api.MapPost("/bank/sync", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    if (body?["locations"] is not JsonArray locs) return Error(400, "locations are required");
    lock (state) state.Bank[Me(c).Id] = body;
    return Results.Json(new { ok = true, locations = locs.Count, totalSilver = (long?)body["totalSilver"] ?? 0 });
});
api.MapPost("/fights", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    if (body?["rows"] is not JsonArray) return Error(400, "rows are required");
    var token = NewId(9);
    lock (state) state.Fights[token] = body;
    return Results.Json(new { ok = true, token, url = $"{baseUrl}/fights/{token}" });
});
app.MapGet("/fights/{token}", (string token) =>
{
    lock (state) return state.Fights.TryGetValue(token, out var f) ? Results.Json(f) : Error(404, "No such fight.");
});
api.MapGet("/raid/groups", (HttpContext c) =>
{
    lock (state)
        return Results.Json(state.Groups.Values.Where(g => g.Members.Contains(Me(c).Id))
            .Select(g => new { token = g.Token, name = g.Name, mayUpload = true, approved = g.Approved }).ToList());
});
api.MapPost("/raid/groups", async (HttpContext c) =>
{
    var name = (await Body(c.Request))?["name"]?.ToString().Trim();
    if (string.IsNullOrEmpty(name)) return Error(400, "A group name is required.");
    var g = new RaidGroup(NewId(12), name, NewId(4).ToUpperInvariant(), true, [Me(c).Id]);
    lock (state) state.Groups[g.Token] = g;
    return Results.Json(new { token = g.Token, name = g.Name, inviteCode = g.InviteCode });
});
api.MapPost("/raid/slices", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    if (body?["rows"] is not JsonArray rows || (int?)body["durationSec"] is not > 0) return Error(400, "rows and a positive durationSec are required");
    lock (state)
    {
        if (!state.Groups.TryGetValue(body["groupToken"]?.ToString() ?? "", out var g) || !g.Members.Contains(Me(c).Id))
            return Error(403, "Not a member of this raid group.");
        g.Slices.Add(body);
        return Results.Json(new { ok = true, rows = rows.Count, slices = g.Slices.Count });
    }
});

// ---- islands: the caller's own island, its setup, payments, cycles, messages and upload keys ----
JsonObject Card(Island i, string me) => new()
{
    ["id"] = i.Id, ["relationship"] = i.Owner.Id == me ? "owner" : "member", ["status"] = "active",
    ["counterpartyUserId"] = i.Owner.Id == me ? "" : i.Owner.Id, ["counterpartyName"] = i.Owner.Id == me ? "" : i.Owner.DisplayName,
    ["plotCount"] = i.PlotCount, ["lastSyncedAt"] = i.LastSyncedAt,
};
IResult? Find(HttpContext c, string id, out Island island)
{
    lock (state) island = state.Islands.GetValueOrDefault(id)!;
    if (island is null) return Error(404, "No such island.");
    return island.Owner == Me(c) || island.Members.Contains(Me(c).Id) ? null : Error(403, "Not a member of this island.");
}
JsonNode? Locate(List<JsonObject> list, string id, out JsonObject item) => item = list.FirstOrDefault(x => x["id"]?.ToString() == id)!;
static void Merge(JsonObject target, JsonNode? patch)
{
    if (patch is not JsonObject p) return;
    foreach (var (k, v) in p) if (v is not null) target[k] = v.DeepClone();
}
var ok = new { ok = true };

api.MapGet("/islands", (HttpContext c) =>
{
    var me = Me(c).Id;
    lock (state)
        return Results.Json(new
        {
            owned = state.Islands.Values.Where(i => i.Owner.Id == me).Select(i => Card(i, me)).ToList(),
            joined = state.Islands.Values.Where(i => i.Members.Contains(me)).Select(i => Card(i, me)).ToList(),
        });
});
api.MapPost("/islands/self", async (HttpContext c) =>
{
    var region = (await Body(c.Request))?["region"]?.ToString();
    lock (state)
    {
        var own = state.Islands.Values.FirstOrDefault(i => i.Owner == Me(c));
        if (own is null) state.Islands[(own = new Island(NewId(8), Me(c))).Id] = own;
        if (!string.IsNullOrEmpty(region)) own.Region = region;
        return Results.Json(new { ok = true, id = own.Id, region = own.Region });
    }
});
api.MapGet("/islands/{id}", (HttpContext c, string id) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    var me = Me(c).Id;
    bool owner = i.Owner.Id == me;
    var cfg = i.Config;
    lock (state)
        return Results.Json(new JsonObject
        {
            ["id"] = i.Id,
            ["membership"] = new JsonObject { ["id"] = i.Id + ":" + me, ["relationship"] = owner ? "owner" : "member", ["status"] = "active", ["ownerUserId"] = i.Owner.Id, ["memberUserId"] = me },
            ["can"] = new JsonObject
            {
                ["payments"] = owner || (bool?)cfg["managerEditPayments"] == true, ["cycles"] = owner || (bool?)cfg["managerEditCycles"] == true,
                ["paySettings"] = owner || (bool?)cfg["managerEditPaySettings"] == true, ["islandSetup"] = owner || (bool?)cfg["managerEditIslandSetup"] == true,
            },
            ["payConfig"] = new JsonObject { ["defaultPayPerIsland"] = cfg["defaultPayPerIsland"]?.DeepClone(), ["payoutDayOfWeek"] = cfg["payoutDayOfWeek"]?.DeepClone(), ["payoutCadence"] = cfg["payoutCadence"]?.DeepClone() },
            ["permissions"] = new JsonObject { ["managerEditPayments"] = cfg["managerEditPayments"]?.DeepClone(), ["managerEditCycles"] = cfg["managerEditCycles"]?.DeepClone(), ["managerEditPaySettings"] = cfg["managerEditPaySettings"]?.DeepClone(), ["managerEditIslandSetup"] = cfg["managerEditIslandSetup"]?.DeepClone() },
            ["notifications"] = new JsonObject { ["enabled"] = cfg["notificationsEnabled"]?.DeepClone(), ["url"] = cfg["notificationUrl"]?.DeepClone() ?? "", ["events"] = cfg["notificationEvents"]?.DeepClone() ?? new JsonArray(), ["hasUrl"] = !string.IsNullOrEmpty(cfg["notificationUrl"]?.ToString()) },
            ["payments"] = new JsonArray(i.Payments.Select(p => p.DeepClone()).ToArray()),
            ["cycles"] = new JsonArray(i.Cycles.Select(p => p.DeepClone()).ToArray()),
            ["messages"] = new JsonArray(i.Messages.Select(p => p.DeepClone()).ToArray()),
            ["islands"] = new JsonArray(i.Setups.Select(p => p.DeepClone()).ToArray()),
            ["snapshot"] = i.Snapshot is null ? null : new JsonObject { ["region"] = i.Region ?? "", ["data"] = i.Snapshot.DeepClone(), ["plotCount"] = i.PlotCount, ["lastSyncedAt"] = i.LastSyncedAt },
        });
});
api.MapMethods("/islands/{id}/config", ["PATCH"], async (HttpContext c, string id) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    var body = await Body(c.Request);
    lock (state) Merge(i.Config, body);
    return Results.Json(ok);
});
api.MapPost("/islands/{id}/island-setup", async (HttpContext c, string id) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    var body = await Body(c.Request);
    var name = body?["name"]?.ToString();
    if (string.IsNullOrEmpty(name)) return Error(400, "An island name is required.");
    lock (state)
    {
        var s = i.Setups.FirstOrDefault(x => x["name"]?.ToString() == name);
        if (s is null) i.Setups.Add(s = new JsonObject { ["name"] = name, ["setup"] = new JsonObject() });
        Merge((JsonObject)s["setup"]!, body!["setup"]);
        return Results.Json(new { ok = true, islands = i.Setups.Count });
    }
});
api.MapPost("/islands/{id}/islands", async (HttpContext c, string id) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    var body = await Body(c.Request) as JsonObject;
    var name = body?["name"]?.ToString();
    if (string.IsNullOrEmpty(name)) return Error(400, "An island name is required.");
    lock (state)
    {
        if (i.Setups.Any(x => x["name"]?.ToString() == name)) return Error(409, "An island of that name exists.");
        var setup = new JsonObject();
        Merge(setup, body);
        setup.Remove("name");
        i.Setups.Add(new JsonObject { ["name"] = name, ["setup"] = setup });
        return Results.Json(new { ok = true, islands = i.Setups.Count });
    }
});
api.MapDelete("/islands/{id}/islands", async (HttpContext c, string id) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    var name = (await Body(c.Request))?["name"]?.ToString();
    lock (state)
        return i.Setups.RemoveAll(x => x["name"]?.ToString() == name) > 0 ? Results.Json(new { ok = true, islands = i.Setups.Count }) : Error(404, "No island of that name.");
});
api.MapPost("/islands/{id}/sync", async (HttpContext c, string id) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    var body = await Body(c.Request);
    if (body?["islands"] is not JsonArray items) return Error(400, "islands are required");
    lock (state)
    {
        i.Snapshot = items.DeepClone();
        i.PlotCount = items.Sum(x => (int?)x?["plotCount"] ?? 0);
        i.LastSyncedAt = DateTimeOffset.UtcNow;
        if (body["region"]?.ToString() is { Length: > 0 } reg) i.Region = reg;
    }
    return Results.Json(new { ok = true, islands = items.Count, plotCount = i.PlotCount });
});
api.MapMethods("/islands/{id}/region", ["PATCH"], async (HttpContext c, string id) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    var reg = (await Body(c.Request))?["region"]?.ToString();
    if (string.IsNullOrEmpty(reg)) return Error(400, "A region is required.");
    lock (state) i.Region = reg;
    return Results.Json(new { ok = true, region = reg });
});
api.MapPost("/islands/{id}/payments", async (HttpContext c, string id) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    var body = await Body(c.Request);
    if (body?["direction"] is null || (long?)body["amount"] is null) return Error(400, "direction and amount are required");
    var p = new JsonObject { ["id"] = NewId(8), ["status"] = "pending", ["period"] = "", ["createdAt"] = DateTimeOffset.UtcNow };
    Merge(p, body);
    lock (state) { i.Payments.Add(p); state.PaymentOf[p["id"]!.ToString()] = i; }
    return Results.Json(new { ok = true, id = p["id"]!.ToString() });
});
IResult? FindPayment(HttpContext c, string pid, out Island i, out JsonObject p)
{
    p = null!;
    lock (state) i = state.PaymentOf.GetValueOrDefault(pid)!;
    if (i is null) return Error(404, "No such payment.");
    if (Find(c, i.Id, out _) is { } e) return e;
    lock (state) Locate(i.Payments, pid, out p);
    return p is null ? Error(404, "No such payment.") : null;
}
api.MapMethods("/islands/payments/{pid}", ["PATCH"], async (HttpContext c, string pid) =>
{
    if (FindPayment(c, pid, out _, out var p) is { } e) return e;
    var status = (await Body(c.Request))?["status"]?.ToString();
    if (string.IsNullOrEmpty(status)) return Error(400, "A status is required.");
    lock (state) { p["status"] = status; p["paidAt"] = status == "paid" ? DateTimeOffset.UtcNow : null; }
    return Results.Json(new { ok = true, status });
});
api.MapPut("/islands/payments/{pid}", async (HttpContext c, string pid) =>
{
    if (FindPayment(c, pid, out _, out var p) is { } e) return e;
    var body = await Body(c.Request);
    if (body?["direction"] is null || (long?)body["amount"] is null || body["status"] is null) return Error(400, "direction, amount and status are required");
    lock (state)
    {
        foreach (var k in new[] { "period", "dueDate", "note" }) p.Remove(k);
        Merge(p, body);
        p["paidAt"] = p["status"]?.ToString() == "paid" ? p["paidAt"]?.DeepClone() ?? DateTimeOffset.UtcNow : null;
    }
    return Results.Json(ok);
});
api.MapDelete("/islands/payments/{pid}", (HttpContext c, string pid) =>
{
    if (FindPayment(c, pid, out var i, out var p) is { } e) return e;
    lock (state) { i.Payments.Remove(p); state.PaymentOf.Remove(pid); }
    return Results.Json(ok);
});
api.MapPost("/islands/{id}/cycle", async (HttpContext c, string id) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    var body = await Body(c.Request);
    var day = body?["day"]?.ToString();
    if (string.IsNullOrEmpty(day)) return Error(400, "A day is required.");
    lock (state)
    {
        // One cycle per day: posting the same day again edits it.
        var cy = i.Cycles.FirstOrDefault(x => x["day"]?.ToString() == day);
        if (cy is null)
        {
            i.Cycles.Add(cy = new JsonObject { ["id"] = NewId(8), ["notes"] = "", ["source"] = "app", ["createdAt"] = DateTimeOffset.UtcNow });
            state.CycleOf[cy["id"]!.ToString()] = i;
        }
        Merge(cy, body);
        return Results.Json(new { ok = true, id = cy["id"]!.ToString() });
    }
});
IResult? FindCycle(HttpContext c, string cid, out Island i, out JsonObject cy)
{
    cy = null!;
    lock (state) i = state.CycleOf.GetValueOrDefault(cid)!;
    if (i is null) return Error(404, "No such cycle.");
    if (Find(c, i.Id, out _) is { } e) return e;
    lock (state) Locate(i.Cycles, cid, out cy);
    return cy is null ? Error(404, "No such cycle.") : null;
}
api.MapMethods("/islands/cycle/{cid}", ["PATCH"], async (HttpContext c, string cid) =>
{
    if (FindCycle(c, cid, out _, out var cy) is { } e) return e;
    var body = await Body(c.Request);
    lock (state) Merge(cy, body);
    return Results.Json(ok);
});
api.MapDelete("/islands/cycle/{cid}", (HttpContext c, string cid) =>
{
    if (FindCycle(c, cid, out var i, out var cy) is { } e) return e;
    lock (state) { i.Cycles.Remove(cy); state.CycleOf.Remove(cid); }
    return Results.Json(ok);
});
api.MapPost("/islands/{id}/messages", async (HttpContext c, string id) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    var text = (await Body(c.Request))?["body"]?.ToString();
    if (string.IsNullOrWhiteSpace(text)) return Error(400, "A message body is required.");
    var m = new JsonObject { ["id"] = NewId(8), ["senderUserId"] = Me(c).Id, ["senderName"] = Me(c).DisplayName, ["body"] = text, ["createdAt"] = DateTimeOffset.UtcNow };
    lock (state) i.Messages.Add(m);
    return Results.Json(new { ok = true, id = m["id"]!.ToString() });
});
api.MapPost("/islands/{id}/intake", async (HttpContext c, string id) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    var code = (await Body(c.Request))?["code"]?.ToString().Trim();
    if (string.IsNullOrEmpty(code)) return Error(400, "Paste a payout code first.");
    lock (state)
    {
        if (i.Intakes.Contains(code)) return Error(409, "This payout code was already taken in.");
        i.Intakes.Add(code);
        return Results.Json(new { ok = true, intakes = i.Intakes.Count });
    }
});
api.MapGet("/islands/{id}/keys", (HttpContext c, string id) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    lock (state)
        return Results.Json(new { keys = i.Keys.Select(k => new { id = k.Id, label = k.Label, createdAt = k.CreatedAt, lastUsedAt = k.LastUsedAt, revokedAt = k.RevokedAt }).ToList() });
});
api.MapPost("/islands/{id}/keys", async (HttpContext c, string id) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    var label = (await Body(c.Request))?["label"]?.ToString().Trim();
    if (string.IsNullOrEmpty(label)) return Error(400, "A key label is required.");
    var k = new UploadKey(NewId(6), label, "iupk_" + NewId(), DateTimeOffset.UtcNow);
    lock (state) i.Keys.Add(k);
    // The secret is shown once, here.
    return Results.Json(new { ok = true, id = k.Id, label = k.Label, key = k.Secret });
});
api.MapDelete("/islands/{id}/keys/{keyId}", (HttpContext c, string id, string keyId) =>
{
    if (Find(c, id, out var i) is { } e) return e;
    lock (state)
    {
        var k = i.Keys.FirstOrDefault(x => x.Id == keyId);
        if (k is null) return Error(404, "No such key.");
        k.RevokedAt ??= DateTimeOffset.UtcNow;
        return Results.Json(new { ok = true, id = k.Id, revokedAt = k.RevokedAt });
    }
});

app.MapFallback(() => Error(404, "No such route."));
app.Run();
return 0;

static Dictionary<string, List<string>> ParseArgs(string[] args)
{
    var d = new Dictionary<string, List<string>>();
    for (int i = 0; i + 1 < args.Length; i++)
        if (args[i].StartsWith("--"))
        {
            var k = args[i][2..];
            if (!d.TryGetValue(k, out var l)) d[k] = l = [];
            l.Add(args[++i]);
        }
    return d;
}

record User(string Id, string DisplayName);
record AuthCode(User User, string RedirectUri, string Challenge, DateTimeOffset Expires);
record RaidGroup(string Token, string Name, string InviteCode, bool Approved, HashSet<string> Members)
{
    public List<JsonNode> Slices { get; } = [];
}

class State
{
    public List<User> Users { get; } = [];
    public Dictionary<string, User> Keys { get; } = [];
    public Dictionary<string, AuthCode> Codes { get; } = [];
    public Dictionary<string, (User User, DateTimeOffset Expires)> Access { get; } = [];
    public Dictionary<string, User> Refresh { get; } = [];
    public List<JsonNode> Reports { get; } = [];
    public Dictionary<string, JsonNode> Destiny { get; } = [];
    public Dictionary<(string, string), JsonNode> Orders { get; } = [];
    public Dictionary<string, JsonNode> Bank { get; } = [];
    public Dictionary<string, JsonNode> Fights { get; } = [];
    public Dictionary<string, RaidGroup> Groups { get; } = [];
    public Dictionary<string, Island> Islands { get; } = [];
    public Dictionary<string, Island> PaymentOf { get; } = [];
    public Dictionary<string, Island> CycleOf { get; } = [];
}

class Island(string id, User owner)
{
    public string Id { get; } = id;
    public User Owner { get; } = owner;
    public HashSet<string> Members { get; } = [];
    public string? Region { get; set; }
    public JsonObject Config { get; } = [];
    public List<JsonObject> Setups { get; } = [];
    public List<JsonObject> Payments { get; } = [];
    public List<JsonObject> Cycles { get; } = [];
    public List<JsonObject> Messages { get; } = [];
    public List<string> Intakes { get; } = [];
    public List<UploadKey> Keys { get; } = [];
    public JsonNode? Snapshot { get; set; }
    public int PlotCount { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
}

class UploadKey(string id, string label, string secret, DateTimeOffset createdAt)
{
    public string Id { get; } = id;
    public string Label { get; } = label;
    public string Secret { get; } = secret;
    public DateTimeOffset CreatedAt { get; } = createdAt;
    public DateTimeOffset? LastUsedAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
}
