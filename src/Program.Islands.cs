/*
 * Checks the wallet, recap, cluster, island-timer and character-sighting receivers, and the
 * Islands screen's view models, against hand-built packets and records. Each result goes into the
 * shared `a` state, passed by ref to `Check`. Only the cluster section wires two receivers
 * together: it mirrors the shell, with `ClusterTracker.Changed` pushing the location into the
 * timer feed and every batch fed to the tracker first. Everything else is built fresh per section.
 * The method prints an overall verdict and returns 0 or 1 as the exit code.
 */
using System;
using System.Linq;
using VeldeRo.App.Services;
using VeldeRo.App.ViewModels;

namespace VeldeRo.App;

partial class Program
{
    // Hidden maintenance mode: `--islands-check` runs the receivers of the island-adjacent
    // packets (wallet silver, might and favor, character sightings) and the Islands screen's view
    // models over hand-built data, offline, writing nothing to the data folder.
    static int IslandsCheck()
    {
        var a = new IslandsCheckState { pass = true };
        // `t0` is a fixed time for packet times. `now` is the real clock, used where timers and
        // countdowns are measured against the present.
        var t0 = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var now = DateTime.UtcNow;

        // --- wallet silver (balance x 10^4): the later capture wins, whatever the arrival order ---
        var wallet = new AssetOverviewFeed(persist: false);
        // The newer capture (1234, at +1 min) arrives before the older one (999, at t0). The
        // balance must not go back to 999.
        wallet.OnPacketBatch([Packet("UpdateMoney", t0.AddMinutes(1), UpdateMoneyMsg(1234)), Packet("UpdateMoney", t0, UpdateMoneyMsg(999))]);
        Check("balance message -> wallet silver / 10^4, later capture wins", wallet.Liquid == new WalletSilver(1234, t0.AddMinutes(1)), $"got {wallet.Liquid}", ref a);
        wallet.OnPacketBatch([Packet("AddSilver", t0.AddMinutes(2), AddSilverMsg(1500))]);
        Check("AddSilver push -> wallet silver / 10^4", wallet.Liquid == new WalletSilver(1500, t0.AddMinutes(2)), $"got {wallet.Liquid}", ref a);
        wallet.OnPacketBatch([Packet("SilverMessageReceived", t0.AddMinutes(3), ReceivedArrayMsg(1750))]);
        Check("silver message received -> element 1 / 10^4", wallet.Liquid == new WalletSilver(1750, t0.AddMinutes(3)), $"got {wallet.Liquid}", ref a);

        // --- session recap: a rise of the balance is a gain; might and favor arrive scaled ---
        var recap = new RecapTracker(load: false);
        // Recording starts before the batch. The check expects the gains from this batch to be
        // counted.
        recap.Start();
        // The balance goes from 1000 to 1234, so the silver gain is 234.
        recap.OnPacketBatch([EvT("UpdateMoney", t0, UpdateMoneyMsg(1000)), EvT("UpdateMoney", t0.AddSeconds(1), UpdateMoneyMsg(1234)),
            IslandsEv("MightAndFavorReceivedEvent", MightFavorMsg(5, 2))]);
        Check("balance rise -> silver gain", recap.SessionTotal(RecapMetric.Silver) == 234, $"got {recap.SessionTotal(RecapMetric.Silver)}", ref a);
        Check("might and favor / 10^4", recap.SessionTotal(RecapMetric.Might) == 5 && recap.SessionTotal(RecapMetric.Favor) == 2,
            $"got {recap.SessionTotal(RecapMetric.Might)} / {recap.SessionTotal(RecapMetric.Favor)}", ref a);

        // --- cluster hand-off as the shell wires it: island packets count only while on an island ---
        var cluster = new ClusterTracker();
        var live = new IslandTimersFeed { Enabled = true };
        // This forwards the location to the feed on every change, which is how the shell keeps the
        // feed's notion of the current island up to date.
        cluster.Changed += () => live.SetCluster(cluster.CurrentLocationId, cluster.CurrentInstanceGuid, cluster.CurrentClusterName);
        foreach (var batch in new CapturedPacket[][]
        {
            [ResponseAt("ChangeCluster", t0, new() { [0] = "5c1d9e2a-0000@0000-HOME-ISLAND" })],
            [IslandsEv("FarmableObjectInfo", new() { [0] = 1L, [4] = 720_000_000L, [5] = now.Ticks })],
            [ResponseAt("Join", t0, new() { [8] = 3005 })],
            [IslandsEv("FarmableObjectInfo", new() { [0] = 2L, [4] = 720_000_000L, [5] = now.Ticks })],
        })
        {
            // The cluster tracker must see each batch before the feed, so that `Changed` has set
            // the feed's location before the feed handles the same batch.
            cluster.OnPacketBatch(batch);
            live.OnPacketBatch(batch);
        }
        Check("ChangeCluster onto an island -> timers under its instance; none after leaving", live.Islands.Count == 1
            && live.PlotsFor("5c1d9e2a-0000") is [{ ObjectId: 1, ReadyAtUtc: not null }], $"islands={live.Islands.Count} plots={live.PlotsFor("5c1d9e2a-0000").Count}", ref a);

        // --- NewCharacter sightings keep the packet's own time ---
        var registry = new EntityRegistry();
        var seen = new System.Collections.Generic.List<EntityRegistry.CharacterSighting>();
        registry.Seen += seen.Add;
        // Ada's packet carries a zone under key 8. Bo's has none, and Bo's id is an int literal
        // rather than a long, yet it should still read as id 8.
        registry.OnPacketBatch([
            CharacterPacket(t0, new() { [0] = 7L, [1] = "Ada", [8] = "Grove" }),
            CharacterPacket(t0.AddMinutes(5), new() { [0] = 8, [1] = "Bo" }),
        ]);
        // Each sighting must carry its packet's time (t0 and t0 + 5 min), not the time it was
        // processed.
        Check("NewCharacter -> sightings with packet times", seen.SequenceEqual([Sighting(7, "Ada", "Grove", t0), Sighting(8, "Bo", null, t0.AddMinutes(5))]), $"got {string.Join("; ", seen)}", ref a);
        Check("sighting names resolve by id", registry.TryGetName(8, out var bo) && bo == "Bo", "", ref a);

        // --- row view models ---
        var sum = new IslandSummary("g", "Farm", "", "", false, true, now, now.AddHours(2).AddMinutes(5).AddSeconds(30), 0, 3, 1, now.AddMinutes(43).AddSeconds(30), 3);
        var row = new IslandSummaryRow(sum);
        row.Tick(now);
        Check("summary row countdown + later groups", row.StatusText == "First ready in 2h 5m" && row.SecondaryText == "then 3 more ready in 43m", $"got '{row.StatusText}' / '{row.SecondaryText}'", ref a);
        // A ready time equal to `now` with an active job reads as loot ready. A ready time an hour
        // ahead reads as on job. No active job reads as home.
        var lab = new IslandTimer(1, IslandTimerKind.Laborer, "Ada Smith", "on job", now.AddHours(-1), now) { HasActiveJob = true };
        Check("laborer states: loot ready / on job / home",
            new LaborerRow(lab).State == "Loot ready" && new LaborerRow(lab with { ReadyAtUtc = now.AddHours(1) }).State == "On job"
            && new LaborerRow(lab with { HasActiveJob = false }).State == "Home", "", ref a);
        var card = new PlotCardRow("Plot 1", "Carrot", [lab with { Kind = IslandTimerKind.Crop, Focused = true }]);
        Check("plot card: tile count + focused note", card.Count == "1 tile" && card.FocusedNote == "1 focused", $"got {card.Count} / {card.FocusedNote}", ref a);
        var slot = new MapSlotVm(IslandLayout.PlayerStandard.Slots[0], 120, 60, 100, 40, 2, false, "", null);
        // Centring on the scaled point puts the slot's left and top at 33 each.
        Check("map slot centred on the scaled point", slot.Left == 40 - 7 && slot.Top == 40 - 7 && slot.Tip == "Slot 1", $"got {slot.Left},{slot.Top} {slot.Tip}", ref a);

        // --- the Islands screen over a captured feed ---
        var feed = new IslandTimersFeed { Enabled = true, CurrentIsIsland = true, CurrentInstanceGuid = "vm-check-guid", CurrentClusterName = "Check Isle" };
        // No ticker is started. The view model is read right after the feed changes, so the rows
        // must update from the feed's packets alone.
        var vm = new IslandsViewModel(feed, new ApiClient { BaseUrl = "http://127.0.0.1:9" }, startTicker: false);
        // A farm building with a carrot item, a crop timer one hour out and a laborer should give
        // one timer, one laborer, one plot card and one occupied map slot.
        feed.OnPacketBatch([
            IslandsEv("NewBuilding", new() { [0] = 1L, [2] = 9L, [3] = "T4_FARM_CARROT_SEED", [4] = new[] { 155f, 75f } }),
            IslandsEv("FarmableObjectInfo", new() { [0] = 1L, [13] = now.AddHours(1).Ticks }),
            IslandsEv("LaborerObjectInfo", new() { [0] = 2L, [1] = "Ada", [2] = "Smith" }),
        ]);
        // The island row is found by the instance GUID set on the feed, and the display name
        // should come from the feed's cluster name.
        vm.Selected = vm.Islands.FirstOrDefault(r => r.InstanceGuid == "vm-check-guid");
        Check("captured island listed and selectable", vm.Selected?.DisplayName == "Check Isle", $"got {vm.Islands.Count} rows", ref a);
        Check("selected island: timers, laborers, plot card, map slot", vm.Timers.Count == 1 && vm.Laborers.Count == 1 && vm.PlotCards.Count == 1
            && vm.MapSlots.Count(m => m.Occupied) == 1, $"timers={vm.Timers.Count} labs={vm.Laborers.Count} cards={vm.PlotCards.Count} occupied={vm.MapSlots.Count(m => m.Occupied)}", ref a);
        vm.RenameText = "Renamed Isle";
        vm.RenameIslandCommand.Execute(null);
        // The new name must appear on the row that is still selected, not on a fresh, unselected
        // copy.
        Check("rename goes through the feed and keeps the selection", vm.Selected?.DisplayName == "Renamed Isle", $"got {vm.Selected?.DisplayName}", ref a);
        // 1234567 should be shown with group separators as "1,234,567". The null detail fields
        // mean the row cannot be edited and its period shows "-".
        var pay = new PaymentRowVm(vm, new AppPayment("p1", "owner_to_member", 1234567, "pending", "", null, null, null, now));
        Check("payment row: direction, amount, no edit without detail", pay.DirectionLabel == "owner -> member" && pay.AmountText == "1,234,567" && !pay.CanEdit && pay.PeriodText == "-", $"got {pay.DirectionLabel} {pay.AmountText}", ref a);

        // --- request bodies: camelCase, nulls left out ---
        string J(object o) => System.Text.Json.JsonSerializer.Serialize(o, o.GetType(), ApiClient.Json);
        Check("bodies serialise camelCase without nulls", J(new CreateSelfBody(null)) == "{}" && J(new UpdateCycleBody(Amount: 5)) == "{\"amount\":5}"
            && J(new SetPaymentStatusBody("paid")) == "{\"status\":\"paid\"}", $"got {J(new UpdateCycleBody(Amount: 5))}", ref a);

        Console.WriteLine(a.pass ? "islands-check: ALL PASS" : "islands-check: FAILED");
        return a.pass ? 0 : 1;
    }
}
