using VeldeRo.App;
using VeldeRo.App.Services;
using Avalonia;
using Velopack;

namespace VeldeRo.App;

/// <summary>
/// Offline self-check harnesses. Each runs a real app subsystem (the
/// raid-check merge, the maps-history graph, the player log) with no UI and
/// no network.
/// </summary>
internal partial class Program
{
    // --raid-check : VERDICTS for the server-merged raid analytics slice.
    //                Drives the REAL EntityRegistry -> PartyRoster ->
    //                CombatTracker chain through the finalize hook, then calls
    //                the REAL ApiClient.BuildRaidSlicePayload on the captured
    //                slice. No server, no network, no UI:
    //                  - upload gate: off / no group / short fight / solo
    //                    fight -> no upload; enabled + group + 60s + 2
    //                    contributors -> upload
    //                  - a synthetic fight (74s, 2 in-party contributors
    //                    via party-roster names) is captured through the
    //                    FightFinalized event
    //                  - the gate passes on the slice's own duration + party
    //                    contributor count
    //                  - scoping: self + party rows only, never the whole
    //                    raid (an extra non-party character is excluded)
    //                  - the payload carries both groupToken and the fight's
    //                    duration, and the json is camelCase with integer
    //                    damage and an empty zone omitted
    //                  - settings round-trip: RaidMergeEnabled + RaidGroupToken
    //                    persist (serialize -> deserialize), defaults OFF/none
    //                  Exits non-zero on any assert failure.
    private static int RaidCheck()
    {
        var pass = true;
        void Check(string name, bool ok, string detail = "")
        {
            Console.WriteLine($"raid-check {(ok ? "PASS" : "FAIL")}: {name}{(string.IsNullOrEmpty(detail) ? "" : " [" + detail + "]")}");
            // A failure only flips the verdict. Every later check still runs and prints, so one
            // run reports all failures.
            if (!ok) pass = false;
        }

        // 1. The upload gate: every refusing branch, then the passing one.
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Check("gate off: raid merge disabled -> no upload", !VeldeRo.App.Services.ApiClient.ShouldUploadRaidSlice(false, "tok", 120, 5));
        Check("gate no-group: enabled but no group chosen -> no upload", !VeldeRo.App.Services.ApiClient.ShouldUploadRaidSlice(true, null, 120, 5) && !VeldeRo.App.Services.ApiClient.ShouldUploadRaidSlice(true, "", 120, 5));
        // 59.9 sits just under the threshold. With the pass case at exactly 60s and 2
        // contributors, this pins both bounds as inclusive.
        Check("gate short fight: duration < 60s -> no upload", !VeldeRo.App.Services.ApiClient.ShouldUploadRaidSlice(true, "tok", 59.9, 5));
        Check("gate solo fight: fewer than 2 in-party contributors -> no upload", !VeldeRo.App.Services.ApiClient.ShouldUploadRaidSlice(true, "tok", 120, 1));
        Check("gate pass: enabled + group + 60s + 2 contributors -> upload", VeldeRo.App.Services.ApiClient.ShouldUploadRaidSlice(true, "tok", 60, 2));

        // 2. Build a REAL captured slice through the real analytics chain.
        var partyId = Guid.NewGuid();
        var otherId = Guid.NewGuid();
        var reg = new VeldeRo.App.Services.EntityRegistry();
        reg.OnPacketBatch(new VeldeRo.App.Services.CapturedPacket[]
        {
            Packet("NewCharacter", t0, new Dictionary<byte, object?> { [0] = 100L, [1] = "Alice", [7] = Guid.NewGuid().ToByteArray() }),
            Packet("NewCharacter", t0, new Dictionary<byte, object?> { [0] = 101L, [1] = "Bob",   [7] = partyId.ToByteArray() }),
            Packet("NewCharacter", t0, new Dictionary<byte, object?> { [0] = 102L, [1] = "Carol", [7] = otherId.ToByteArray() }), // not in party
        });
        var roster = new VeldeRo.App.Services.PartyRoster(reg, null);
        // Bob joins by name with the same group id he was created with. Carol's id differs, so she
        // stays outside the party even though she damages the same target.
        roster.OnPacketBatch([Packet("PartyPlayerJoined", t0, new Dictionary<byte, object?> { [1] = partyId.ToByteArray(), [2] = "Bob" })]);

        var nowRaid = t0;
        // LocalPlayerId = 100 makes Alice the self row. Bob comes in only through the roster,
        // which is how the slice ends up with exactly Alice and Bob.
        var tracker = new VeldeRo.App.Services.CombatTracker(reg, roster, false) { Now = () => nowRaid, LocalPlayerId = 100L };

        VeldeRo.App.Services.SavedFight? captured = null;
        tracker.FightFinalized += f => captured = f;

        // Three characters hit one target at t0, then Alice keeps hitting
        // every 9s up to 63s; the snapshot at 74s finalizes the fight.
        tracker.OnPacketBatch(new VeldeRo.App.Services.CapturedPacket[]
        {
            Packet("HealthUpdate", t0, new Dictionary<byte, object?> { [0] = 500L, [2] = -600d, [6] = 100L }), // Alice
            Packet("HealthUpdate", t0, new Dictionary<byte, object?> { [0] = 500L, [2] = -300d, [6] = 101L }), // Bob
            Packet("HealthUpdate", t0, new Dictionary<byte, object?> { [0] = 500L, [2] = -200d, [6] = 102L }), // Carol
        });
        // k = 9, 18, ..., 63 gives seven extra Alice hits of 10 each. They keep the fight active
        // up to 63s, so the 74s snapshot still sees one continuous fight.
        for (int k = 9; k <= 63; k += 9)
        {
            var u = t0.AddSeconds(k);
            // The clock has to advance before each batch, because the tracker stamps activity with
            // Now() and not with the packet time alone. Without this, every hit would land at t0
            // and the fight would measure 0s.
            nowRaid = u;
            tracker.OnPacketBatch([Packet("HealthUpdate", u, new Dictionary<byte, object?> { [0] = 500L, [2] = -10d, [6] = 100L })]);
        }
        // Setting the clock to 74s before Snapshot is what finalizes the fight. The tracker reads
        // Now through the closure, so this assignment alone moves its clock, and the slice spans
        // 0..74s, past the 60s gate.
        nowRaid = t0.AddSeconds(74);            // fight spans 0..74s (>= 60s) by the clock
        tracker.Snapshot(VeldeRo.App.Services.CombatScope.Party);

        Check("finalized slice captured via the FightFinalized event", captured != null);
        Check("slice carries self + party rows only (Alice, Bob; not Carol)", captured != null && captured.Entities.Count == 2 && captured.Entities.Any(e => e.Name == "Alice") && captured.Entities.Any(e => e.Name == "Bob") && captured.Entities.All(e => e.Name != "Carol"),
              $"entities=[{(captured == null ? "" : string.Join(",", captured.Entities.Select(e => e.Name)))}]");
        // A contributor is any row with damage or heal above zero. The same rule feeds the gate
        // check in step 3.
        var contributors = captured!.Entities.Count(e => e.Damage > 0 || e.Heal > 0);
        Check("slice reports 2 in-party contributors", contributors == 2, $"got {contributors}");
        Check("slice spanned >= 60s (fight window)", captured.DurationSec >= 60, $"dur={captured.DurationSec}");

        // 3. The gate passes on the slice's own duration + party contributors.
        Check("gate passes for the REAL slice (its duration + its contributor count)",
              VeldeRo.App.Services.ApiClient.ShouldUploadRaidSlice(true, "tok", captured.DurationSec, contributors));

        // 4. Build the real payload and verify the contract shape.
        var payload = VeldeRo.App.Services.ApiClient.BuildRaidSlicePayload(captured, "tok123");
        Check("payload carries the group token + self+party rows only", payload.GroupToken == "tok123" && payload.Rows.Count == 2 && payload.Rows.Any(r => r.Name == "Alice") && payload.Rows.Any(r => r.Name == "Bob") && payload.Rows.All(r => r.Name != "Carol"), $"rows={payload.Rows.Count}");
        Check("payload duration > 0 (contract requires it)", payload.DurationSec >= 60, $"dur={payload.DurationSec}");
        // Serialized with the client's own options, so the casing and null-omission checked below
        // are what goes on the wire.
        var json = System.Text.Json.JsonSerializer.Serialize(payload, VeldeRo.App.Services.ApiClient.Json);
        Check("json camelCase + groupToken + integer damage + empty zone omitted (WhenWritingNull)",
              json.Contains("\"groupToken\":\"tok123\"") && json.Contains("\"startedUtc\":") && json.Contains("\"durationSec\":") && json.Contains("\"damage\":") && !json.Contains("\"zone\":"),
              json.Substring(0, Math.Min(160, json.Length)));
        // Zone is set on the slice after the first payload was built. It only affects withZone, so
        // the zone-omitted assertion above keeps its meaning.
        captured.Zone = "Caerleon";
        var withZone = VeldeRo.App.Services.ApiClient.BuildRaidSlicePayload(captured, "t");
        Check("non-empty zone kept on the wire", withZone.Zone == "Caerleon" &&
              System.Text.Json.JsonSerializer.Serialize(withZone, VeldeRo.App.Services.ApiClient.Json).Contains("\"zone\":\"Caerleon\""), "");

        // 5. Settings round-trip: the two keys persist, so the user's merge
        //    opt-in survives a restart.
        var on = VeldeRo.App.Services.AppSettings.Default with { RaidMergeEnabled = true, RaidGroupToken = "grp-token-xyz" };
        // Default serializer options are used here on purpose, so the settings keys must
        // round-trip without the API client's options.
        var round = System.Text.Json.JsonSerializer.Deserialize<VeldeRo.App.Services.AppSettings>(
            System.Text.Json.JsonSerializer.Serialize(on));
        Check("settings round-trip: RaidMergeEnabled + RaidGroupToken persist", round != null && round.RaidMergeEnabled && round.RaidGroupToken == "grp-token-xyz", $"got {round?.RaidMergeEnabled}/{round?.RaidGroupToken}");
        var def = VeldeRo.App.Services.AppSettings.Default;
        Check("default settings: raid merge OFF, no group", def != null && !def.RaidMergeEnabled && def.RaidGroupToken == null);

        Console.WriteLine(pass ? "raid-check: ALL PASS" : "raid-check: FAILED");
        // Exit code 0 means all pass and 1 means any failure, for use from scripts.
        return pass ? 0 : 1;
    }

