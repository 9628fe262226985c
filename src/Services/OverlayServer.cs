/*
 * Serves stream overlay pages and Server-Sent Events feeds over a local HttpListener, pushing JSON
 * state to connected browser sources. Settings setters persist through Mutate and then trigger a
 * rebroadcast. Start binds a port and launches the accept loop, a 15-second heartbeat and a
 * 1-second live timer. Requests are routed by path either to static HTML or to an SSE channel,
 * where each client gets one writer in a per-channel list guarded by _clientsLock. The destiny
 * channel is rebuilt on every feed change. The dashboard, meter and maphide channels are polled
 * and pushed only when their JSON text differs from the cached copy.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace VeldeRo.App.Services;

/// <summary>
/// Local HTTP + SSE server exposing browser-source stream overlays
/// (/destiny, /dashboard, /meter, /maphide). Bound to 127.0.0.1
/// only - never LAN. Connected browser sources get the current state
/// on connect and a resend whenever it changes.
/// </summary>
public sealed class OverlayServer
{
    /// <summary>
    /// Source of node levels and id resolution for the destiny channel; its Changed event drives
    /// BroadcastSnapshot.
    /// </summary>
    private readonly DestinyFeed _feed;
    private readonly ToastService _toast;
    /// <summary>
    /// When false, Mutate keeps changes in memory only and never writes them to
    /// OverlaySettingsStore.
    /// </summary>
    private readonly bool _persist;
    /// <summary>
    /// Replaced as a whole by Mutate using `with` copies, never edited in place, so readers always
    /// see one complete settings value.
    /// </summary>
    private OverlaySettings _settings;
    private HttpListener? _listener;
    private Timer? _heartbeat;
    /// <summary>
    /// Guards all four client lists; every add, write, removal and dispose of a writer happens
    /// under it.
    /// </summary>
    private readonly object _clientsLock = new();
    /// <summary>
    /// One StreamWriter per open SSE response; a writer stays here until a write fails or Stop
    /// clears the list.
    /// </summary>
    private readonly List<StreamWriter> _destinyClients = new();
    private readonly List<StreamWriter> _dashboardClients = new();
    private readonly List<StreamWriter> _meterClients = new();
    private readonly List<StreamWriter> _maphideClients = new();
    /// <summary>
    /// Serialises BroadcastLive so the 1-second timer and a settings setter cannot both compare and
    /// update the cached JSON at once.
    /// </summary>
    private readonly object _liveLock = new();
    /// <summary>
    /// Last JSON pushed per channel, sent as the first frame to a newly connected client; each
    /// starts as the matching default so a client connecting before any build still gets valid
    /// state.
    /// </summary>
    private string _lastDashJson = DefaultDashJson;
    private string _lastMeterJson = DefaultMeterJson;
    private string _lastMaphideJson = DefaultMaphideJson;
    private const string DefaultDashJson = "{\"state\":\"Idle\",\"recording\":false,\"metrics\":[]}";
    private const string DefaultMeterJson = "{\"fighting\":false,\"hasFight\":false,\"elapsed\":0,\"state\":\"idle\",\"showHeal\":false,\"rows\":[]}";
    private const string DefaultMaphideJson = "{\"covered\":false,\"label\":\"unknown\",\"zone\":\"unknown\",\"mode\":\"auto\"}";
    /// <summary>
    /// Optional pull delegates; when one is null its channel keeps serving the default JSON.
    /// </summary>
    private readonly Func<RecapSnapshot>? _recapSnapshot;
    private readonly Func<CombatSnapshot>? _combatSnapshot;
    private readonly Func<(string locId, string clusterName)>? _clusterInfo;
    private Timer? _live;

    public OverlayServer(DestinyFeed feed, ToastService toast,
                         OverlaySettings? settings = null, bool persist = true,
                         Func<RecapSnapshot>? recapSnapshot = null,
                         Func<CombatSnapshot>? combatSnapshot = null,
                         Func<(string locId, string clusterName)>? clusterInfo = null)
    {
        _feed = feed;
        _toast = toast;
        _persist = persist;
        _settings = settings ?? OverlaySettingsStore.Load();
        _recapSnapshot = recapSnapshot;
        _combatSnapshot = combatSnapshot;
        _clusterInfo = clusterInfo;
        // Subscribed for the lifetime of the instance, so destiny clients get a fresh snapshot
        // whenever the feed reports a change, even before Start.
        _feed.Changed += BroadcastSnapshot;
    }

    /// <summary>
    /// True only while a listener is bound and listening; Stop clears _listener first, so this
    /// turns false at once.
    /// </summary>
    public bool IsRunning => _listener is { IsListening: true };
    public bool Enabled => _settings.Enabled;
    public int Port => _settings.Port;
    public IReadOnlyList<string> SelectedNodeIds => _settings.Selected;
    public string Url => $"http://127.0.0.1:{Port}/";

    public bool IsSelected(string nodeId) =>
        _settings.Selected.Contains(nodeId);

    public bool DashboardAutohideZeros => _settings.DashboardAutohideZeros;
    public int MeterRowCount => _settings.RowCount;
    public bool MeterShowHeal => _settings.MeterShowHeal;
    public string MaphideMode => _settings.SafeMode;
    public IReadOnlyList<string> MaphideSafeList => _settings.SafeList;
    public string MaphideLabelTemplate => _settings.LabelTemplate;

    public void SetDashboardAutohideZeros(bool v) { Mutate(_settings with { DashboardAutohideZeros = v }); BroadcastLive(); }
    public void SetMeterShowHeal(bool v) { Mutate(_settings with { MeterShowHeal = v }); BroadcastLive(); }
    /// <summary>
    /// A blank template falls back to "{zone}", so the cover label shows the resolved zone name.
    /// </summary>
    public void SetMaphideLabelTemplate(string t) { Mutate(_settings with { MaphideLabelTemplate = string.IsNullOrWhiteSpace(t) ? "{zone}" : t }); BroadcastLive(); }

    public void SetMeterRowCount(int n)
    {
        // Accepts 1 to 50 rows; an out-of-range value or the current count is ignored with no save
        // and no push.
        if (n < 1 || n > 50 || n == _settings.MeterRowCount) return;
        Mutate(_settings with { MeterRowCount = n });
        BroadcastLive();
    }

    public void SetMaphideMode(string mode)
    {
        // Normalises input so " Always " becomes "always"; null and any unrecognised mode become
        // "auto".
        mode = (mode ?? "auto").Trim().ToLowerInvariant();
        if (mode is not ("always" or "never" or "auto")) mode = "auto";
        Mutate(_settings with { MaphideMode = mode });
        BroadcastLive();
    }

    public void SetMaphideSafeList(IEnumerable<string> zones)
    {
        // Entries are trimmed and empty ones dropped, so ["  Harbor ", ""] is stored as
        // ["Harbor"].
        var z = zones.Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        Mutate(_settings with { MaphideSafeList = z });
        BroadcastLive();
    }

    public void ToggleNode(string nodeId)
    {
        // An empty id is ignored rather than added to the selection.
        if (nodeId.Length == 0) return;
        var list = _settings.Selected.ToList();
        // Remove returns false when the id was absent, so the id is added instead, giving a toggle
        // that keeps the selection order.
        if (!list.Remove(nodeId)) list.Add(nodeId);
        Mutate(_settings with { SelectedDestinyNodeIds = list.ToArray() });
        // Only the destiny channel depends on the selection, so only it is rebroadcast.
        BroadcastSnapshot();
    }

    public void SetEnabled(bool enabled)
    {
        // Returns early only when both the saved flag and the running state already match, so
        // SetEnabled(true) after a failed bind tries Start again.
        if (enabled == _settings.Enabled && enabled == IsRunning) return;
        Mutate(_settings with { Enabled = enabled });
        if (enabled) Start(); else Stop();
    }

    public void SetPort(int port)
    {
        // Rejects ports outside 1-65535; a running server is restarted so it rebinds on the new
        // port, while a stopped one just saves it.
        if (port is < 1 or > 65535 || port == _settings.Port) return;
        var wasRunning = IsRunning;
        Mutate(_settings with { Port = port });
        if (wasRunning) { Stop(); Start(); }
    }

    /// <summary>
    /// Single path for settings changes: swap the whole value, then save it when persistence is on.
    /// </summary>
    private void Mutate(OverlaySettings next)
    {
        _settings = next;
        if (_persist) OverlaySettingsStore.Save(_settings);
    }

    public void Start()
    {
        // Idempotent: a second Start while listening does nothing and creates no duplicate timers.
        if (IsRunning) return;
        // A busy saved port must not wedge the server: sweep the next few
        // ports and bind the first free one, remembering what worked.
        HttpListener? l = null;
        var shifted = false;
        // Tries at most ten ports, e.g. saved 8080 tries 8080-8089, capped at 65535 so 65530 tries
        // only 65530-65535.
        for (var p = Port; p <= Math.Min(Port + 9, 65535); p++)
        {
            var cand = new HttpListener();
            cand.Prefixes.Add($"http://127.0.0.1:{p}/");
            try
            {
                // HttpListener.Start throws when the prefix is taken; the catch closes that
                // candidate and moves to the next port.
                cand.Start();
                l = cand;
                if (p != Port)
                {
                    shifted = true;
                    // Saving the port that worked makes later starts try it first; Url now reports
                    // the new port in the notice below.
                    Mutate(_settings with { Port = p });
                }
                break;
            }
            catch
            {
                try { cand.Close(); } catch { }
            }
        }
        // When no port binds, nothing else is started: no timers, no accept loop, and _listener
        // stays null.
        if (l is null)
        {
            _toast.Error("Overlay server",
                $"could not bind a port near {Port} - is another app using it?");
            Log.Error($"overlay: could not bind any port in {Port}-{Math.Min(Port + 9, 65535)}");
            return;
        }
        if (shifted)
            _toast.Info("Overlay server", "port was busy - now serving on " + Url);
        Log.Info("overlay: serving on " + Url + (shifted ? " (port swept)" : ""));
        _listener = l;
        // SSE comment frames every 15 seconds keep idle connections open and reveal dead ones,
        // since a failed write drops the writer.
        _heartbeat = new Timer(_ => Heartbeat(), null,
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        // Not awaited: the loop runs until the listener is stopped, and it ends itself through its
        // own catch.
        _ = AcceptLoopAsync(l);
        // Refreshes the cached live JSON before the timer's first tick, so the first clients get
        // current state rather than the defaults.
        BroadcastLive();
        _live = new Timer(
            _ => { try { BroadcastLive(); } catch { } },
            null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Safe to call when not running; each step checks for null or swallows errors.
    /// </summary>
    public void Stop()
    {
        _heartbeat?.Dispose();
        _heartbeat = null;
        _live?.Dispose();
        _live = null;
        var l = _listener;
        // Cleared before stopping so IsRunning turns false at once; stopping the listener makes
        // the pending GetContextAsync throw, which ends AcceptLoopAsync.
        _listener = null;
        if (l is not null)
        {
            try { l.Stop(); l.Close(); } catch { }
        }
        lock (_clientsLock)
        {
            // Disposing each writer closes its response stream, which ends that browser's
            // EventSource connection; EventSource then retries on its own.
            foreach (var w in _destinyClients.Concat(_dashboardClients).Concat(_meterClients).Concat(_maphideClients))
                try { w.Dispose(); } catch { }
            _destinyClients.Clear();
            _dashboardClients.Clear();
            _meterClients.Clear();
            _maphideClients.Clear();
        }
    }

    /// <summary>
    /// Requests are handled one at a time on the loop; SSE handlers return after sending the first
    /// frame and leave the response open, so a long-lived stream does not block the next accept.
    /// </summary>
    private async Task AcceptLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await listener.GetContextAsync();
            }
            catch
            {
                break; // Stop() closed it
            }
            try
            {
                // Handle runs synchronously, so a slow request delays the next accept.
                Handle(ctx);
            }
            catch
            {
                // a broken request never kills the accept loop
            }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        // AbsolutePath drops the query string, so "/meter?x=1" routes to /meter, while "/meter/"
        // matches nothing and gets a 404.
        var path = ctx.Request.Url?.AbsolutePath ?? "?";
        Log.Info($"overlay request: {ctx.Request.HttpMethod} {path}");
        switch (path)
        {
            case "/":
                WriteHtml(ctx, LandingHtml);
                break;
            case "/destiny":
                WriteHtml(ctx, DestinyHtml);
                break;
            case "/dashboard":
                WriteHtml(ctx, DashboardHtml);
                break;
            case "/meter":
                WriteHtml(ctx, MeterHtml);
                break;
            case "/maphide":
                WriteHtml(ctx, MaphideHtml);
                break;
            case "/sse/destiny":
                HandleDestinyStream(ctx);
                break;
            case "/sse/dashboard":
                HandleStream(ctx, _dashboardClients, () => _lastDashJson);
                break;
            case "/sse/meter":
                HandleStream(ctx, _meterClients, () => _lastMeterJson);
                break;
            case "/sse/maphide":
                HandleStream(ctx, _maphideClients, () => _lastMaphideJson);
                break;
            default:
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                break;
        }
    }

    private static void WriteHtml(HttpListenerContext ctx, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "text/html; charset=utf-8";
        // Content length is set before writing, so the page is sent with a fixed length rather
        // than chunked.
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    /// <summary>
    /// Unlike the other channels, the first destiny frame is built fresh from the feed rather than
    /// taken from a cache.
    /// </summary>
    private void HandleDestinyStream(HttpListenerContext ctx)
    {
        var resp = ctx.Response;
        resp.StatusCode = 200;
        resp.ContentType = "text/event-stream";
        resp.Headers["Cache-Control"] = "no-cache";
        resp.KeepAlive = true;
        resp.SendChunked = true;
        // UTF8Encoding(false) writes no byte-order mark ahead of the first "data:" frame;
        // AutoFlush is off so each frame goes out in a single explicit Flush.
        var writer = new StreamWriter(resp.OutputStream, new UTF8Encoding(false)) { AutoFlush = false };
        // The first frame and the registration happen under the lock BroadcastTo uses, so no push
        // can fall between them and the list is never changed while a broadcast walks it.
        lock (_clientsLock)
        {
            try
            {
                writer.Write(FormatData(BuildSnapshotJson()));
                writer.Flush();
            }
            catch
            {
                // A client that fails its first write is disposed and never registered.
                try { writer.Dispose(); } catch { }
                return;
            }
            _destinyClients.Add(writer);
        }
        // The context is intentionally left open: the writer streams for the
        // life of the connection (Stop() or a failed write disposes it).
    }

    /// <summary>
    /// Shared by the dashboard, meter and maphide channels; initialJson reads the channel's cached
    /// field at call time, not at registration of the route.
    /// </summary>
    private void HandleStream(HttpListenerContext ctx, List<StreamWriter> clients, Func<string> initialJson)
    {
        var resp = ctx.Response;
        resp.StatusCode = 200;
        resp.ContentType = "text/event-stream";
        resp.Headers["Cache-Control"] = "no-cache";
        resp.KeepAlive = true;
        resp.SendChunked = true;
        var writer = new StreamWriter(resp.OutputStream, new UTF8Encoding(false)) { AutoFlush = false };
        lock (_clientsLock)
        {
            try
            {
                // The cached JSON is read under the lock, so a push that lands after it still
                // reaches this client.
                writer.Write(FormatData(initialJson()));
                writer.Flush();
            }
            catch
            {
                try { writer.Dispose(); } catch { }
                return;
            }
            clients.Add(writer);
        }
    }

    /// <summary>
    /// Builds one frame and writes it to every destiny client, so the JSON is serialised once per
    /// change no matter how many clients are connected.
    /// </summary>
    private void BroadcastSnapshot() => BroadcastDestiny(FormatData(BuildSnapshotJson()));

    /// <summary>Broadcasts an SSE frame to every connected destiny-stream
    /// client; writers that fail are disposed and dropped.</summary>
    private void BroadcastDestiny(string sse) => BroadcastTo(_destinyClients, sse);

    /// <summary>
    /// ": ping" lines are SSE comments, which EventSource ignores, so pages never call render for
    /// them.
    /// </summary>
    private void Heartbeat()
    {
        BroadcastTo(_destinyClients, ": ping\n\n");
        BroadcastTo(_dashboardClients, ": ping\n\n");
        BroadcastTo(_meterClients, ": ping\n\n");
        BroadcastTo(_maphideClients, ": ping\n\n");
    }

    private void BroadcastTo(List<StreamWriter> clients, string sse)
    {
        lock (_clientsLock)
        {
            // Walks backwards so RemoveAt never shifts an unvisited writer: with three clients and
            // index 1 failing, index 0 is still visited next.
            for (var i = clients.Count - 1; i >= 0; i--)
            {
                try
                {
                    clients[i].Write(sse);
                    clients[i].Flush();
                }
                catch
                {
                    // A failed write means the browser went away; the writer is disposed and
                    // removed so later broadcasts skip it.
                    try { clients[i].Dispose(); } catch { }
                    clients.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// "data: " starts an SSE event and the blank line ends it, so each call yields exactly one
    /// message event on the page.
    /// </summary>
    private static string FormatData(string json) => "data: " + json + "\n\n";

    /// <summary>
    /// Build live snapshots on demand from pull delegates, and push to the
    /// per-channel client lists ONLY when that channel's JSON actually
    /// changed (keeps the 1Hz timer cheap). Also called after a settings
    /// change so /maphide + /dashboard toggles land immediately.
    /// </summary>
    internal void BroadcastLive()
    {
        lock (_liveLock)
        {
            // Each channel is built and compared on its own, so a change on the meter pushes only
            // to meter clients.
            PushLive(_dashboardClients, BuildDashboardJson(), ref _lastDashJson);
            PushLive(_meterClients, BuildMeterJson(), ref _lastMeterJson);
            PushLive(_maphideClients, BuildMaphideJson(), ref _lastMaphideJson);
        }
    }

    private void PushLive(List<StreamWriter> clients, string json, ref string last)
    {
        // Ordinal string comparison: when the built JSON equals the cached text nothing is sent.
        // Because the builders return the cached text on failure, an error also causes no push.
        if (json == last) return;
        last = json;
        BroadcastTo(clients, FormatData(json));
    }

    /// <summary>{state, recording, metrics:[{Metric,Label,Total,PerHour}]}.</summary>
    private string BuildDashboardJson()
    {
        try
        {
            if (_recapSnapshot is null) return DefaultDashJson;
            var s = _recapSnapshot();
            // With autohide on, metrics whose session total is zero or less are dropped; with it
            // off every metric is kept.
            var metrics = s.Metrics
                .Where(m => !_settings.DashboardAutohideZeros || m.SessionTotal > 0)
                .Select(m => new
                {
                    Metric = m.Metric.ToString(),
                    Label = m.Label,
                    Total = m.SessionTotal,
                    PerHour = m.SessionPerHour
                });
            // The page reads label, total and perHour, so these names depend on the naming policy
            // of ApiClient.Json.
            return JsonSerializer.Serialize(new
            {
                state = s.State.ToString(),
                recording = s.State == RecapState.Recording,
                metrics
            }, ApiClient.Json);
        }
        catch { return _lastDashJson.Length > 0 ? _lastDashJson : DefaultDashJson; }
    }

    /// <summary>{fighting,hasFight,elapsed,state,showHeal,rows:[{name,damage,dps,shareOfTop,heal,hps}]}.</summary>
    private string BuildMeterJson()
    {
        try
        {
            if (_combatSnapshot is null) return DefaultMeterJson;
            var s = _combatSnapshot();
            // Keeps the first RowCount rows in the order the snapshot gives them; no sorting
            // happens here.
            var rows = s.Rows.Take(_settings.RowCount).Select(r => new
            {
                name = r.Name,
                damage = r.Damage,
                dps = r.Dps,
                shareOfTop = r.ShareOfTop,
                heal = r.Heal,
                hps = r.Hps
            });
            return JsonSerializer.Serialize(new
            {
                fighting = s.Fighting,
                hasFight = s.HasFight,
                elapsed = s.ElapsedSeconds,
                state = s.Fighting ? "in combat" : (s.HasFight ? "ended" : "idle"),
                showHeal = _settings.MeterShowHeal,
                rows
            }, ApiClient.Json);
        }
        catch { return _lastMeterJson.Length > 0 ? _lastMeterJson : DefaultMeterJson; }
    }

    /// <summary>
    /// {covered, label, zone, mode}. covered = mode=="always", or
    /// mode=="auto" while the current location is NOT in MaphideSafeList
    /// (case-insensitive, matched by loc_id / cluster name / zone).
    /// </summary>
    private string BuildMaphideJson()
    {
        try
        {
            // Without a delegate both ids are empty, so the zone resolves to "unknown".
            var (locId, clusterName) = _clusterInfo is null ? ("", "") : _clusterInfo();
            var zone = ZoneLabel(locId, clusterName);

            bool covered;
            switch (_settings.SafeMode)
            {
                case "always": covered = true; break;
                case "never": covered = false; break;
                // Any mode other than "always" or "never" uses the safe list, e.g. a zone of
                // "Harbor" with a safe entry "harbor" gives covered = false.
                default: covered = !InSafeList(locId, clusterName, zone); break;
            }
            // Label template: {zone} -> the resolved zone (cluster name,
            // or loc_id fallback, or "unknown").
            var label = _settings.LabelTemplate.Replace("{zone}", zone);
            return JsonSerializer.Serialize(new
            {
                covered,
                label,
                zone,
                mode = _settings.SafeMode
            }, ApiClient.Json);
        }
        catch { return _lastMaphideJson.Length > 0 ? _lastMaphideJson : DefaultMaphideJson; }
    }

    /// <summary>
    /// Order of preference: the cluster name given, then a name the shared map resolves from locId,
    /// then locId itself, then "unknown".
    /// </summary>
    private static string ZoneLabel(string locId, string clusterName)
    {
        if (clusterName.Length > 0) return clusterName;
        if (locId.Length > 0 &&
            ClusterNameMap.Shared.TryResolve(locId, out var nice) &&
            nice.Length > 0)
            return nice;
        return locId.Length > 0 ? locId : "unknown";
    }

    /// <summary>
    /// The first match returns; a location is safe if any entry equals its locId, its cluster name
    /// or its resolved zone, ignoring case. Because the zone can be "unknown", an "unknown" entry
    /// makes an unresolved location count as safe.
    /// </summary>
    private bool InSafeList(string locId, string clusterName, string zone)
    {
        foreach (var s in _settings.SafeList)
        {
            if (s.Equals(locId, StringComparison.OrdinalIgnoreCase)) return true;
            // An empty cluster name is skipped, so it cannot match an empty entry.
            if (clusterName.Length > 0 && s.Equals(clusterName, StringComparison.OrdinalIgnoreCase)) return true;
            if (s.Equals(zone, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private string BuildSnapshotJson()
    {
        // Resolve each saved node's CURRENT level on this server (the
        // level map is global, so one resolution pass serves all).
        var byId = new Dictionary<string, int>();
        // When two skill ids resolve to the same node, the later one overwrites the level.
        foreach (var (skillId, level) in _feed.Levels)
        {
            if (_feed.TryResolve(skillId, out var nid)) byId[nid] = level;
        }
        // Keeps selection order; a selected node with no resolved level reports 0 through
        // GetValueOrDefault.
        var nodes = _settings.Selected.Select(id => new OverlayNode(
            id,
            DestinyNodeNames.Shared.Resolve(id),
            byId.GetValueOrDefault(id)));
        var snap = new OverlaySnapshot(nodes.ToList());
        return JsonSerializer.Serialize(snap, ApiClient.Json);
    }

    // ---- Embedded overlay pages ----
    private const string LandingHtml = """
        <!doctype html>
        <html lang="en"><head><meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>VELDERO Overlays</title>
        <style>
          :root{color-scheme:dark}
          body{margin:0;background:#0a0807;color:#f5ede7;font-family:"Segoe UI",system-ui,sans-serif;
               padding:32px;line-height:1.5}
          h1{font-size:20px;letter-spacing:.5px;margin:0 0 4px}
          .sub{color:#807066;font-size:13px;margin:0 0 22px}
          ul{list-style:none;padding:0;margin:0;max-width:520px}
          li{border:1px solid #2c2320;border-radius:12px;padding:14px 16px;margin:0 0 10px;background:#191311}
          a{color:#ffc24d;text-decoration:none;font-size:15px;font-weight:600}
          .d{color:#807066;font-size:12.5px;margin-top:3px}
          code{color:#bcaca0}
        </style></head>
        <body>
          <h1>VELDERO Overlays</h1>
          <p class="sub">Local streaming overlays. Add a browser source in OBS pointing at one of these URLs.</p>
          <ul>
            <li><a href="/destiny">Destiny board</a>
              <div class="d">Selected destiny nodes with live levels. Pick nodes in the app's Destiny tab.
              Source URL: <code>/destiny</code></div></li>
            <li><a href="/dashboard">Session dashboard</a>
              <div class="d">Fame/Silver/ReSpec/Might/Favor totals and per-hour rates from the Recap tab,
              as a horizontal strip. Source URL: <code>/dashboard</code></div></li>
            <li><a href="/meter">Combat meter</a>
              <div class="d">Live DPS meter: top rows with damage, DPS and a share bar. Source URL:
              <code>/meter</code></div></li>
            <li><a href="/maphide">Map privacy cover</a>
              <div class="d">Opaque cover + zone label to hide your map on stream. Modes: always / never /
              auto (by a safe-zone list). Source URL: <code>/maphide</code></div></li>
          </ul>
        </body></html>
        """;

    /// <summary>
    /// Renders one row per node from the SSE snapshot; esc escapes the characters that matter
    /// before building innerHTML, and a frame that fails to parse is ignored, leaving the last
    /// render on screen.
    /// </summary>
    private const string DestinyHtml = """
        <!doctype html>
        <html lang="en"><head><meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>VELDERO Destiny Overlay</title>
        <style>
          :root{color-scheme:dark}
          html,body{margin:0;background:transparent}
          #ao-destiny-overlay{display:flex;flex-direction:column;gap:8px;padding:16px;
            font-family:"Segoe UI",system-ui,sans-serif}
          .node{display:flex;align-items:baseline;justify-content:space-between;gap:20px;
            background:rgba(10,8,7,.72);border:1px solid rgba(58,45,39,.9);border-radius:12px;
            padding:10px 16px;min-width:260px;
            text-shadow:0 2px 6px rgba(0,0,0,.9)}
          .nm{color:#f5ede7;font-size:22px;font-weight:600}
          .lvl{color:#ffc24d;font-size:26px;font-weight:800;font-variant-numeric:tabular-nums}
          .empty{color:#807066;font-size:16px;padding:12px 16px;text-shadow:0 2px 6px rgba(0,0,0,.9)}
        </style></head>
        <body>
          <div id="ao-destiny-overlay"><div class="empty">Waiting for destiny data...</div></div>
          <script>
            var el = document.getElementById('ao-destiny-overlay');
            function esc(s){ return String(s).replace(/[&<>"]/g, function(c){
              return ({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;'})[c]; }); }
            function render(nodes){
              if(!nodes || !nodes.length){
                el.innerHTML = '<div class="empty">No destiny nodes selected.</div>'; return; }
              el.innerHTML = nodes.map(function(n){
                return '<div class="node"><span class="nm">' + esc(n.name) +
                       '</span><span class="lvl">' + esc(n.level) + '</span></div>'; }).join('');
            }
            var es = new EventSource('/sse/destiny');
            es.onmessage = function(e){ try { render(JSON.parse(e.data).nodes); } catch(_){} };
          </script>
        </body></html>
        """;

    /// <summary>
    /// The status dot gets "on" while recording and "paused" when the state reads paused in any
    /// case; fmt rounds values and groups them with en-US separators, and an empty metric list
    /// shows the status with "No gains yet."
    /// </summary>
    private const string DashboardHtml = """
        <!doctype html>
        <html lang="en"><head><meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>VELDERO Session Dashboard</title>
        <style>
          :root{color-scheme:dark}
          html,body{margin:0;background:transparent}
          #ao-dashboard-overlay{display:flex;align-items:stretch;justify-content:space-between;gap:12px;
            padding:12px 18px;font-family:"Segoe UI",system-ui,sans-serif;
            text-shadow:0 2px 6px rgba(0,0,0,.9)}
          .rec{display:flex;align-items:center;gap:8px;padding:0 14px 0 4px}
          .dot{width:12px;height:12px;border-radius:50%;background:#5b524c}
          .rec.on .dot{background:#ff5a4d;box-shadow:0 0 8px #ff5a4d}
          .rec.paused .dot{background:#ffc24d}
          .rec .t{color:#f5ede7;font-size:14px;font-weight:700;letter-spacing:.5px;text-transform:uppercase}
          .metrics{display:flex;align-items:stretch;justify-content:space-around;gap:10px;flex:1}
          .cell{display:flex;flex-direction:column;align-items:center;justify-content:center;
            background:rgba(10,8,7,.66);border:1px solid rgba(58,45,39,.9);border-radius:12px;
            padding:8px 18px;min-width:120px;flex:1}
          .lbl{color:#bcaca0;font-size:12px;font-weight:600;letter-spacing:.6px;text-transform:uppercase}
          .val{color:#ffc24d;font-size:26px;font-weight:800;font-variant-numeric:tabular-nums;line-height:1.15}
          .rate{color:#9a8b80;font-size:13px;font-variant-numeric:tabular-nums}
          .empty{color:#807066;font-size:16px;padding:12px 16px}
        </style></head>
        <body>
          <div id="ao-dashboard-overlay"><div class="empty">Waiting for session data...</div></div>
          <script>
            var el = document.getElementById('ao-dashboard-overlay');
            function fmt(n){ n = Number(n)||0; return Math.round(n).toLocaleString('en-US'); }
            function esc(s){ return String(s).replace(/[&<>"]/g, function(c){
              return ({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;'})[c]; }); }
            function render(d){
              var recCls = d.recording ? 'on' : (String(d.state).toLowerCase()==='paused' ? 'paused' : '');
              var rec = '<div class="rec ' + recCls + '"><span class="dot"></span>' +
                        '<span class="t">' + esc(d.state) + '</span></div>';
              var ms = d.metrics || [];
              if(!ms.length){ el.innerHTML = rec + '<div class="empty">No gains yet.</div>'; return; }
              var cells = ms.map(function(m){
                return '<div class="cell"><span class="lbl">' + esc(m.label) + '</span>' +
                       '<span class="val">' + fmt(m.total) + '</span>' +
                       '<span class="rate">' + fmt(m.perHour) + '/h</span></div>'; }).join('');
              el.innerHTML = rec + '<div class="metrics">' + cells + '</div>';
            }
            var es = new EventSource('/sse/dashboard');
            es.onmessage = function(e){ try { render(JSON.parse(e.data)); } catch(_){} };
          </script>
        </body></html>
        """;

    /// <summary>
    /// dur turns seconds into minutes and seconds, e.g. 125 gives "02m 05s". The bar width clamps
    /// shareOfTop to 0-1 and scales it to a percentage, e.g. 0.5 gives "50.0%". Heal columns appear
    /// only when showHeal is true.
    /// </summary>
    private const string MeterHtml = """
        <!doctype html>
        <html lang="en"><head><meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>VELDERO Combat Meter</title>
        <style>
          :root{color-scheme:dark}
          html,body{margin:0;background:transparent}
          #ao-meter-overlay{padding:14px;font-family:"Segoe UI",system-ui,sans-serif;max-width:460px;
            text-shadow:0 2px 6px rgba(0,0,0,.9)}
          .hd{display:flex;align-items:baseline;justify-content:space-between;margin:0 2px 8px;
            color:#f5ede7;font-size:15px;font-weight:700}
          .hd .st{color:#9a8b80;font-size:13px;font-weight:600;text-transform:uppercase;letter-spacing:.5px}
          .row{position:relative;display:flex;align-items:center;gap:10px;overflow:hidden;
            background:rgba(10,8,7,.66);border:1px solid rgba(58,45,39,.9);border-radius:10px;
            padding:7px 12px;margin:0 0 6px}
          .bar{position:absolute;left:0;top:0;bottom:0;background:rgba(255,194,77,.16);z-index:0}
          .nm,.num{position:relative;z-index:1}
          .nm{flex:1;color:#f5ede7;font-size:16px;font-weight:600;white-space:nowrap;overflow:hidden;
            text-overflow:ellipsis}
          .num{font-variant-numeric:tabular-nums;text-align:right}
          .dmg{color:#ffc24d;font-size:16px;font-weight:800;min-width:64px}
          .dps{color:#bcaca0;font-size:13px;min-width:64px}
          .heal{color:#8fd6a0;font-size:13px;min-width:56px}
          .hps{color:#6ea883;font-size:12px;min-width:56px}
          .empty{color:#807066;font-size:16px;padding:8px 2px}
        </style></head>
        <body>
          <div id="ao-meter-overlay"><div class="empty">Waiting for combat...</div></div>
          <script>
            var el = document.getElementById('ao-meter-overlay');
            function fmt(n){ n = Number(n)||0; return Math.round(n).toLocaleString('en-US'); }
            function dur(s){ s = Math.max(0, Math.floor(Number(s)||0)); var m = Math.floor(s/60);
              return (m<10?'0':'')+m+'m '+((s%60)<10?'0':'')+(s%60)+'s'; }
            function esc(s){ return String(s).replace(/[&<>"]/g, function(c){
              return ({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;'})[c]; }); }
            function render(d){
              var hd = '<div class="hd"><span>' + dur(d.elapsed) + '</span>' +
                       '<span class="st">' + esc(d.state) + '</span></div>';
              var rows = d.rows || [];
              if(!rows.length){ el.innerHTML = hd + '<div class="empty">No damage yet.</div>'; return; }
              var body = rows.map(function(r){
                var w = Math.max(0, Math.min(1, Number(r.shareOfTop)||0)) * 100;
                var heal = d.showHeal
                  ? '<span class="num heal">' + fmt(r.heal) + '</span>' +
                    '<span class="num hps">' + fmt(r.hps) + '/s</span>' : '';
                return '<div class="row"><div class="bar" style="width:' + w.toFixed(1) + '%"></div>' +
                       '<span class="nm">' + esc(r.name) + '</span>' +
                       '<span class="num dmg">' + fmt(r.damage) + '</span>' +
                       '<span class="num dps">' + fmt(r.dps) + '/s</span>' + heal + '</div>'; }).join('');
              el.innerHTML = hd + body;
            }
            var es = new EventSource('/sse/meter');
            es.onmessage = function(e){ try { render(JSON.parse(e.data)); } catch(_){} };
          </script>
        </body></html>
        """;

    /// <summary>
    /// The cover is hidden until a frame has covered set to true; the label is set through
    /// textContent, so it needs no escaping.
    /// </summary>
    private const string MaphideHtml = """
        <!doctype html>
        <html lang="en"><head><meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>VELDERO Map Cover</title>
        <style>
          :root{color-scheme:dark}
          html,body{margin:0;height:100%;background:transparent}
          #ao-maphide-overlay{position:fixed;inset:0;display:none;align-items:center;justify-content:center;
            background:#0a0807;font-family:"Segoe UI",system-ui,sans-serif}
          #ao-maphide-overlay.covered{display:flex}
          .label{color:#f5ede7;font-size:64px;font-weight:800;letter-spacing:1px;text-align:center;
            padding:0 40px;text-shadow:0 2px 10px rgba(0,0,0,.9)}
        </style></head>
        <body>
          <div id="ao-maphide-overlay"><div class="label"></div></div>
          <script>
            var el = document.getElementById('ao-maphide-overlay');
            var lbl = el.querySelector('.label');
            function render(d){
              if(d && d.covered){ lbl.textContent = String(d.label || ''); el.classList.add('covered'); }
              else { el.classList.remove('covered'); }
            }
            var es = new EventSource('/sse/maphide');
            es.onmessage = function(e){ try { render(JSON.parse(e.data)); } catch(_){} };
          </script>
        </body></html>
        """;
}
