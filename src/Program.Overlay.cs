/*
 * Starts the real overlay server on a free loopback port and checks its HTML pages, its four SSE
 * streams, and how those streams react to setters and to `BroadcastLive`. The server reads its
 * recap, combat and cluster data through delegates that capture the local `recap`, `combat` and
 * `cluster` variables, so reassigning them changes what the next frame carries. Each stream is
 * read one frame at a time with a timeout, and a missing frame comes back as null instead of
 * blocking. A second server then checks the port sweep against a port that is already held. The
 * method returns 0 only when every check passes.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using VeldeRo.App.Services;

namespace VeldeRo.App;

partial class Program
{
    // --overlay-check : the real OverlayServer on a free loopback port: the pages, the four SSE
    // streams and their JSON, live pushes after setters, the port sweep and Stop(). Settings are
    // not persisted (persist:false).
    private static async Task<int> OverlayCheck()
    {
        bool pass = true;
        void Check(string label, bool ok, string? detail = "")
        {
            // A null or empty detail prints the bare FAIL.
            Console.WriteLine($"overlay-check: {label} {(ok ? "PASS" : "FAIL" + (detail is { Length: > 0 } ? " - " + detail : ""))}");
            pass &= ok;
        }
        var t0 = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        var feed = new DestinyFeed();
        // Index 43 is a node of the shipped destiny map; its level arrives through the feed.
        feed.OnPacketBatch([Packet("DestinyBoardInfo", t0, new() { [1] = new short[] { 43 }, [2] = new short[] { 77 } })]);
        var toast = new ToastService();
        var recap = new RecapTracker(load: false) { Now = () => t0 };
        recap.Start();
        // Key 1 holds 20000, which should appear on the dashboard as a Might total of 20000 / 10^4
        // = 2.
        recap.OnPacketBatch([Packet("MightAndFavorReceivedEvent", t0, new() { [1] = 20000L })]);
        // The id is the name's length. DPS is damage / 10, heal damage / 4, and HPS damage / 40,
        // so for Ann (900) the row has 90, 225 and 22.5.
        MeterRow M(string name, double dmg, double top) => new(name.Length, name, dmg, dmg / 10, dmg / 4, dmg / 40, 0, 0, 0, top, 0, 10, true, []);
        var combat = new CombatSnapshot(CombatScope.All, true, true, 12.5, 0, t0, [M("Ann", 900, 1), M("Bo", 450, 0.5), M("Cy", 90, 0.1)], 1440, 360, 0, 0, true);
        // The first element is the location id and the second the cluster name. `Move` replaces
        // this tuple.
        var cluster = ("", "Safe Town");
        var port = FreePort();
        var srv = new OverlayServer(feed, toast, OverlaySettings.Default with
        {
            Port = port, SelectedDestinyNodeIds = ["COMBAT_AXES_GREAT", "NOT_A_NODE"], DashboardAutohideZeros = true,
            MeterRowCount = 2, MaphideSafeList = ["safe town"], MaphideLabelTemplate = "Hidden: {zone}",
        }, persist: false, recapSnapshot: () => recap.Snapshot(), combatSnapshot: () => combat, clusterInfo: () => cluster);
        srv.Start();
        Check("running on the given loopback port", srv.IsRunning && srv.Port == port && srv.Url == $"http://127.0.0.1:{port}/", srv.Url);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // This takes the first IPv4 address that is not loopback. If the machine has none, the
        // reachability check is skipped.
        var lan = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        if (lan is not null)
        {
            using var probe = new TcpClient();
            var reached = false;
            // A connect error or the 3 s timeout both leave `reached` false, so only a successful
            // connect fails the check.
            try { await probe.ConnectAsync(lan, port).WaitAsync(TimeSpan.FromSeconds(3)); reached = true; } catch { }
            Check("not reachable on a LAN address", !reached, lan.ToString());
        }

        // The empty path is the index page. It should link all four overlays, while each overlay
        // page should open its own `/sse/` stream.
        foreach (var page in new[] { "", "destiny", "dashboard", "meter", "maphide" })
        {
            using var resp = await http.GetAsync(srv.Url + page);
            var body = await resp.Content.ReadAsStringAsync();
            var ok = resp.StatusCode == HttpStatusCode.OK && resp.Content.Headers.ContentType?.ToString() == "text/html; charset=utf-8"
                && (page.Length == 0
                    ? new[] { "destiny", "dashboard", "meter", "maphide" }.All(n => body.Contains($"href=\"/{n}\""))
                    : body.Contains($"EventSource('/sse/{page}')"));
            Check($"page /{page} is html" + (page.Length == 0 ? " linking the four overlays" : " opening its stream"), ok, $"{resp.StatusCode}");
        }
        using (var nf = await http.GetAsync(srv.Url + "nope"))
            Check("an unknown path is 404", nf.StatusCode == HttpStatusCode.NotFound, $"{nf.StatusCode}");

        // Open SSE responses and readers are kept here so they stay alive until they are disposed
        // after `Stop()`.
        var open = new List<(HttpResponseMessage Resp, StreamReader Reader)>();
        async Task<StreamReader?> Stream(string name)
        {
            // ResponseHeadersRead returns as soon as the headers arrive. Without it, `GetAsync`
            // would wait to buffer an event stream that never ends.
            var resp = await http.GetAsync(srv.Url + "sse/" + name, HttpCompletionOption.ResponseHeadersRead);
            // A response that is not an event stream returns null, and `Next` turns null into a
            // failed check instead of an exception.
            if (resp.Content.Headers.ContentType?.MediaType != "text/event-stream") return null;
            var reader = new StreamReader(await resp.Content.ReadAsStreamAsync());
            open.Add((resp, reader));
            return reader;
        }
        async Task<JsonElement?> Next(StreamReader? r, double seconds = 5)
        {
            if (r is null) return null;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            // A frame that does not come within the timeout becomes null, not an error.
            try { return await ReadSseData(r, cts.Token) is { } d ? JsonDocument.Parse(d).RootElement : null; }
            catch (OperationCanceledException) { return null; }
        }

        var destiny = await Stream("destiny");
        var d = await Next(destiny);
        var nodes = d?.GetProperty("nodes").EnumerateArray().Select(n => $"{n.GetProperty("id")}|{n.GetProperty("name")}|{n.GetProperty("level")}").ToList();
        // Nodes follow the order of the selection list, not their board index. The names are
        // expected title-cased from the ids.
        Check("/sse/destiny: nodes in selection order, unresolved level 0",
            nodes is ["COMBAT_AXES_GREAT|Combat Axes Great|77", "NOT_A_NODE|Not A Node|0"], d?.ToString());

        var dashboard = await Stream("dashboard");
        d = await Next(dashboard);
        var metrics = d?.GetProperty("metrics").EnumerateArray().ToList();
        // Autohide should drop every metric except Might, the only non-zero one.
        Check("/sse/dashboard: state, recording and only non-zero metrics (autohide)",
            d?.GetProperty("state").GetString() == "Recording" && d?.GetProperty("recording").GetBoolean() == true
            && metrics is [var mt] && mt.GetProperty("metric").GetString() == "Might" && mt.GetProperty("label").GetString() == "Might"
            && mt.GetProperty("total").GetDouble() == 2 && mt.GetProperty("perHour").GetDouble() == 0, d?.ToString());

        var meter = await Stream("meter");
        d = await Next(meter);
        var rows = d?.GetProperty("rows").EnumerateArray().ToList();
        Check("/sse/meter: in combat, RowCount rows in snapshot order, heal hidden",
            d?.GetProperty("state").GetString() == "in combat" && d?.GetProperty("fighting").GetBoolean() == true
            && d?.GetProperty("hasFight").GetBoolean() == true && d?.GetProperty("elapsed").GetDouble() == 12.5
            && d?.GetProperty("showHeal").GetBoolean() == false && rows is [var r0, var r1]
            && r0.GetProperty("name").GetString() == "Ann" && r0.GetProperty("damage").GetDouble() == 900 && r0.GetProperty("dps").GetDouble() == 90
            && r0.GetProperty("shareOfTop").GetDouble() == 1 && r0.GetProperty("heal").GetDouble() == 225 && r0.GetProperty("hps").GetDouble() == 22.5
            && r1.GetProperty("name").GetString() == "Bo", d?.ToString());
        // The setter alone should push a new meter frame, without waiting for a timer tick.
        srv.SetMeterShowHeal(true);
        d = await Next(meter);
        Check("live push: the meter stream gets showHeal after the setter", d?.GetProperty("showHeal").GetBoolean() == true, d?.ToString());
        // Only the captured `combat` variable changes. `BroadcastLive` sends a frame that the
        // delegate fills with the updated snapshot.
        combat = combat with { Fighting = false };
        srv.BroadcastLive();
        d = await Next(meter);
        Check("meter state 'ended' after the fight", d?.GetProperty("state").GetString() == "ended", d?.ToString());

        var maphide = await Stream("maphide");
        d = await Next(maphide);
        string Cover(JsonElement? e) => e is { } x ? $"{x.GetProperty("covered").GetBoolean()}|{x.GetProperty("label")}|{x.GetProperty("zone")}|{x.GetProperty("mode")}" : "none";
        Check("/sse/maphide: auto leaves a safe-listed zone uncovered (any case)", Cover(d) == "False|Hidden: Safe Town|Safe Town|auto", Cover(d));
        // Each change is followed by one read: a frame goes out only when the JSON changed, whether
        // the 1 Hz timer or the setter sent it.
        async Task<string> Move((string, string) to) { cluster = to; srv.BroadcastLive(); return Cover(await Next(maphide)); }
        // Moving to a location outside the safe list should cover the map in auto mode.
        var c = await Move(("3005", ""));
        Check("auto covers elsewhere; zone from the cluster-name map", c == "True|Hidden: Caerleon|Caerleon|auto", c);
        c = await Move(("9999-x", ""));
        Check("zone falls back to the locId", c == "True|Hidden: 9999-x|9999-x|auto", c);
        srv.SetMaphideSafeList([" 9999-X ", "", "  "]);
        c = Cover(await Next(maphide));
        // " 9999-X " is trimmed and the two blank entries are dropped. The entry should match the
        // locId "9999-x" regardless of case, which uncovers the map again.
        Check("safe list trimmed, blanks dropped, matched by locId", srv.MaphideSafeList is ["9999-X"] && c == "False|Hidden: 9999-x|9999-x|auto", c);
        srv.SetMaphideMode(" Always ");
        c = Cover(await Next(maphide));
        Check("' Always ' is stored as always and covers", srv.MaphideMode == "always" && c == "True|Hidden: 9999-x|9999-x|always", c);
        srv.SetMaphideMode("never");
        c = Cover(await Next(maphide));
        Check("never uncovers", c == "False|Hidden: 9999-x|9999-x|never", c);
        srv.SetMaphideLabelTemplate("  ");
        srv.SetMaphideMode("sometimes");
        Check("an invalid mode becomes auto; a blank template becomes {zone}", srv.MaphideMode == "auto" && srv.MaphideLabelTemplate == "{zone}");
        c = Cover(await Next(maphide));
        c = c.EndsWith("|never") ? Cover(await Next(maphide)) : c;
        Check("auto again, labelled by the template", c == "False|9999-x|9999-x|auto", c);
        c = await Move(("", ""));
        // An empty locId and an empty name give the zone "unknown". In auto mode an unknown zone
        // counts as covered.
        Check("no location gives 'unknown', covered in auto", c == "True|unknown|unknown|auto", c);
        srv.BroadcastLive();
        // The 1.5 s wait spans at least one 1 Hz tick. No frame should come, because the JSON has
        // not changed.
        Check("an unchanged frame is not sent again", await Next(maphide, 1.5) is null);

        // Rows 0 and 51 and ports 0 and 70000 are all expected to be rejected, leaving the
        // configured values and the running server unchanged.
        srv.SetMeterRowCount(0);
        srv.SetMeterRowCount(51);
        srv.SetPort(0);
        srv.SetPort(70000);
        Check("out-of-range row counts and ports are ignored", srv.MeterRowCount == 2 && srv.Port == port && srv.IsRunning);

        // After `Stop()` each open stream should reach its end. A timeout means a stream stayed
        // open, and I/O or HTTP errors also count as ended. The maphide stream is not read here.
        srv.Stop();
        var ended = true;
        foreach (var r in new[] { destiny, dashboard, meter })
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { while (await ReadSseData(r!, cts.Token) is not null) { } }
            catch (OperationCanceledException) { ended = false; }
            catch (IOException) { }
            catch (HttpRequestException) { }
        }
        Check("Stop(): not running and open streams end", !srv.IsRunning && ended);
        foreach (var (resp, reader) in open) { reader.Dispose(); resp.Dispose(); }

        // Port sweep: the configured port is taken, the server moves up and says so.
        var held = new TcpListener(IPAddress.Loopback, FreePort());
        held.Start();
        var heldPort = ((IPEndPoint)held.LocalEndpoint).Port;
        var swept = new OverlayServer(feed, toast, OverlaySettings.Default with { Port = heldPort }, persist: false);
        swept.Start();
        var log = File.Exists(Log.CurrentFile) ? File.ReadAllText(Log.CurrentFile) : "";
        // The server should bind one of the nine ports above the held one and report this through
        // a toast, which is checked in the log file.
        Check("port sweep: binds the next free port, updates Port, toasts",
            swept.IsRunning && swept.Port > heldPort && swept.Port <= heldPort + 9 && swept.Url == $"http://127.0.0.1:{swept.Port}/"
            && log.Contains("toast: Overlay server - port was busy"), $"{swept.Port} vs {heldPort}");
        using (var resp = await http.GetAsync(swept.Url + "sse/dashboard", HttpCompletionOption.ResponseHeadersRead))
        using (var reader = new StreamReader(await resp.Content.ReadAsStreamAsync()))
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var json = await ReadSseData(reader, cts.Token);
            // This server has no recap delegate, so its dashboard should send the fixed idle JSON.
            Check("no recap source: the dashboard sends the idle default", json == "{\"state\":\"Idle\",\"recording\":false,\"metrics\":[]}", json ?? "null");
            swept.Stop();
        }
        // The held port is released only after the swept server has stopped.
        held.Stop();

        Console.WriteLine(pass ? "overlay-check: ALL PASS" : "overlay-check: FAILED");
        return pass ? 0 : 1;
    }
}
