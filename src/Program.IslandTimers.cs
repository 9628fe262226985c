/*
 * Runs a self-check of the island timer feed and the island layout helpers, prints a FAIL line for
 * each broken expectation, and returns 0 when every check holds or 1 otherwise. One
 * IslandTimersFeed instance receives synthetic event, request and response packets through
 * OnPacketBatch, and its projections (Islands, PlotsFor, HarvestsFor) are read back and compared
 * with the expected kinds, labels, ready times and counts. The feed's settable context
 * (CurrentInstanceGuid, CurrentIsIsland, CurrentClusterName, CurrentClusterType, RecordingPaused)
 * decides which island each batch lands in, so the sections depend on running in order and each
 * one switches GUID before it sends. Static helpers such as DotState, ParseClusterType,
 * FormatHarvestSummary, the focus-mark and prune helpers, and IslandLayout are called directly,
 * without the feed.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;

namespace VeldeRo.App;

partial class Program
{
    /// <summary>
    /// Returns a process-style exit code: 0 only if no Check call saw a false condition. It keeps
    /// going after a failure, so a single run reports every broken expectation rather than only the
    /// first.
    /// </summary>
    static int IslandTimersCheck()
    {
        // Shared by the Check closure below. Once it is set to false it is never set back, so one
        // failed check makes the whole run fail.
        bool pass = true;
        // Captures pass by reference, which lets every call site stay a single line. The detail
        // argument is printed only on failure, so it usually carries the actual value that was
        // seen.
        void Check(string name, bool cond, string detail)
        {
            if (!cond) { pass = false; Console.WriteLine($"FAIL: {name} — {detail}"); }
        }

        // Expects the last segment of the data directory path to be exactly "VeldeRo". Any other
        // directory name fails here, and the path itself is printed as the detail.
        Check("release build uses non-dev data dir", Path.GetFileName(VeldeRo.App.Services.AppPaths.BaseDir) == "VeldeRo", VeldeRo.App.Services.AppPaths.BaseDir);

        // Taken once, before now, so it is slightly earlier than now plus two hours. The timing
        // checks allow a 5-minute tolerance, which absorbs that gap and the time the run takes.
        long inTwoHours = DateTime.UtcNow.AddHours(2).Ticks;
        long now = DateTime.UtcNow.Ticks;

        // Both gates are open and the current cluster is marked as an island, so batches are
        // recorded under "isl1-check-guid" until CurrentInstanceGuid changes. GetById reads only
        // this GUID.
        var feed = new VeldeRo.App.Services.IslandTimersFeed { Enabled = true, RecordingPaused = false, CurrentIsIsland = true, CurrentInstanceGuid = "isl1-check-guid" };

        // --- Key0 (object id) + key4 (elapsed) + key5 (timestamp) drive the countdown ---
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo", new System.Collections.Generic.Dictionary<byte, object?>
        {
            [0] = 100L, [4] = 720000000L, [5] = now,
        })]);
        // Object 100 was sent with key 4 (elapsed) and key 5 (timestamp) but no key 7 crop name,
        // so the expected Crop kind has to come from the timing fields alone.
        var crop = GetById(100L);
        Check("crop -> Crop kind with cycle ready time", crop is { Kind: VeldeRo.App.Services.IslandTimerKind.Crop, ReadyAtUtc: not null }, $"got {crop}");
        // Per the section comment, the 720000000 value is 20h elapsed against a 22h cycle, so
        // ReadyAtUtc should be about now + 2h; within 5 minutes counts as a match.
        Check("cycle ready ~ now+2h (22h cycle - 20h elapsed)", crop?.ReadyAtUtc is { } r1 && Math.Abs((r1 - DateTime.UtcNow.AddHours(2)).TotalMinutes) < 5, $"got {crop?.ReadyAtUtc:o}");

        // --- Pasture (key12 feed %) ---
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 101L, [1] = 720000000L, [2] = now, [12] = 0.50f })]);
        // This tile uses keys 1 and 2 for its timing instead of keys 4 and 5, and adds key 12 as a
        // float of 0.50.
        var pasture = GetById(101L);
        // Besides the Pasture kind and a ready time, the Detail text must contain "feed", which
        // ties key 12 to the displayed text.
        Check("pasture -> Pasture kind + feed% detail", pasture is { Kind: VeldeRo.App.Services.IslandTimerKind.Pasture, ReadyAtUtc: not null } && pasture.Detail.Contains("feed"), $"got {pasture}");

        // --- Laborer on job (key8, name@1/2) ---
        feed.OnPacketBatch([EventPacket("LaborerObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 200L, [1] = "Ada", [2] = "Smith", [8] = inTwoHours })]);
        // Keys 1 and 2 are the first and last name, and key 8 is an absolute ready time in ticks
        // two hours ahead.
        var lab1 = GetById(200L);
        // The label is expected to be the two names joined by a single space, for example "Ada"
        // and "Smith" become "Ada Smith".
        Check("laborer on job -> named, ready set", lab1 is { Kind: VeldeRo.App.Services.IslandTimerKind.Laborer, ReadyAtUtc: not null } && lab1.Label == "Ada Smith", $"got {lab1}");

        // --- Laborer at home (no key8) -> at-home, no ready time ---
        feed.OnPacketBatch([EventPacket("LaborerObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 201L, [1] = "Bo", [2] = "Jones" })]);
        // Same packet shape as above but without key 8.
        var lab2 = GetById(201L);
        // Without key 8 the row must have a null ready time and the literal Detail "at home". That
        // is the state DotState later reports as "home".
        Check("laborer at home -> no ready, at-home detail", lab2 is { ReadyAtUtc: null } && lab2.Detail == "at home", $"got {lab2}");

        // --- Ripe crop (elapsed > cycle) -> ready time in past ---
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 102L, [4] = 828000000L, [5] = now })]); // 23h > 22h cycle
        // With 23h elapsed against a 22h cycle, the computed ready time falls about an hour before
        // now, so any value at or before the current time passes.
        Check("ripe crop (elapsed>cycle) -> ready in the past (loot-ready)", GetById(102L)?.ReadyAtUtc is { } r2 && r2 <= DateTime.UtcNow, $"got {GetById(102L)?.ReadyAtUtc:o}");

        // --- No timing fields -> no countdown ---
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 105L })]);
        // A FarmableObjectInfo carrying only the object id is still expected to create a row, just
        // one with no ready time; a missing row fails this pattern too.
        Check("no timing fields -> no countdown", GetById(105L) is { ReadyAtUtc: null }, $"got {GetById(105L)}");

        // --- Humanized crop name from FARMABLE_CROPS param ---
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 103L, [4] = 720000000L, [5] = now, [7] = "T4_FARMABLE_CROPS_CARROT" })]);
        // The crop name is taken from the key 7 string: "T4_FARMABLE_CROPS_CARROT" must show as
        // "Carrot", with the tier prefix and the category words dropped and the case changed.
        Check("FARMABLE param -> humanized crop name", GetById(103L)?.Label == "Carrot", $"got {GetById(103L)?.Label}");

        // --- Arrays form -> ready from start + duration ---
        long started = DateTime.UtcNow.AddHours(-1).Ticks;
        // Array form: key 11 holds start times and key 10 holds durations, one element each. Only
        // a non-null ready time is required, not a particular value.
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 104L, [11] = new long[] { started }, [10] = new long[] { 792000000L } })]);
        Check("array-form -> ready from start+duration", GetById(104L) is { ReadyAtUtc: not null }, $"got {GetById(104L)}");

        // --- Island projection: GUID-keyed summary ---
        var summaryOrNull = feed.Islands.FirstOrDefault(s => s.InstanceGuid == "isl1-check-guid");
        // The summary for isl1 now covers objects 100 to 105. Some of them have future ready
        // times, so both a next-ready time and a growing count above zero are expected.
        Check("island projection -> summary with next-ready + growing count", summaryOrNull is { NextReadyUtc: not null } && summaryOrNull.GrowingCount > 0, $"got {summaryOrNull}");
        // Islands are expected to start tracked, with no SetTracked call needed.
        Check("new island tracked by default", summaryOrNull?.Tracked == true, $"got {summaryOrNull?.Tracked}");
        // The test switches tracking off and then back on, so the rest of the run sees isl1
        // tracked again.
        feed.SetTracked("isl1-check-guid", false);
        Check("SetTracked toggles off", !feed.Islands.First(s => s.InstanceGuid == "isl1-check-guid").Tracked, "");
        // Restores the default state so later reads of isl1 see the same tracked flag as before.
        feed.SetTracked("isl1-check-guid", true);

        // Two distinct instances -> two separate islands
        feed.CurrentInstanceGuid = "isl2-check-guid";
        // A third timing form: key 4 plus key 13, an absolute ready time in ticks. Switching
        // CurrentInstanceGuid first is what sends this object into a new island.
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 500L, [4] = 500L, [13] = inTwoHours })]);
        // At this point only isl1 and isl2 exist with that suffix. Islands added later under
        // "-check-guid" would change this count, which is why the check sits right here.
        Check("second GUID -> separate island", feed.Islands.Count(s => s.InstanceGuid.EndsWith("-check-guid")) == 2, $"got {feed.Islands.Count}");

        // Name auto-derives from the cluster name, tracked per instance.
        feed.CurrentInstanceGuid = "isl3-check-guid";
        // This value stays set for every island created until it is cleared before the empty-GUID
        // section, so isl4 to isl8 are also created under it.
        feed.CurrentClusterName = "My Farm";
        // The first packet for isl3 creates the island, which is when the display name is expected
        // to be taken from the cluster name.
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 600L, [4] = 500L, [13] = inTwoHours })]);
        // The display name must equal the cluster name that was set before the island's first
        // packet.
        Check("auto-name from cluster name", feed.Islands.FirstOrDefault(s => s.InstanceGuid == "isl3-check-guid")?.DisplayName == "My Farm", $"got {feed.Islands.FirstOrDefault(s => s.InstanceGuid == "isl3-check-guid")?.DisplayName}");
        // Called after auto-naming, so the check that follows shows a manual name beating the
        // automatic one.
        feed.Rename("isl3-check-guid", "Renamed");
        Check("manual rename overrides auto-name", feed.Islands.First(s => s.InstanceGuid == "isl3-check-guid").DisplayName == "Renamed", "");

        // Owner = NewBuilding key11
        feed.OnPacketBatch([EventPacket("NewBuilding",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 1L, [11] = "GroveOwner" })]);
        // The owner comes from key 11 of a NewBuilding event, here object 1 with no key 3 name,
        // and is credited to the current island, isl3.
        Check("owner from NewBuilding key11", feed.Islands.First(s => s.InstanceGuid == "isl3-check-guid").Owner == "GroveOwner", "");
        // Removes isl3 completely, so the auto-name, the manual name and the owner set above do
        // not reach later counts.
        feed.Delete("isl3-check-guid");
        Check("delete removes island", feed.Islands.All(s => s.InstanceGuid != "isl3-check-guid"), "");

        // Paused recording -> batch ignored
        feed.RecordingPaused = true;
        // Counted after pausing and before switching GUID, so any island created by the paused
        // batch would raise the count.
        int before = feed.Islands.Count;
        feed.CurrentInstanceGuid = "isl-paused-guid";
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 800L, [4] = 500L, [13] = inTwoHours })]);
        // Recording is switched back on right after this check, so the pause only covers this one
        // batch.
        Check("paused -> new island not created", feed.Islands.Count == before, $"got {feed.Islands.Count} vs {before}");
        feed.RecordingPaused = false;

        // --- NewBuilding crop identity: seed building + farmable info -> "Foxglove" ---
        feed.CurrentInstanceGuid = "isl4-check-guid";
        // The seed building comes before the timing info for the same object id 900, so the label
        // has to be kept and applied once the farmable info arrives.
        feed.OnPacketBatch([EventPacket("NewBuilding",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 900L, [3] = "T6_FARM_FOXGLOVE_SEED" })]);
        // Same object id as the building above, which is how the two packets are joined.
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 900L, [4] = 500L, [13] = inTwoHours })]);
        // "T6_FARM_FOXGLOVE_SEED" is expected to give the label "Foxglove", with the tier prefix
        // and the FARM and SEED words removed.
        Check("NewBuilding crop identity -> labeled plot", feed.PlotsFor("isl4-check-guid").FirstOrDefault(t => t.ObjectId == 900L)?.Label == "Foxglove", $"got {feed.PlotsFor("isl4-check-guid").FirstOrDefault(t => t.ObjectId == 900L)?.Label}");

        // Relabel: NewBuilding after the FarmableObjectInfo relabels the plot.
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 901L, [4] = 500L, [13] = inTwoHours })]);
        // The reverse order of the previous case: the plot already exists, so the building must
        // change its label afterwards.
        feed.OnPacketBatch([EventPacket("NewBuilding",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 901L, [3] = "T4_FARM_CARROT_SEED" })]);
        // "T4_FARM_CARROT_SEED" must relabel object 901 to "Carrot".
        Check("NewBuilding relabels existing plot", feed.PlotsFor("isl4-check-guid").FirstOrDefault(t => t.ObjectId == 901L)?.Label == "Carrot", $"got {feed.PlotsFor("isl4-check-guid").FirstOrDefault(t => t.ObjectId == 901L)?.Label}");

        // Laborer dot states
        var dotNow = DateTime.UtcNow;
        // DotState maps a nullable ready time and a reference time to a state string: null gives
        // "home", a future time gives "on_job", a past time gives "loot_ready". Passing the same
        // dotNow to every call keeps the three cases fixed.
        Check("DotState home/on_job/loot_ready", VeldeRo.App.Services.IslandTimersFeed.DotState(null, dotNow) == "home" && VeldeRo.App.Services.IslandTimersFeed.DotState(dotNow.AddHours(1), dotNow) == "on_job" && VeldeRo.App.Services.IslandTimersFeed.DotState(dotNow.AddHours(-1), dotNow) == "loot_ready", "");

        // --- Laborer job latch, job-info event, same-name move-in ---
        feed.CurrentInstanceGuid = "isl5-check-guid";
        // Zoe is first seen with a ready time two hours out.
        feed.OnPacketBatch([EventPacket("LaborerObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 300L, [1] = "Zoe", [2] = "K", [8] = inTwoHours })]);
        // A re-broadcast for the same id without key 8 must not clear the job: the active-job flag
        // and the ready time set by the earlier packet are expected to stay.
        feed.OnPacketBatch([EventPacket("LaborerObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 300L, [1] = "Zoe", [2] = "K" })]); // no key8
        var zoeLatch = feed.PlotsFor("isl5-check-guid").FirstOrDefault(t => t.ObjectId == 300L);
        // Both HasActiveJob and a non-null ReadyAtUtc must survive, not just one of them.
        Check("laborer latch survives a key8-less re-broadcast", zoeLatch is { HasActiveJob: true, ReadyAtUtc: not null }, $"got {zoeLatch}");
        // Ivo arrives without a job, so only the job-info event below can give him one.
        feed.OnPacketBatch([EventPacket("LaborerObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 301L, [1] = "Ivo", [2] = "M" })]);
        // LaborerObjectJobInfo carries key 1 (true), key 2 (the journal item id, 42) and key 5
        // (the ready time in ticks).
        feed.OnPacketBatch([EventPacket("LaborerObjectJobInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 301L, [1] = true, [2] = 42, [5] = inTwoHours })]);
        var jobInfo = feed.PlotsFor("isl5-check-guid").FirstOrDefault(t => t.ObjectId == 301L);
        // The job-info event alone must make the row active, give it a ready time, and set
        // JournalItemId to 42.
        Check("EVENT57 fills reconnect ready fallback", jobInfo is { HasActiveJob: true, ReadyAtUtc: not null } && jobInfo.JournalItemId == 42, $"got {jobInfo}");
        // Same first and last name as object 300 but a new id, 302.
        feed.OnPacketBatch([EventPacket("LaborerObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 302L, [1] = "Zoe", [2] = "K", [8] = inTwoHours })]); // same name, new id
        // Counts by label, so two rows for one name (the old id and the new one) would give 2.
        int zoeCount = feed.PlotsFor("isl5-check-guid").Count(t => t.Label == "Zoe K");
        // Only one "Zoe K" row may remain once a new id shows up under an existing name.
        Check("tier upgrade evicts stale same-name laborer", zoeCount == 1, $"got {zoeCount}");

        // New-objectId laborer: NewBuilding carries tier, position and owner,
        // LaborerObjectInfo carries the job; both link by name.
        feed.CurrentInstanceGuid = "isl8-check-guid";
        // Key 4 is the position as a two-float array, key 11 the owner, keys 13 and 14 the
        // laborer's first and last name, and key 3 the building type that gives tier and
        // profession.
        feed.OnPacketBatch([EventPacket("NewBuilding",
            new System.Collections.Generic.Dictionary<byte, object?>
            {
                [0] = 397L, [3] = "T7_LABOURER_HUNTER", [4] = new[] { 183f, 120f },
                [11] = "ownerplayer01", [13] = "Margery", [14] = "Funtaunce",
            })]);
        // This laborer's id (500) differs from the building's (397), so the two can only be joined
        // by the name pair. Id 500 was also used on isl2, but rows are looked up per island here.
        feed.OnPacketBatch([EventPacket("LaborerObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 500L, [1] = "Margery", [2] = "Funtaunce", [8] = inTwoHours, [10] = "Robin" })]);
        // Looked up by label rather than id, since the result may end up under either id.
        var upgraded = feed.PlotsFor("isl8-check-guid").FirstOrDefault(t => t.Label == "Margery Funtaunce");
        // Position 183,120 from the building and the active job from key 8 must both be on the one
        // row.
        Check("laborer building position links to laborer by name", upgraded is { PosX: 183, PosY: 120, HasActiveJob: true }, $"got {upgraded}");
        // "T7_LABOURER_HUNTER" must become the tier text "T7 Hunter".
        Check("laborer tier + profession from building uname", upgraded?.Tier == "T7 Hunter", $"got {upgraded?.Tier}");
        // No manual owner is set for isl8, so the owner must come from key 11 of the building.
        Check("auto owner from key11 fallback", Owner() == "ownerplayer01", $"got {Owner()}");
        // A manual owner must take priority over the detected one.
        feed.SetOwner("isl8-check-guid", "ManualOwner42");
        Check("manual owner override wins", Owner() == "ManualOwner42", $"got {Owner()}");
        // An empty string clears the override, and the owner must go back to the detected value.
        feed.SetOwner("isl8-check-guid", "");
        Check("clearing override falls back to auto-detect", Owner() == "ownerplayer01", $"got {Owner()}");

        // --- Empty GUID skipped entirely ---
        int countBefore = feed.Islands.Count;
        // Both the GUID and the cluster name are emptied. The GUID stays empty until the
        // non-island section sets a new one.
        feed.CurrentInstanceGuid = "";
        feed.CurrentClusterName = "";
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 700L, [4] = 720000000L, [5] = now })]);
        // A batch with no instance GUID must not create any island, not even an unnamed one.
        Check("empty GUID skipped (no junk bucket)", feed.Islands.Count == countBefore, $"got {feed.Islands.Count} vs {countBefore}");

        // --- Non-island clusters (city/hideout) are ignored ---
        feed.CurrentIsIsland = false;
        // Both a NewBuilding (one with an owner, which on isl3 did set the owner) and a
        // FarmableObjectInfo are sent while the island flag is false.
        feed.CurrentInstanceGuid = "city-not-island";
        feed.OnPacketBatch([EventPacket("NewBuilding",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 1L, [3] = "UNIQUE_FURNITUREITEM_XMAS_PRESENT", [11] = "Someone" })]);
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 999L, [4] = 720000000L, [5] = now })]);
        // Neither packet type may create an island entry for this GUID. The island flag is
        // switched back on right afterwards.
        Check("non-island cluster (city/hideout) not added", feed.Islands.All(s => s.InstanceGuid != "city-not-island"), $"got {feed.Islands.Count(s => s.InstanceGuid == "city-not-island")}");
        // Needed so the sections below record anything at all.
        feed.CurrentIsIsland = true;

        // --- Disabled feed ignores batches ---
        var disabled = new VeldeRo.App.Services.IslandTimersFeed { Enabled = false, CurrentIsIsland = true, CurrentInstanceGuid = "isloff-check-guid" };
        // Enabled is false, so this batch must be ignored. A separate feed instance keeps the
        // shared feed's state as it was.
        disabled.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 300L, [4] = 720000000L, [5] = now })]);
        // The check reads .Count on PlotsFor for a GUID that never received data, so it expects a
        // list there, not null.
        Check("disabled feed ignores batch", disabled.PlotsFor("isloff-check-guid").Count == 0, $"got {disabled.PlotsFor("isloff-check-guid").Count}");

        // --- Multi-mesh grouping: tiles sharing key2 group to one plot ---
        feed.CurrentInstanceGuid = "isl6-check-guid";
        // Tiles 910 and 911 share key 2 value 656 and tile 912 has 659. Key 2 is the house object
        // id that the check expects as PlotKey.
        feed.OnPacketBatch([EventPacket("NewBuilding",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 910L, [2] = 656L, [3] = "T5_FARM_CABBAGE_SEED" })]);
        feed.OnPacketBatch([EventPacket("NewBuilding",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 911L, [2] = 656L, [3] = "T5_FARM_CABBAGE_SEED" })]);
        feed.OnPacketBatch([EventPacket("NewBuilding",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 912L, [2] = 659L, [3] = "T8_FARM_PUMPKIN_SEED" })]);
        // Each of the three tiles then gets its own timing info, so three rows are expected in
        // total.
        foreach (long tileId in new long[] { 910, 911, 912 })
        {
            feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
                new System.Collections.Generic.Dictionary<byte, object?> { [0] = tileId, [4] = 720000000L, [5] = now })]);
        }
        // Filters to the three ids so that other rows on the island, if any, cannot change the
        // result.
        var gtiles = feed.PlotsFor("isl6-check-guid").Where(t => t.ObjectId is >= 910 and <= 912).ToList();
        // There must be three rows (one per tile), 910 and 911 must share PlotKey 656, and 912
        // must have 659, giving two plot groups.
        Check("tiles group by houseObjectId (key2), two plots", gtiles.Count == 3 && gtiles.Where(t => t.ObjectId is 910 or 911).All(t => t.PlotKey == 656) && gtiles.First(t => t.ObjectId == 912).PlotKey == 659, $"got {string.Join(",", gtiles.Select(t => $"{t.ObjectId}:{t.PlotKey}"))}");

        // --- GUID suffix -> area type + guild flag ---
        Check("ParseClusterType guild forest", VeldeRo.App.Services.IslandTimersFeed.ParseClusterType("ISLAND-GUILD-FOREST-0001a") == ("Forest", true), "");
        // For example "ISLAND-PLAYER-HIGHLAND-0003f" must give ("Highland", false): the third
        // segment becomes the area name, and the second segment decides the guild flag.
        Check("ParseClusterType player highland", VeldeRo.App.Services.IslandTimersFeed.ParseClusterType("ISLAND-PLAYER-HIGHLAND-0003f") == ("Highland", false), "");
        // A GUID not in the ISLAND-... form must give (null, false).
        Check("ParseClusterType non-island -> none", VeldeRo.App.Services.IslandTimersFeed.ParseClusterType("BLACKBANK-3005") == (null, false), "");

        // --- World->slot mapping + variant picker + alt-slot rule ---
        Check("world->slot projects onto nearest slot", VeldeRo.App.Services.IslandLayout.PlayerStandard.WorldToNearestSlot(155.3f, 75.4f, false) == 1, $"got {VeldeRo.App.Services.IslandLayout.PlayerStandard.WorldToNearestSlot(155.3f, 75.4f, false)}");
        // A point far off the map must return null instead of the nearest slot.
        Check("world->slot off-grid -> null", VeldeRo.App.Services.IslandLayout.PlayerStandard.WorldToNearestSlot(99999f, 99999f, false) is null, "");
        // The third argument limits the search to large slots. The check only requires the result
        // not to be slot 17 or 18, the slots this test treats as small.
        var largeSlot = VeldeRo.App.Services.IslandLayout.PlayerStandard.WorldToNearestSlot(139.9f, 110.2f, true);
        Check("largeOnly never returns a small slot", largeSlot is { } ss && ss != 17 && ss != 18, $"got {VeldeRo.App.Services.IslandLayout.PlayerStandard.WorldToNearestSlot(139.9f, 110.2f, true)}");
        // IslandLayout.For takes the area name and the guild flag: guild islands get no layout,
        // "Mists" gets "player-mists", and other player areas such as "Highland" fall back to
        // "player-standard".
        Check("layout select: guild none, mists variant, standard else", VeldeRo.App.Services.IslandLayout.For("Forest", true) == null && VeldeRo.App.Services.IslandLayout.For("Mists", false)?.Id == "player-mists" && VeldeRo.App.Services.IslandLayout.For("Highland", false)?.Id == "player-standard", "");

        // Slot 17 is the slot whose position depends on whether slot 2 is occupied.
        var slot17 = VeldeRo.App.Services.IslandLayout.PlayerStandard.Slots.First(s => s.Index == 17);
        var emptyOccupied = new System.Collections.Generic.HashSet<int>();
        var fullSmall = new System.Collections.Generic.HashSet<int> { 2 };
        // With no occupied slots, slot 17 must sit at its base position (312, 510).
        Check("alt: slot 17 stays at base when slot 2 empty", VeldeRo.App.Services.IslandLayout.EffectivePosition(slot17, emptyOccupied) is (312, 510), $"got {VeldeRo.App.Services.IslandLayout.EffectivePosition(slot17, emptyOccupied)}");
        // With slot 2 occupied, slot 17 must move to its alternative position (311, 567).
        Check("alt: slot 17 shifts to alt when slot 2 occupied", VeldeRo.App.Services.IslandLayout.EffectivePosition(slot17, fullSmall) is (311, 567), $"got {VeldeRo.App.Services.IslandLayout.EffectivePosition(slot17, fullSmall)}");

        // --- Per-island biome from the cluster type suffix ---
        feed.CurrentInstanceGuid = "isl7-check-guid";
        // From here on every island created takes its biome from this value, since nothing later
        // resets it.
        feed.CurrentClusterType = "ISLAND-PLAYER-SWAMP-0002f";
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 920L, [4] = 720000000L, [5] = now })]);
        // The suffix "ISLAND-PLAYER-SWAMP-0002f" must give Biome "Swamp" on the summary of the
        // island created after it was set.
        Check("biome on island summary", feed.Islands.FirstOrDefault(s => s.InstanceGuid == "isl7-check-guid")?.Biome == "Swamp", $"got {feed.Islands.FirstOrDefault(s => s.InstanceGuid == "isl7-check-guid")?.Biome}");

        // --- Ready batches: three laborers ready in ~16h, one in ~22h
        //     => first ready ~16h, next ~22h, with 1 straggler. ---
        feed.CurrentInstanceGuid = "isl-batch-guid";
        // Two ready times spaced six hours apart are enough to tell the first group from the
        // second.
        long inSixteenHours = DateTime.UtcNow.AddHours(16).Ticks;
        long inTwentyTwoHours = DateTime.UtcNow.AddHours(22).Ticks;
        // All four laborers arrive in one batch. Three share the 16h time and one has 22h.
        feed.OnPacketBatch(new[]
        {
            EventPacket("LaborerObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 1001L, [1] = "A", [2] = "A", [8] = inSixteenHours }),
            EventPacket("LaborerObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 1002L, [1] = "B", [2] = "B", [8] = inSixteenHours }),
            EventPacket("LaborerObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 1003L, [1] = "C", [2] = "C", [8] = inSixteenHours }),
            EventPacket("LaborerObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 1004L, [1] = "D", [2] = "D", [8] = inTwentyTwoHours }),
        });
        var bSum = feed.Islands.First(s => s.InstanceGuid == "isl-batch-guid");
        // NextReadyUtc must be the earliest group (about 16h out, within 5 minutes), not the later
        // 22h laborer.
        Check("first ready = soonest batch (~16h), not the late stragglers", bSum.NextReadyUtc is { } b1 && Math.Abs((b1 - DateTime.UtcNow.AddHours(16)).TotalMinutes) < 5, $"got {bSum.NextReadyUtc:o}");
        // NextReady2Utc must be the second group (about 22h out), and LaterReadyCount must be 1,
        // the single laborer in that second group.
        Check("secondary ready = next batch (~22h) + straggler count", bSum.NextReady2Utc is { } b2 && Math.Abs((b2 - DateTime.UtcNow.AddHours(22)).TotalMinutes) < 5 && bSum.LaterReadyCount == 1, $"got {bSum.NextReady2Utc:o} later={bSum.LaterReadyCount}");

        // --- Entry prune: crop and building shed, laborers + journals kept ---
        var pruneRec = new VeldeRo.App.Services.IslandRecord { InstanceGuid = "prune-check" };
        var pruneNow = DateTime.UtcNow;
        // Plots is keyed by object id. The crop entry is expected to be removed even though its
        // ready time is still in the future.
        pruneRec.Plots[1] = new VeldeRo.App.Services.IslandTimer(1, VeldeRo.App.Services.IslandTimerKind.Crop, "Carrot", "", pruneNow.AddHours(5), pruneNow); // crop → pruned
        pruneRec.Plots[2] = new VeldeRo.App.Services.IslandTimer(2, VeldeRo.App.Services.IslandTimerKind.Laborer, "Fut Ure", "", pruneNow.AddHours(16), pruneNow) { HasActiveJob = true }; // laborer → kept
        pruneRec.Plots[3] = new VeldeRo.App.Services.IslandTimer(3, VeldeRo.App.Services.IslandTimerKind.Laborer, "Past Due", "", pruneNow.AddHours(-3), pruneNow) { HasActiveJob = true }; // laborer → kept
        // A laborer with no ready time is also expected to be kept.
        pruneRec.Plots[4] = new VeldeRo.App.Services.IslandTimer(4, VeldeRo.App.Services.IslandTimerKind.Laborer, "Idle Home", "", null, pruneNow); // idle laborer → kept
        pruneRec.Plots[5] = new VeldeRo.App.Services.IslandTimer(5, VeldeRo.App.Services.IslandTimerKind.Building, "Farm building", "", null, pruneNow); // building → pruned
        // The journal entry uses key -1 while its ObjectId is 0, so the check looks it up by key
        // -1.
        pruneRec.Plots[-1] = new VeldeRo.App.Services.IslandTimer(0, VeldeRo.App.Services.IslandTimerKind.Journal, "Journal full", "", null, pruneNow); // journal → kept
        // Returns how many entries were removed. It changes pruneRec.Plots in place, which the
        // check then reads.
        var pruned = VeldeRo.App.Services.IslandTimersFeed.PruneRestoredPlotsOnEntry(pruneRec);
        // Two entries removed (crop and building) and four kept: keys 2, 3, 4 and -1.
        Check("entry prune keeps ALL laborers + journals, sheds only crop/pasture/building", pruned == 2 && pruneRec.Plots.Count == 4 && pruneRec.Plots.ContainsKey(2) && pruneRec.Plots.ContainsKey(3) && pruneRec.Plots.ContainsKey(4) && pruneRec.Plots.ContainsKey(-1), $"got keys [{string.Join(",", pruneRec.Plots.Keys.OrderBy(k => k))}] removed={pruned}");

        // --- Roster: 25 laborers whose jobs already ended ---
        feed.CurrentInstanceGuid = "isl-roster-guid";
        // The key 8 values are an hour in the past, so every laborer starts with a job that has
        // already ended.
        long rosterStart = DateTime.UtcNow.AddHours(-1).Ticks;
        long rosterEnd = DateTime.UtcNow.AddHours(22).Ticks;
        var rosterPackets = new System.Collections.Generic.List<VeldeRo.App.Services.CapturedPacket>();
        for (int i = 0; i < 25; i++)
        {
            // Names are "Lab" plus the index, giving labels "Lab 0" to "Lab 24" and 25 different
            // name pairs.
            rosterPackets.Add(EventPacket("LaborerObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 2000L + i, [1] = "Lab", [2] = i.ToString(), [8] = rosterStart }));
        }
        // One batch of 25 packets, all for the same island.
        feed.OnPacketBatch(rosterPackets);
        int rosterOnJob = feed.PlotsFor("isl-roster-guid").Count(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer);
        // A key 8 time in the past must still mark the job as active and give a ready time at or
        // before now, which is the loot-ready state.
        Check("full roster of 25 laborers captured (all loot-ready)", rosterOnJob == 25 && feed.PlotsFor("isl-roster-guid").Where(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer).All(t => t.HasActiveJob && t.ReadyAtUtc <= DateTime.UtcNow), $"got {rosterOnJob}");
        // Three of them get new jobs; the rest stay loot-ready.
        feed.OnPacketBatch(new[]
        {
            EventPacket("LaborerObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 2000L, [1] = "Lab", [2] = "0", [8] = rosterEnd }),
            EventPacket("LaborerObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 2001L, [1] = "Lab", [2] = "1", [8] = rosterEnd }),
            EventPacket("LaborerObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 2002L, [1] = "Lab", [2] = "2", [8] = rosterEnd }),
        });
        // Only three laborers were re-sent, so any replacement of the whole roster would drop this
        // count to 3.
        int rosterAfter = feed.PlotsFor("isl-roster-guid").Count(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer);
        // Rows with a future ready time are the three that got the 22h time.
        int handled = feed.PlotsFor("isl-roster-guid").Count(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer && t.ReadyAtUtc > DateTime.UtcNow);
        // The other 22 must still have an active job with a ready time in the past.
        int lootReady = feed.PlotsFor("isl-roster-guid").Count(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer && t.HasActiveJob && t.ReadyAtUtc <= DateTime.UtcNow);
        Check("roster STAYS at 25 after only 3 re-broadcast (no wholesale replace)", rosterAfter == 25, $"got {rosterAfter}");
        Check("the 3 handled flip to on-job, the other 22 keep loot-ready", handled == 3 && lootReady == 22, $"onJob={handled} loot={lootReady}");
        // A re-send under a new objectId dedups by name.
        feed.OnPacketBatch([EventPacket("LaborerObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 9002L, [1] = "Lab", [2] = "2", [8] = rosterEnd })]);
        // Object 9002 carries the name pair of "Lab 2", which already exists under id 2002.
        int rosterAfter2 = feed.PlotsFor("isl-roster-guid").Count(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer);
        int lab2Count = feed.PlotsFor("isl-roster-guid").Count(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer && t.Label == "Lab 2");
        // Both the roster size (25) and the single "Lab 2" row are required.
        Check("re-send with a NEW objectId dedups by name (roster still 25, one 'Lab 2')", rosterAfter2 == 25 && lab2Count == 1, $"roster={rosterAfter2} lab2={lab2Count}");
        // Persistence round-trip.
        var rRec = new VeldeRo.App.Services.IslandRecord { InstanceGuid = "isl-roster-guid", Tracked = true };
        // Copies every plot from the feed into a new record keyed by ObjectId, mirroring how Plots
        // is keyed elsewhere.
        foreach (var pl in feed.PlotsFor("isl-roster-guid")) rRec.Plots[pl.ObjectId] = pl;
        // Uses System.Text.Json with default options, so IslandRecord and IslandTimer must
        // round-trip without custom settings.
        var viaJson = System.Text.Json.JsonSerializer.Deserialize<VeldeRo.App.Services.IslandRecord>(System.Text.Json.JsonSerializer.Serialize(rRec));
        // A null result from Deserialize becomes -1, which can never match 25, so it shows up as a
        // failure.
        int rRestored = viaJson?.Plots.Values.Count(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer) ?? -1;
        Check("persistence round-trip keeps all 25 laborers", rRestored == 25, $"got {rRestored}");

        // --- Replacement: a new laborer building at an occupied position
        //     evicts the laborer that lived there, others stay. ---
        feed.CurrentInstanceGuid = "isl-replace-guid";
        // Alan's building sits at 300,300 and Cara's at 320,300. The LaborerObjectInfo ids differ
        // from the building ids and join by name.
        feed.OnPacketBatch([EventPacket("NewBuilding",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 40L, [3] = "T5_LABOURER_TOOLMAKER", [4] = new[] { 300f, 300f }, [13] = "Alan", [14] = "A" })]);
        feed.OnPacketBatch([EventPacket("LaborerObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 4000L, [1] = "Alan", [2] = "A", [8] = rosterEnd })]);
        feed.OnPacketBatch([EventPacket("NewBuilding",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 41L, [3] = "T5_LABOURER_TOOLMAKER", [4] = new[] { 320f, 300f }, [13] = "Cara", [14] = "C" })]);
        feed.OnPacketBatch([EventPacket("LaborerObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 4001L, [1] = "Cara", [2] = "C", [8] = rosterEnd })]);
        // Taken before the replacement, to confirm both laborers exist first.
        int replaceCountBefore = feed.PlotsFor("isl-replace-guid").Count(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer);
        // Bob's building uses Alan's exact position, 300,300.
        feed.OnPacketBatch([EventPacket("NewBuilding",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 42L, [3] = "T6_LABOURER_MAGE", [4] = new[] { 300f, 300f }, [13] = "Bob", [14] = "B" })]);
        feed.OnPacketBatch([EventPacket("LaborerObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 4002L, [1] = "Bob", [2] = "B", [8] = rosterEnd })]);
        // Sorted only to make the printed detail stable. The check itself tests membership.
        var replaceLabels = feed.PlotsFor("isl-replace-guid").Where(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer).Select(t => t.Label).OrderBy(x => x).ToList();
        // Alan must be gone, Bob and Cara present, and the count back at 2.
        Check("replacement at same plot evicts the replaced laborer, keeps the rest", replaceCountBefore == 2 && replaceLabels.Count == 2 && replaceLabels.Contains("Bob B") && replaceLabels.Contains("Cara C") && !replaceLabels.Contains("Alan A"), $"got [{string.Join(",", replaceLabels)}]");

        // --- Single batch: no secondary ready ---
        feed.CurrentInstanceGuid = "isl-onebatch-guid";
        // Both laborers share the same ready time, so there is only one group.
        feed.OnPacketBatch(new VeldeRo.App.Services.CapturedPacket[]
        {
            EventPacket("LaborerObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 1101L, [1] = "E", [2] = "E", [8] = inSixteenHours }),
            EventPacket("LaborerObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 1102L, [1] = "F", [2] = "F", [8] = inSixteenHours }),
        });
        var oSum = feed.Islands.First(s => s.InstanceGuid == "isl-onebatch-guid");
        // With a single group there must be no second ready time and a later count of 0.
        Check("one batch -> no secondary ready", oSum.NextReady2Utc is null && oSum.LaterReadyCount == 0, $"got {oSum.NextReady2Utc:o} later={oSum.LaterReadyCount}");

        // --- Freshly planted seed stays a Crop without a ready time ---
        feed.CurrentInstanceGuid = "isl-fresh-guid";
        // Key 13 is long.MinValue, and every array key from 6 to 11 is empty, so no timing source
        // has a usable value.
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?>
            {
                [0] = 111L, [5] = DateTime.UtcNow.Ticks, [12] = 1,
                [6] = System.Array.Empty<int>(), [7] = System.Array.Empty<int>(), [8] = System.Array.Empty<int>(),
                [9] = System.Array.Empty<int>(), [10] = System.Array.Empty<int>(), [11] = System.Array.Empty<int>(),
                [13] = long.MinValue,
            })]);
        var fresh = feed.PlotsFor("isl-fresh-guid").FirstOrDefault(t => t.ObjectId == 111);
        // Must stay a Crop with a null ready time, not one made up from the key 5 timestamp or the
        // minimum key 13 value.
        Check("freshly-planted seed -> Crop with no fabricated ready time", fresh is { Kind: VeldeRo.App.Services.IslandTimerKind.Crop, ReadyAtUtc: null }, $"got {fresh}");

        // --- Island re-entry must not double crop tiles nor lose the laborer ---
        feed.CurrentIsIsland = true;
        feed.CurrentInstanceGuid = "isl-reenter-guid";
        var e1 = new System.Collections.Generic.List<VeldeRo.App.Services.CapturedPacket>();
        // Nine tiles share key 2 value 700, and each gets a seed building plus timing info.
        for (int k = 0; k < 9; k++)
        {
            e1.Add(EventPacket("NewBuilding", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 5000L + k, [2] = 700L, [3] = "T5_FARM_CABBAGE_SEED" }));
            e1.Add(EventPacket("FarmableObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 5000L + k, [4] = 720000000L, [5] = now }));
        }
        // Building 5100 and laborer 5101 join by the name pair.
        e1.Add(EventPacket("NewBuilding", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 5100L, [3] = "T6_LABOURER_MAGE", [4] = new[] { 250f, 250f }, [13] = "Perm", [14] = "Anent" }));
        e1.Add(EventPacket("LaborerObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 5101L, [1] = "Perm", [2] = "Anent", [8] = inTwoHours }));
        feed.OnPacketBatch(e1);
        int e1Crops = feed.PlotsFor("isl-reenter-guid").Count(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Crop);
        int e1Laborers = feed.PlotsFor("isl-reenter-guid").Count(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer);
        // The first visit sets the baseline: 9 crop rows and 1 laborer row.
        Check("re-entry entry 1: 9 crop tiles + 1 laborer", e1Crops == 9 && e1Laborers == 1, $"crops={e1Crops} labor={e1Laborers}");

        // Leave to a non-island cluster, then re-enter with new tile ids.
        feed.CurrentIsIsland = false;
        // A packet under a non-island cluster in between stands for leaving the island.
        feed.CurrentInstanceGuid = "city-between-guid";
        feed.OnPacketBatch([EventPacket("NewBuilding", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 1L, [3] = "UNIQUE_FURNITUREITEM_XMAS", [11] = "x" })]);
        feed.CurrentIsIsland = true;
        feed.CurrentInstanceGuid = "isl-reenter-guid";
        var e2 = new System.Collections.Generic.List<VeldeRo.App.Services.CapturedPacket>();
        // Same house id (700) and crop, but new tile ids 5200 to 5208.
        for (int k = 0; k < 9; k++)
        {
            e2.Add(EventPacket("NewBuilding", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 5200L + k, [2] = 700L, [3] = "T5_FARM_CABBAGE_SEED" }));
            e2.Add(EventPacket("FarmableObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 5200L + k, [4] = 720000000L, [5] = now }));
        }
        feed.OnPacketBatch(e2);
        int e2Crops = feed.PlotsFor("isl-reenter-guid").Count(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Crop);
        int e2Laborers = feed.PlotsFor("isl-reenter-guid").Count(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer);
        // The counts must match the first visit: 9 crops (not 18) and 1 laborer. The laborer is
        // not re-sent on this visit.
        Check("re-entry: still 9 crop tiles (not 18), laborer survives untouched", e2Crops == 9 && e2Laborers == 1, $"crops={e2Crops} labor={e2Laborers}");

        // Tier upgrade: the same laborer under a NEW objectId inherits the
        // tier, job state, estimate and map slot.
        feed.CurrentInstanceGuid = "isl-upgrade-guid";
        feed.OnPacketBatch(new VeldeRo.App.Services.CapturedPacket[]
        {
            EventPacket("NewBuilding", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 70L, [3] = "T4_LABOURER_MAGE", [4] = new[] { 500f, 500f }, [13] = "Up", [14] = "Grade" }),
            EventPacket("LaborerObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 7000L, [1] = "Up", [2] = "Grade", [8] = rosterEnd }),
        });
        // Captured before the re-send so its ReadyAtUtc can be compared afterwards.
        var cur = feed.PlotsFor("isl-upgrade-guid").First(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer);
        // The new id 9500 has the same name pair and no key 8.
        feed.OnPacketBatch([EventPacket("LaborerObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 9500L, [1] = "Up", [2] = "Grade" })]);
        var upRows = feed.PlotsFor("isl-upgrade-guid").Where(t => t.Kind == VeldeRo.App.Services.IslandTimerKind.Laborer).ToList();
        var upgradedRow = upRows.FirstOrDefault();
        // Exactly one laborer row must remain, with tier "T4 Mage", the active job, PosX 500 from
        // building 70, and a ready time equal to the one captured before the re-send.
        Check("tier upgrade (new objectId) carries tier + map slot + job onto the new row, no duplicate", upRows.Count == 1 && upgradedRow is { Tier: "T4 Mage", HasActiveJob: true, PosX: 500 } && upgradedRow.ReadyAtUtc == cur.ReadyAtUtc, $"count={upRows.Count} tier={upgradedRow?.Tier} job={upgradedRow?.HasActiveJob} pos={upgradedRow?.PosX}");

        // --- Feed level in key12 without key1 classifies as Pasture ---
        feed.CurrentInstanceGuid = "isl-pasture-guid";
        // Keys 5 and 12 only, with key 12 as the float 0.5. The fresh-seed case above sent key 12
        // as the int 1 together with empty arrays and was expected to stay a Crop.
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 222L, [5] = DateTime.UtcNow.Ticks, [12] = 0.5f })]);
        // Looked up by id on its own island, so other rows cannot affect it.
        var pas = feed.PlotsFor("isl-pasture-guid").FirstOrDefault(t => t.ObjectId == 222L);
        // Only the kind is checked, not the ready time.
        Check("array-form animal (feed level, no key1) classifies as Pasture not Crop", pas is { Kind: VeldeRo.App.Services.IslandTimerKind.Pasture }, $"got {pas?.Kind}");

        // --- Focus mark from BoostFarmable (key3) ---
        feed.CurrentInstanceGuid = "isl-focus-guid";
        // A seed building and its timing info for tile 858, so the tile exists before it is
        // boosted.
        feed.OnPacketBatch(new[]
        {
            EventPacket("NewBuilding", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 858L, [2] = 800L, [3] = "T5_FARM_CABBAGE_SEED" }),
            EventPacket("FarmableObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 858L, [4] = 720000000L, [5] = now }),
        });
        // Key 3 names the target tile (858). Key 0 (424242) is a different id, so the target is
        // not found through key 0.
        feed.OnPacketBatch([EventPacket("BoostFarmable",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 424242L, [3] = 858L, [6] = now })]);
        // The tile referred to by key 3 must be marked Focused.
        Check("BoostFarmable marks the target seed Focused", feed.PlotsFor("isl-focus-guid").FirstOrDefault(t => t.ObjectId == 858L)?.Focused == true, $"got {feed.PlotsFor("isl-focus-guid").FirstOrDefault(t => t.ObjectId == 858L)?.Focused}");
        // Focus survives a same-id re-broadcast.
        feed.OnPacketBatch([EventPacket("FarmableObjectInfo",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 858L, [4] = 720000000L, [5] = now })]);
        // A FarmableObjectInfo for the same id must not reset the focus flag.
        Check("focus survives a same-id 201 re-broadcast", feed.PlotsFor("isl-focus-guid").FirstOrDefault(t => t.ObjectId == 858L)?.Focused == true, "");
        // Harvest: the request names the tile, the matching response (same
        // key255 code) carries the items and counts.
        feed.OnPacketBatch([RequestPacket("FarmableHarvest",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 858L, [255] = 7 })]);
        // The response has no tile id. Key 0 lists item names and key 1 the counts at matching
        // positions, and it is paired with the request by key 255 being 7.
        feed.OnPacketBatch([ResponsePacket("FarmableHarvest",
            new System.Collections.Generic.Dictionary<byte, object?>
            {
                [0] = new[] { "T5_FARM_CABBAGE_SEED", "T5_CABBAGE", "T1_WORM" },
                [1] = new[] { 1, 14, 2 },
                [255] = 7,
            })]);
        // After a harvest the tile row is expected to be removed until a new seed is planted.
        Check("harvest empties the tile (removed until replanted)", feed.PlotsFor("isl-focus-guid").All(t => t.ObjectId != 858L), "");
        Check("harvest clears the focus flag (no focused tile remains)", feed.PlotsFor("isl-focus-guid").Count(t => t.Focused) == 0, "");
        // The newest record is expected last in HarvestsFor's order.
        var lastHarvest = feed.HarvestsFor("isl-focus-guid").LastOrDefault();
        // The recorded item and count arrays must keep the response's order: seed 1, cabbage 14,
        // worm 2.
        Check("harvest yield recorded (seed + 14 cabbage + 2 worms)", lastHarvest is { ObjectId: 858L, Items: { } items, Counts: { } counts }
            && items.SequenceEqual(new[] { "T5_FARM_CABBAGE_SEED", "T5_CABBAGE", "T1_WORM" })
            && counts.SequenceEqual(new[] { 1, 14, 2 }), $"got {(lastHarvest is not null ? string.Join(",", lastHarvest.Items.Zip(lastHarvest.Counts, (a, b) => $"{a}:{b}")) : "null")}");
        // Taken before the stray response, for comparison.
        int harvestCount = feed.HarvestsFor("isl-focus-guid").Count;
        // Code 99 has no matching request, so no harvest record may be added.
        feed.OnPacketBatch([ResponsePacket("FarmableHarvest",
            new System.Collections.Generic.Dictionary<byte, object?>
            {
                [0] = new[] { "T5_CABBAGE" }, [1] = new[] { 8 }, [255] = 99, // no matching request -> ignored
            })]);
        Check("stray harvest response (no matching request) is ignored", feed.HarvestsFor("isl-focus-guid").Count == harvestCount, $"got {feed.HarvestsFor("isl-focus-guid").Count} vs {harvestCount}");
        // The tuples are in a different order from the packet and the check only tests for
        // substrings, so the output order of the parts is not pinned.
        var summary = VeldeRo.App.Services.IslandTimersFeed.FormatHarvestSummary(new[] { ("T5_CABBAGE", 14), ("T5_FARM_CABBAGE_SEED", 1), ("T1_WORM", 2) });
        // The returned text must start with "last harvest:" and contain "14 cabbage", "seed back"
        // for the seed item, and "2 worms" (pluralised for 2).
        Check("harvest summary formats the yield", summary.StartsWith("last harvest:") && summary.Contains("14 cabbage") && summary.Contains("seed back") && summary.Contains("2 worms"), $"got '{summary}'");

        // The focus mark survives leaving the island and re-applies to a
        // replant of the same crop at the same position.
        feed.CurrentIsIsland = true;
        // Tile 6000 has an explicit position of 155,75 in key 4, which the focus mark is saved
        // against.
        feed.CurrentInstanceGuid = "isl-focuspos-guid";
        feed.OnPacketBatch(new[]
        {
            EventPacket("NewBuilding", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 6000L, [2] = 900L, [3] = "T5_FARM_CABBAGE_SEED", [4] = new[] { 155f, 75f } }),
            EventPacket("FarmableObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 6000L, [4] = 720000000L, [5] = now }),
        });
        feed.OnPacketBatch([EventPacket("BoostFarmable",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 424242L, [3] = 6000L, [6] = now })]);
        // Uses FindTimer, which reads only this island's plots.
        Check("focus-pos: positioned tile focused on entry (mark recorded)", FindTimer(6000L) is { Focused: true }, $"got {FindTimer(6000L)?.Focused}");
        feed.CurrentIsIsland = false;
        // Entering a city cluster between visits stands for leaving the island.
        feed.CurrentInstanceGuid = "city-pf-guid";
        feed.OnPacketBatch([EventPacket("NewBuilding",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 1L, [3] = "UNIQUE_FURNITUREITEM_X", [11] = "x" })]);
        feed.CurrentIsIsland = true;
        feed.CurrentInstanceGuid = "isl-focuspos-guid";
        // On the second visit the tile has a new id (6001) and a position that is off by 0.3 and
        // 0.2, so a mark found by position has to accept small differences.
        feed.OnPacketBatch(new[]
        {
            EventPacket("NewBuilding", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 6001L, [2] = 900L, [3] = "T5_FARM_CABBAGE_SEED", [4] = new[] { 155.3f, 74.8f } }),
            EventPacket("FarmableObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 6001L, [4] = 720000000L, [5] = now }),
        });
        // The new tile must be focused and the old id 6000 must be gone, so the focus was carried
        // over rather than kept by the old row.
        Check("focus-pos: re-entry re-applies Focused at same position (new objectId)", FindTimer(6001L)?.Focused == true && FindTimer(6000L) is null, $"got 6001={FindTimer(6001L)?.Focused} 6000={(FindTimer(6000L) is null ? "gone" : "present")}");
        // Harvest clears the mark.
        feed.OnPacketBatch([RequestPacket("FarmableHarvest",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 6001L, [255] = 3 })]);
        feed.OnPacketBatch([ResponsePacket("FarmableHarvest",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = new[] { "T5_CABBAGE" }, [1] = new[] { 9 }, [255] = 3 })]);
        // The harvest removes tile 6001, and with it the saved focus mark is expected to be
        // cleared.
        Check("focus-pos: harvest empties the focused tile", FindTimer(6001L) is null, "");
        // Next entry at the same position: no mark, no focus.
        feed.CurrentIsIsland = false;
        // A third visit, again through a city cluster.
        feed.CurrentInstanceGuid = "city-pf-guid2";
        feed.OnPacketBatch([EventPacket("NewBuilding",
            new System.Collections.Generic.Dictionary<byte, object?> { [0] = 1L, [3] = "UNIQUE_FURNITUREITEM_X", [11] = "x" })]);
        feed.CurrentIsIsland = true;
        feed.CurrentInstanceGuid = "isl-focuspos-guid";
        feed.OnPacketBatch(new[]
        {
            EventPacket("NewBuilding", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 6002L, [2] = 900L, [3] = "T5_FARM_CABBAGE_SEED", [4] = new[] { 155f, 75f } }),
            EventPacket("FarmableObjectInfo", new System.Collections.Generic.Dictionary<byte, object?> { [0] = 6002L, [4] = 720000000L, [5] = now }),
        });
        // The replant at 155,75 must exist but not be focused, which shows the harvest removed the
        // saved mark.
        Check("focus-pos: harvest cleared the mark (no re-apply on next entry)", FindTimer(6002L) is { Focused: false }, $"got {FindTimer(6002L)?.Focused}");
        // Mark expiry, position epsilon and crop match.
        var pr = new VeldeRo.App.Services.IslandRecord { InstanceGuid = "focus-exp" };
        // The mark is 23 hours old.
        VeldeRo.App.Services.IslandTimersFeed.AddFocusMark(pr, 10f, 20f, "T5_FARM_CABBAGE_SEED", DateTime.UtcNow.AddHours(-23));
        // ReapplyFocus must return false and also remove the expired mark, leaving zero marks.
        Check("focus-pos: expired (>22h) mark does not re-apply and is pruned", !VeldeRo.App.Services.IslandTimersFeed.ReapplyFocus(pr, 10f, 20f, "T5_FARM_CABBAGE_SEED", DateTime.UtcNow) && pr.Focuses.Count == 0, $"got count={pr.Focuses.Count}");
        // A new mark is added at the current time.
        VeldeRo.App.Services.IslandTimersFeed.AddFocusMark(pr, 10f, 20f, "T5_FARM_CABBAGE_SEED", DateTime.UtcNow);
        // Offsets of 0.4 on each axis must still count as the same position.
        Check("focus-pos: fresh mark re-applies within epsilon", VeldeRo.App.Services.IslandTimersFeed.ReapplyFocus(pr, 10.4f, 20.4f, "T5_FARM_CABBAGE_SEED", DateTime.UtcNow), "");
        // A different crop at the same position must not match, and the mark must be removed,
        // leaving zero.
        Check("focus-pos: different-crop replant does not re-apply and is pruned", !VeldeRo.App.Services.IslandTimersFeed.ReapplyFocus(pr, 10f, 20f, "T8_FARM_PUMPKIN_SEED", DateTime.UtcNow) && pr.Focuses.Count == 0, $"got count={pr.Focuses.Count}");
        // An animal's longer cycle keeps its mark live at 30h.
        var pr2 = new VeldeRo.App.Services.IslandRecord { InstanceGuid = "focus-ox" };
        // The same 30-hour age would be past the 22h crop limit used above. For this
        // "T8_FARM_OX_ANIMAL" item the check expects a 52h cycle.
        VeldeRo.App.Services.IslandTimersFeed.AddFocusMark(pr2, 5f, 5f, "T8_FARM_OX_ANIMAL", DateTime.UtcNow.AddHours(-30));
        // Expects true, so the limit depends on the item type and not on one fixed age.
        Check("focus-pos: 52h cycle keeps an Ox mark live at 30h", VeldeRo.App.Services.IslandTimersFeed.ReapplyFocus(pr2, 5f, 5f, "T8_FARM_OX_ANIMAL", DateTime.UtcNow), "");

        // Always printed, after any FAIL lines, as a one-line summary of the whole run.
        Console.WriteLine(pass ? "island-timers-check: ALL PASS" : "island-timers-check: FAILED");
        // 0 is success and 1 is failure, matching the usual exit-code meaning.
        return pass ? 0 : 1;

        // Local functions may be declared after the return statement and still be called above it.
        // This one captures feed and reads only the isl1 island's plots.
        VeldeRo.App.Services.IslandTimer? GetById(long id) =>
            feed.PlotsFor("isl1-check-guid").FirstOrDefault(t => t.ObjectId == id);

        // Returns null if isl8 is missing, so a missing island shows up as a failed owner check
        // rather than an exception.
        string? Owner() =>
            feed.Islands.FirstOrDefault(s => s.InstanceGuid == "isl8-check-guid")?.Owner;

        // Returns null once a tile has been harvested and removed, which the focus-position checks
        // use to confirm a tile is gone.
        VeldeRo.App.Services.IslandTimer? FindTimer(long id) =>
            feed.PlotsFor("isl-focuspos-guid").FirstOrDefault(t => t.ObjectId == id);
    }
}