    // --maps-check : VERDICTS for the Maps history graph.
    //                Drives the REAL MapsHistory through a controlled clock:
    //                  - cluster transitions -> timeline build (append /
    //                    extend / close-previous, newest-first)
    //                  - closed-entry durations (leftUtc based; open rows
    //                    measure against now)
    //                  - Copy Path ("A -> B (Nm)": portal minutes only when
    //                    requested)
    //                  - aggregate travel time (open-last -> now, selection
    //                    span)
    //                  - persist round-trip (pinned/favorite/portalMinutes)
    //                  - cap eviction exempting pinned
    //                  - ClearHistory keeps pinned
    //                Exits non-zero on any assert failure. Offline: no
    //                network/UI.
    private static int MapsCheck()
    {
        var pass = true;
        void Check(string name, bool ok, string detail = "")
        {
            Console.WriteLine($"maps-check {(ok ? "PASS" : "FAIL")}: {name}{(string.IsNullOrEmpty(detail) ? "" : " [" + detail + "]")}");
            if (!ok) pass = false;
        }

        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var now = t0;
        // Startup enrichment is off so the history starts empty and only the controlled
        // observations below fill it.
        var h = new VeldeRo.App.Services.MapsHistory(enrichOnStartup: false)
        {
            Now = () => now,
        };

        // 1. First cluster opens an entry; Name arrives as the area id.
        h.Observe("c1", "A");
        Check("first cluster appended, open", h.Visits.Count == 1 && h.Visits[0].Name == "A" && h.Visits[0].LeftUtc is null, $"count={h.Visits.Count}");

        // 2. Dedupe: same cluster again extends, no duplicate.
        now = t0.AddMinutes(30);
        h.Observe("c1", "A");
        Check("consecutive same cluster extends (no duplicate)", h.Visits.Count == 1, $"count={h.Visits.Count}");

        // 3. Transition: A closes, B opens.
        now = t0.AddMinutes(30);
        h.Observe("c2", "B");
        var a = h.Visits.First(v => v.Name == "A");
        Check("transition sets leftUtc on the previous entry", a.LeftUtc == t0.AddMinutes(30), $"got {a.LeftUtc:o}");
        Check("appended in order (newest first)", h.Visits.Count == 2 && h.Visits[0].Name == "B" && h.Visits[1].Name == "A");

        // 4. Duration computed from Now against absolute UTC fields.
        now = t0.AddMinutes(50);
        h.Observe("c3", "C");
        var b = h.Visits.First(v => v.Name == "B");
        var c = h.Visits.First(v => v.Name == "C");
        Check("second transition closes B", b.LeftUtc == t0.AddMinutes(50), $"got {b.LeftUtc:o}");

        var da = h.DurationOf(a);
        Check("closed-entry duration A = 30m", Math.Abs(da.TotalMinutes - 30) < 1e-6, $"got {da.TotalMinutes}");
        var db = h.DurationOf(b);
        Check("closed-entry duration B = 20m", Math.Abs(db.TotalMinutes - 20) < 1e-6, $"got {db.TotalMinutes}");

        // 5. Open entry measures against now: C observed at t0+50, now t0+80.
        now = t0.AddMinutes(80);
        var dc = h.DurationOf(c);
        Check("open-entry duration uses now (C = 30m)", Math.Abs(dc.TotalMinutes - 30) < 1e-6, $"got {dc.TotalMinutes}");

        // 6. Copy Path, default: the selection is passed out of order and
        //    the path comes out oldest-first.
        var selected = new[] { c, a, b };
        var path = VeldeRo.App.Services.MapsHistory.BuildPath(selected, includePortalMinutes: false);
        Check("copy-path exact 'A -> B -> C'", path == "A -> B -> C", $"got '{path}'");

        // 7. Copy Path with portal times: B carries a portal time of 12m.
        h.SetPortalMinutes(b.Id, 12);
        var pathP = VeldeRo.App.Services.MapsHistory.BuildPath(selected, includePortalMinutes: true);
        Check("copy-path with portal times 'A -> B (12m) -> C'", pathP == "A -> B (12m) -> C", $"got '{pathP}'");
        var pathNoP = VeldeRo.App.Services.MapsHistory.BuildPath(selected, includePortalMinutes: false);
        Check("portal times off leaves the plain path", pathNoP == "A -> B -> C");

        // 8. Aggregate travel time: spans the oldest entry -> now (the last
        //    entry is open). now = t0+80 (set above).
        var travel = h.TravelTime(selected);
        // Numbers: A entered at t0 and C is still open at now = t0+80, so the span is 80m. Summing
        // per-entry durations gives the same 30 + 20 + 30 here.
        Check("travel time across all (open last -> now) = 80m", Math.Abs(travel.TotalMinutes - 80) < 1e-6, $"got {travel.TotalMinutes}");

        // 9. Travel time over a closed-only selection {A,B}: spans A entered
        //    -> B left.
        var travelAB = h.TravelTime(new[] { a, b });
        // A entered at t0 and B left at t0+50, giving 50m. The open C is not in the selection, so
        // now plays no part.
        Check("travel time across a closed selection {A,B} = 50m", Math.Abs(travelAB.TotalMinutes - 50) < 1e-6, $"got {travelAB.TotalMinutes}");

        // 11. Persist round-trip: pinned + favorite + portalMinutes survive
        //     Serialize -> LoadFrom.
        h.SetPinned(a.Id, true);
        h.SetFavorite(b.Id, true);
        var h2 = new VeldeRo.App.Services.MapsHistory(enrichOnStartup: false);
        h2.LoadFrom(h.Serialize());
        var a2 = h2.Find(a.Id); var b2 = h2.Find(b.Id);
        Check("round-trip: pinned + favorite + portal minutes preserved",
            a2 is not null && a2.Pinned && b2 is not null && b2.Favorite && b2.PortalMinutes == 12,
            $"a.pinned={a2?.Pinned} b.fav={b2?.Favorite} b.portal={b2?.PortalMinutes}");

        // 12. ClearHistory: pinned survive a clear; the rest are dropped.
        h.ClearHistory();
        // Only A was pinned. B's favorite flag does not exempt it, so B and C are both dropped.
        Check("clear keeps pinned, drops the rest", h.Visits.Count == 1 && h.Visits[0].Name == "A" && h.Visits[0].Pinned, $"count={h.Visits.Count}");

        // 13. Cap + pinned exemption: seed a pinned (oldest) entry, push the
        //     non-pinned count past the cap (500) and confirm the oldest
        //     unpinned are FIFO-evicted while the pinned oldest is kept.
        //     One entry is pinned; the other 600 are distinct clusters.
        var now2 = t0;
        // This is a fresh instance with its own clock, so the entries left from the earlier steps
        // do not count toward the cap.
        var h3 = new VeldeRo.App.Services.MapsHistory(enrichOnStartup: false) { Now = () => now2 };
        h3.Observe("k0", "K0");
        var pinId = h3.Visits[0].Id;
        h3.SetPinned(pinId, true);
        for (int k = 1; k <= 600; k++)
        {
            // Each observe is one second later, so the FIFO order is fixed and the eviction checks
            // below know which entries are oldest.
            now2 = t0.AddSeconds(k);       // each observe monotonically later
            h3.Observe($"k{k}", $"K{k}");
        }
        // Steps: 601 entries are observed and one is pinned. A 500 total leaves 499 unpinned, so
        // the 101 oldest unpinned (K1..K101) are evicted.
        Check("cap holds at 500 total (non-pinned FIFO-evicted)", h3.Visits.Count == 500, $"count={h3.Visits.Count}");
        var pinnedStillThere = h3.Find(pinId);
        Check("pinned oldest entry is exempt from eviction", pinnedStillThere is not null && pinnedStillThere.Pinned);
        Check("an old non-pinned entry was evicted", h3.Visits.All(v => v.Name != "K1"));
        Check("the newest entry (current cluster) is retained", h3.Visits[0].Name == "K600", "got " + h3.Visits[0].Name);

        Console.WriteLine(pass ? "maps-check: ALL PASS" : "maps-check: FAILED");
        return pass ? 0 : 1;
    }

