/*
 * Covers island timers and island management. Two tests run self-checks of the built program, and
 * one checks what IslandTimersFeed saves to and loads from a file. Two talk to the server that
 * WebServerFixture starts, through an ApiClient holding the fixture's address and device key. Each
 * feed gets Enabled and CurrentIsIsland before packets arrive. Its records land under whatever
 * CurrentInstanceGuid is set at that moment.
 */
using VeldeRo.App.Services;
using VeldeRo.App.ViewModels;
using Xunit;

namespace VeldeRo.App.Tests;

public class IslandsTests(WebServerFixture server) : IClassFixture<WebServerFixture>
{
    /// <summary>
    /// A new client on each call, pointed at the fixture's server and key.
    /// </summary>
    ApiClient Api() => new() { BaseUrl = server.BaseUrl, DeviceKey = WebServerFixture.Key, PersistTokens = false };

    [Fact]
    public void IslandTimersCheckPassesTwiceWithTheSameHome()
    {
        var home = Directory.CreateTempSubdirectory("veldero-home-").FullName;
        // The second run starts from whatever files the first left under the same HOME, and both
        // runs must pass.
        for (int run = 0; run < 2; run++)
        {
            var (exit, output) = CheckRunner.RunIn(home, "--island-timers-check");
            Assert.True(exit == 0 && output.Contains("island-timers-check: ALL PASS"), $"run {run + 1}: {output}");
        }
    }

    [Fact]
    public void IslandsCheckPasses()
    {
        var (exit, output) = CheckRunner.Run("--islands-check");
        Assert.True(exit == 0 && output.Contains("islands-check: ALL PASS"), output);
    }

    [Fact]
    public void StoreKeepsTrackedIslandsOnly()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("veldero-isl-").FullName, "islands.json");
        var feed = new IslandTimersFeed(path) { Enabled = true, CurrentIsIsland = true };
        foreach (var guid in new[] { "kept", "dropped" })
        {
            feed.CurrentInstanceGuid = guid;
            // Key 2 also carries the guid, which yields the label "Ada kept" for the kept island.
            // Key 8 is a ready time three hours ahead.
            feed.OnPacketBatch([new(DateTime.UtcNow, "EVENT", 0, "LaborerObjectInfo", new() { [0] = 1L, [1] = "Ada", [2] = guid, [8] = DateTime.UtcNow.AddHours(3).Ticks })]);
        }
        // Only the untracked island is missing once the file is saved and read back by a new feed.
        feed.SetTracked("dropped", false);
        feed.Save();
        var again = new IslandTimersFeed(path);
        Assert.Equal(["kept"], again.Islands.Select(s => s.InstanceGuid));
        Assert.Equal("Ada kept", again.PlotsFor("kept").Single().Label);
        Assert.NotNull(again.Islands[0].NextReadyUtc);
    }

    [Fact]
    public async Task PaymentAndCycleRoundTripThroughTheStandIn()
    {
        var vm = new IslandsViewModel(new IslandTimersFeed(), Api(), startTicker: false);
        // Creates the user's own island card, which becomes the only card and is then selected for
        // loading details.
        await vm.CreateSelfAsync();
        vm.SelectedCard = vm.Cards.Single();
        await vm.LoadDetailAsync();
        // ServerStatus serves as the failure message if editing is not allowed.
        Assert.True(vm.CanEditPayments && vm.CanEditCycles, vm.ServerStatus);

        vm.PaymentAmount = "1500";
        vm.PaymentPeriod = "week 1";
        await vm.SavePaymentAsync();
        var pay = Assert.Single(vm.Payments);
        // "1500" is shown as "1,500", and a new payment starts as pending.
        Assert.Equal(("1,500", "week 1", "pending"), (pay.AmountText, pay.PeriodText, pay.Status));
        await vm.SetPaymentStatus(pay.Id, "paid");
        // With a payment selected, the next save edits it instead of adding one: the paid status
        // stays while the amount becomes 2,000.
        vm.SelectedPayment = vm.Payments.Single();
        vm.PaymentAmount = "2000";
        await vm.SavePaymentAsync();
        pay = Assert.Single(vm.Payments);
        Assert.Equal(("2,000", "paid"), (pay.AmountText, pay.Status));
        await vm.DeletePayment(pay.Id);
        Assert.Empty(vm.Payments);

        (vm.CycleDay, vm.CycleIslands, vm.CycleAmount) = ("2026-03-01", "3", "900");
        await vm.SaveCycleAsync();
        // Selecting the cycle makes the following save change its amount rather than add a second
        // cycle.
        vm.SelectedCycle = Assert.Single(vm.Cycles);
        vm.CycleAmount = "1200";
        await vm.SaveCycleAsync();
        var cycle = Assert.Single(vm.Cycles);
        Assert.Equal(("3", "1,200"), (cycle.IslandsText, cycle.AmountText));
        await vm.DeleteCycle(cycle.Id);
        Assert.Empty(vm.Cycles);

        await vm.DeletePayment("no-such-payment");
        // An unknown id leaves the server's error text in ServerStatus.
        Assert.Equal("No such payment.", vm.ServerStatus);
    }

    [Fact]
    public async Task SyncSendsTrackedIslandsToTheOwnIsland()
    {
        var feed = new IslandTimersFeed { Enabled = true, CurrentIsIsland = true };
        foreach (var (guid, plot) in new[] { ("a", 10L), ("b", 20L) })
        {
            feed.CurrentInstanceGuid = guid;
            // NewBuilding puts a carrot farm on plot 10 or 20, and FarmableObjectInfo gives it a
            // ready time an hour ahead at key 13.
            feed.OnPacketBatch([
                new(DateTime.UtcNow, "EVENT", 0, "NewBuilding", new() { [0] = 1L, [2] = plot, [3] = "T4_FARM_CARROT_SEED" }),
                new(DateTime.UtcNow, "EVENT", 0, "FarmableObjectInfo", new() { [0] = 1L, [13] = DateTime.UtcNow.AddHours(1).Ticks })]);
        }
        feed.SetTracked("b", false);
        var api = Api();
        var sync = new IslandSync(feed, api) { Region = "europe" };
        // While sync is not enabled, PushAsync returns false.
        Assert.False(await sync.PushAsync());
        sync.Enabled = true;
        Assert.True(await sync.PushAsync(), sync.LastError);
        var card = (await api.GetIslandsAsync()).Value!.Owned.Single();
        // Only island a is still tracked, so the own island's card counts one plot and records a
        // sync time.
        Assert.Equal(1, card.PlotCount);
        Assert.NotNull(card.LastSyncedAt);
    }
}