    // --players-check : VERDICTS for the Player log.
    //                   Drives the REAL EntityRegistry param map
    //                   (0/1/8 id/name/guild) -> PlayerLog.Observe ->
    //                   Serialize/LoadFrom round-trip with controlled
    //                   sightings, then exercises every behavior the search
    //                   and the player list rely on:
    //                     - param map: id+name resolution + guild (key 8)
    //                     - dedupe: re-sighting one character -> ONE row,
    //                       timesSeen++ / lastSeen advances / zone adopts
    //                     - guild absent -> null guild
    //                     - master toggle off -> nothing logged
    //                     - cap holds at 2,000, oldest evicted FIFO
    //                     - filter matchers: text+guild case-insensitive
    //                       substring, seen-today, has-guild
    //                     - ignore-your-own-character vs. off
    //                     - copy-text exact format + field order
    //                     - persist round-trip
    //                     - the Relative() age buckets
    //                   Exits non-zero on any assert failure. Offline: no
    //                   network/UI.
    private static int PlayersCheck()
    {
        var pass = true;
        void Check(string name, bool ok, string detail = "")
        {
            Console.WriteLine($"players-check {(ok ? "PASS" : "FAIL")}: {name}{(string.IsNullOrEmpty(detail) ? "" : " [" + detail + "]")}");
            if (!ok) pass = false;
        }

        var t0 = new DateTime(2026, 2, 1, 12, 0, 0, DateTimeKind.Utc);

        // 1. Param map: a character event with 0/1/8 -> id+name+guild.
        var reg1 = new VeldeRo.App.Services.EntityRegistry();
        VeldeRo.App.Services.EntityRegistry.CharacterSighting? last = null;
        reg1.Seen += s => last = s;
        reg1.OnPacketBatch([CharacterPacket(t0, new Dictionary<byte, object?> { [0] = 777L, [1] = "Alice", [8] = "RedGuild" })]);
        // The property pattern also requires last to be non-null, so a missing Seen event fails
        // rather than throws.
        Check("param map: id+name+guild from keys 0/1/8", last is { Id: 777, Name: "Alice", Guild: "RedGuild" }, $"got {last}");
        Check("id -> name resolution stays stable", reg1.TryGetName(777, out var nm) && nm == "Alice", "got '" + nm + "'");

        // 2. Absent guild key -> sighting with Guild == null.
        reg1.OnPacketBatch([CharacterPacket(t0, new Dictionary<byte, object?> { [0] = 888L, [1] = "Bob" })]);
        Check("guildless sighting -> guild null (no alliance on this wire)", last is { Id: 888, Name: "Bob", Guild: null }, $"got {last}");

        // 3-4. Observe + dedupe + timesSeen + upsert.
        var log = new VeldeRo.App.Services.PlayerLog(enrichOnStartup: false) { Enabled = true, CurrentZone = "Martlock" };
        // The log subscribes only now, so Alice and Bob from the earlier batches are never in it.
        // Only sightings from here on reach Observe.
        reg1.Seen += log.Observe;
        reg1.OnPacketBatch([CharacterPacket(t0, new Dictionary<byte, object?> { [0] = 101L, [1] = "Carol", [8] = "BlueGuild" })]);
        var carol = log.Find("Carol");
        Check("sighting logged: guild + zone + timesSeen=1 + first/last=utc",
            carol is not null && carol.Guild == "BlueGuild" && carol.LastZone == "Martlock" && carol.TimesSeen == 1 && carol.FirstSeenUtc == t0 && carol.LastSeenUtc == t0,
            $"got {carol?.TimesSeen}/{carol?.LastZone}");

        var t1 = t0.AddMinutes(10);
        log.CurrentZone = "Thetford";
        reg1.OnPacketBatch([CharacterPacket(t1, new Dictionary<byte, object?> { [0] = 101L, [1] = "Carol", [8] = "BlueGuild" })]);
        carol = log.Find("Carol");
        Check("re-sighting: timesSeen++ + lastSeen advances + adopts new zone",
            carol is not null && carol.TimesSeen == 2 && carol.LastZone == "Thetford" && carol.LastSeenUtc == t1 && carol.FirstSeenUtc == t0,
            $"seen={carol?.TimesSeen} zone={carol?.LastZone} last={carol?.LastSeenUtc:o}");

        // 5. Own character filter (controlled local-player getter).
        log.IgnoreOwn = true;
        // LocalPlayerId is a getter, read at sighting time. The toggle below can then flip
        // IgnoreOwn without resetting the id.
        log.LocalPlayerId = () => 999L;
        reg1.OnPacketBatch([CharacterPacket(t1, new Dictionary<byte, object?> { [0] = 999L, [1] = "MySelf", [8] = "Whatever" })]);
        Check("own character (id == local) never logged", log.Find("MySelf") is null);

        log.IgnoreOwn = false;
        // Same id 999 again with IgnoreOwn off, so only the toggle decides whether it gets logged.
        reg1.OnPacketBatch([CharacterPacket(t1, new Dictionary<byte, object?> { [0] = 999L, [1] = "MySelf", [8] = "Whatever" })]);
        Check("filter off -> own id then logged", log.Find("MySelf") is not null);

        // 6. Master toggle off.
        var off = new VeldeRo.App.Services.PlayerLog(enrichOnStartup: false) { Enabled = false, CurrentZone = "Z" };
        off.Observe(Sighting(5, "Ghost", "G", t0));
        Check("master toggle OFF -> nothing logged", off.Count == 0, $"count={off.Count}");
        // A disabled log must serialize to an empty JSON array, not just hold zero rows.
        Check("master toggle OFF -> persists nothing (empty array)", off.Serialize() == "[]", off.Serialize());

        // 7. Cap holds at 2,000 (FIFO eviction).
        var cap = new VeldeRo.App.Services.PlayerLog(enrichOnStartup: false) { Enabled = true };
        // i runs 0..2000, which is 2001 distinct sightings, one over the 2000 cap. Exactly one
        // entry, P0, has to go.
        for (int i = 0; i <= 2000; i++)
            cap.Observe(Sighting(i, "P" + i, null, t0.AddSeconds(i)));
        Check("cap holds at 2000 (oldest FIFO-evicted)", cap.Count == 2000, $"count={cap.Count}");
        Check("oldest sighting P0 evicted", cap.Find("P0") is null);
        Check("newest sighting P2000 retained", cap.Find("P2000") is not null);

        // 8. Filter matchers — the pure predicates the search bar and the
        //    filter toggles run. Controlled now + controlled last-seen so
        //    seen-today is deterministic.
        var now = DateTime.UtcNow;
        var stale = DateTime.UtcNow.AddDays(-3);
        var fl = new VeldeRo.App.Services.PlayerLog(enrichOnStartup: false) { Enabled = true };
        fl.Observe(Sighting(1, "Dave", "Knights", now));
        fl.Observe(Sighting(2, "Erin", null, stale)); // guildless, stale
        fl.Observe(Sighting(3, "Frank", "Knights", stale));
        var dave = fl.Find("Dave")!; var erin = fl.Find("Erin")!; var frank = fl.Find("Frank")!;

        Check("search: name substring, case-insensitive",
            VeldeRo.App.Services.PlayerLog.Matches(dave, "DAV") && !VeldeRo.App.Services.PlayerLog.Matches(erin, "dav"));
        Check("search: guild substring",
            VeldeRo.App.Services.PlayerLog.Matches(frank, "knight") && !VeldeRo.App.Services.PlayerLog.Matches(erin, "knight"));
        Check("search: empty query matches all",
            VeldeRo.App.Services.PlayerLog.Matches(erin, ""));

        Check("filter Seen-today: true today / false 3d ago",
            VeldeRo.App.Services.PlayerLog.SeenToday(dave, now) && !VeldeRo.App.Services.PlayerLog.SeenToday(erin, now));
        Check("filter Has-guild: true with guild / false without",
            VeldeRo.App.Services.PlayerLog.HasGuild(frank) && !VeldeRo.App.Services.PlayerLog.HasGuild(erin));

        // 9. Copy text: tab-separated, newest first, last seen in local
        //    time, guildless -> "-". Expected times are formatted in local
        //    time so the test holds in any timezone.
        var t2 = new DateTime(2026, 3, 4, 9, 30, 0, DateTimeKind.Utc);
        var copySrc = new VeldeRo.App.Services.PlayerLog(enrichOnStartup: false) { Enabled = true, CurrentZone = "Caerleon" };
        copySrc.Observe(Sighting(1, "Gwen", "Owls", t2));
        copySrc.Observe(Sighting(2, "Hugo", null, t2.AddMinutes(1)));
        // Expected stamps are rendered in local time with the same MM-dd HH:mm pattern, so the
        // comparison holds wherever the check runs.
        var gwenLocal = t2.ToLocalTime().ToString("MM-dd HH:mm");
        var expected = $"Hugo\t-\t1x\t{t2.AddMinutes(1).ToLocalTime():MM-dd HH:mm}\tCaerleon\n" +
                       $"Gwen\tOwls\t1x\t{gwenLocal}\tCaerleon"; // last row has no trailing \n
        // The input is passed oldest-first on purpose, so the newest-first order in the output has
        // to come from BuildCopyText itself.
        var copied = VeldeRo.App.Services.PlayerLog.BuildCopyText([copySrc.Find("Gwen")!, copySrc.Find("Hugo")!]);
        Check("copy-text: tab-separated, newest first, guildless -> '-'",
            copied == expected, "got '" + copied.Replace("\n", "\\n") + "'");

        // 10. Persist round-trip: Serialize -> LoadFrom preserves every field.
        var rt = new VeldeRo.App.Services.PlayerLog(enrichOnStartup: false) { Enabled = true, CurrentZone = "Bridgewatch" };
        rt.Observe(Sighting(1, "Ivy", "Suns", t0));
        // The same id is seen twice, 5 minutes apart. The round-trip must keep TimesSeen = 2,
        // first = t0 and last = t0+5m.
        rt.Observe(Sighting(1, "Ivy", "Suns", t0.AddMinutes(5)));
        var rt2 = new VeldeRo.App.Services.PlayerLog(enrichOnStartup: false);
        rt2.LoadFrom(rt.Serialize());
        var ivy = rt2.Find("Ivy");
        Check("round-trip preserves guild/timesSeen/zone/first/last",
            ivy is not null && ivy.Guild == "Suns" && ivy.TimesSeen == 2 && ivy.LastZone == "Bridgewatch"
            && ivy.FirstSeenUtc == t0 && ivy.LastSeenUtc == t0.AddMinutes(5), $"got {ivy?.TimesSeen}/{ivy?.LastZone}");

        // 11. Relative-age buckets.
        Check("relative buckets just now/m/h/d",
            VeldeRo.App.Services.PlayerLog.Relative(TimeSpan.FromSeconds(10)) == "just now"
            && VeldeRo.App.Services.PlayerLog.Relative(TimeSpan.FromMinutes(5)) == "5m"
            && VeldeRo.App.Services.PlayerLog.Relative(TimeSpan.FromHours(3)) == "3h"
            && VeldeRo.App.Services.PlayerLog.Relative(TimeSpan.FromDays(2)) == "2d");

        Console.WriteLine(pass ? "players-check: ALL PASS" : "players-check: FAILED");
        return pass ? 0 : 1;
    }
}
