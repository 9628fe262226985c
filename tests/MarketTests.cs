/*
 * Feeds packets made with P straight into MarketFeed, ClusterTracker, EventsFeed and DestinyFeed.
 * It also drives SyncScheduler and MarketViewModel, and runs the market and destiny-map
 * self-checks of the built program. Prices on the wire are ten thousand times the prices BuildPush
 * reports, so an offer of 50,000 shows as 5. MarkPushed clears only what the last BuildPush took.
 */
using System.Net;
using System.Net.Sockets;
using VeldeRo.App.Services;
using VeldeRo.App.ViewModels;
using Xunit;

namespace VeldeRo.App.Tests;

public class MarketTests
{
    /// <summary>
    /// Wraps a parameter dictionary as a packet, by default a RESPONSE stamped with the current
    /// time.
    /// </summary>
    static CapturedPacket P(string name, Dictionary<byte, object> p, string kind = "RESPONSE", DateTime? utc = null) =>
        new(utc ?? DateTime.UtcNow, kind, 0, name, p);

    /// <summary>
    /// One JSON sell offer of a single unit. unitWire is the raw price field and q the quality.
    /// </summary>
    static string Offer(long id, string item, long unitWire, int q = 2) =>
        $"{{\"Id\":{id},\"ItemTypeId\":\"{item}\",\"QualityLevel\":{q},\"UnitPriceSilver\":{unitWire},\"Amount\":1,\"AuctionType\":\"offer\"}}";

    [Fact]
    public void MarketCheckPasses()
    {
        var (exit, output) = CheckRunner.Run("--market-check");
        Assert.True(exit == 0 && output.Contains("market-check: ALL PASS"), output);
    }

    [Fact]
    public void DestinyMapCheckPasses()
    {
        var (exit, output) = CheckRunner.Run("--destiny-map-check");
        Assert.True(exit == 0 && output.Contains("destiny-map-check: ALL PASS"), output);
    }

    [Fact]
    public void MalformedEntriesAndMailBodiesAreCountedNotTurnedIntoRows()
    {
        var f = new MarketFeed(captureTrades: true) { CurrentLocationId = "3005" };
        // Three entries: unreadable JSON, an entry with only an id and item, and one valid offer.
        f.OnPacketBatch([P("AuctionGetOffers", new() { [0] = new[] { "{not json", "{\"Id\":1,\"ItemTypeId\":\"T4_BAG\"}", Offer(2, "T4_BAG", 10_000) } })]);
        f.OnPacketBatch([P("GetMailInfos", new() { [3] = new long[] { 7 }, [11] = new[] { "MARKETPLACE_SELLORDER_FINISHED_SUMMARY" }, [12] = new[] { DateTime.UtcNow.Ticks } })]);
        // The mail body's count "ten" is not a number, so this mail yields no trade.
        f.OnPacketBatch([P("ReadMail", new() { [0] = 7L, [1] = "ten|T4_BAG|1|1" })]);
        // The two bad offers and the bad mail body are counted, and only the valid offer becomes a
        // row.
        Assert.Equal(3, f.UnparsedCount);
        Assert.Equal(1, f.LocationSummaries.Single().RowCount);
        Assert.Empty(f.Trades);
    }

    [Fact]
    public void RowsWithoutLocationStayLocalAndPushedRowsStartAFreshAggregate()
    {
        var f = new MarketFeed(captureTrades: true);
        f.OnPacketBatch([P("AuctionGetOffers", new() { [0] = new[] { Offer(1, "T4_BAG", 50_000) } })]);
        Assert.True(f.HasPending);
        // With no CurrentLocationId the rows stay pending, but nothing can be pushed.
        Assert.Null(f.BuildPush("europe"));

        f.CurrentLocationId = "3005";
        f.OnPacketBatch([P("AuctionGetOffers", new() { [0] = new[] { Offer(1, "T4_BAG", 50_000) } })]);
        f.BuildPush("europe");
        f.MarkPushed();
        // After MarkPushed the same item starts a new aggregate, so only the 90,000 offer counts:
        // min and max are both 9.
        f.OnPacketBatch([P("AuctionGetOffers", new() { [0] = new[] { Offer(2, "T4_BAG", 90_000) } })]);
        var row = Assert.Single(f.BuildPush("europe")!.Prices);
        Assert.Equal((9, 9), (row.SellPriceMin, row.SellPriceMax));
    }

    [Fact]
    public void ChangeAfterBuildSurvivesMarkPushed()
    {
        var f = new MarketFeed(captureTrades: true) { CurrentLocationId = "3005" };
        f.OnPacketBatch([P("AuctionGetOffers", new() { [0] = new[] { Offer(1, "T4_BAG", 50_000) } })]);
        f.BuildPush("europe");
        // This offer arrives after BuildPush, so MarkPushed must not clear it. The next push has a
        // min of 4, from 40,000.
        f.OnPacketBatch([P("AuctionGetOffers", new() { [0] = new[] { Offer(2, "T4_BAG", 40_000) } })]);
        f.MarkPushed();
        Assert.True(f.HasPending);
        Assert.Equal(4, f.BuildPush("europe")!.Prices.Single().SellPriceMin);
    }

    [Fact]
    public void PushCapsAndDisabledFeed()
    {
        var f = new MarketFeed(captureTrades: true) { CurrentLocationId = "3005", Enabled = false };
        // Five more distinct items than one push may carry.
        var many = Enumerable.Range(0, MarketFeed.MaxPushPrices + 5).Select(i => Offer(i, "T4_ITEM_" + i, 10_000)).ToArray();
        f.OnPacketBatch([P("AuctionGetOffers", new() { [0] = many })]);
        // A disabled feed ignores the offers entirely.
        Assert.False(f.HasPending);
        f.Enabled = true;
        f.OnPacketBatch([P("AuctionGetOffers", new() { [0] = many })]);
        Assert.Equal(MarketFeed.MaxPushPrices, f.BuildPush("europe")!.Prices.Count);
        f.MarkPushed();
        // The first push took MaxPushPrices rows, and the five left over wait for the next one.
        Assert.Equal(5, f.BuildPush("europe")!.Prices.Count);
    }

    [Fact]
    public void ClusterTrackerTakesTextIdsAndPlainClusterNames()
    {
        var t = new ClusterTracker();
        t.OnPacketBatch([P("Join", new() { [8] = "4002" })]);
        // A numeric text id at key 8 of Join becomes the location, and the cluster name is looked
        // up from it.
        Assert.Equal(("4002", "Fort Sterling"), (t.CurrentLocationId, t.CurrentClusterName));
        t.OnPacketBatch([P("ChangeCluster", new() { [0] = "3005" })]);
        // A plain cluster id in ChangeCluster sets the location and leaves the instance guid
        // empty.
        Assert.Equal(("3005", ""), (t.CurrentLocationId, t.CurrentInstanceGuid));
    }

    [Fact]
    public async Task SchedulerWaitsForQuietAndGapWhileAllowed()
    {
        var runs = 0; var allowed = false;
        var s = new SyncScheduler(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), () => allowed, () => true,
            () => { runs++; return Task.FromResult(true); });
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        s.Poke(t0);
        await s.TickAsync(t0.AddSeconds(20));
        allowed = true;
        await s.TickAsync(t0.AddSeconds(10));
        await s.TickAsync(t0.AddSeconds(15));
        s.Poke(t0.AddSeconds(16));
        await s.TickAsync(t0.AddSeconds(40));
        await s.TickAsync(t0.AddSeconds(45));
        // At 20 s runs are not allowed yet. At 10 s the Poke is too recent. At 15 s the quiet time
        // is met and run 1 happens. After the Poke at 16 s, the tick at 40 s is quiet but only 25
        // s after run 1. At 45 s the 30 s gap is met and run 2 happens.
        Assert.Equal(2, runs);
    }

    [Fact]
    public void EventSeenAgainMovesOnAndDestinyNeedsCharacterAndMappedLevel()
    {
        var e = new EventsFeed();
        var t0 = DateTime.UtcNow;
        e.OnPacketBatch([P("WorldEventUpdate", new() { [0] = 5 }, "EVENT", t0)]);
        e.OnPacketBatch([P("WorldEventUpdate", new() { [0] = 5, [1] = "active" }, "EVENT", t0.AddMinutes(1))]);
        var d = Assert.Single(e.Detections);
        // The second sighting of id 5 adds to the count, takes the new state and moves LastSeen,
        // while FirstSeen stays.
        Assert.Equal((2L, "active", t0, t0.AddMinutes(1)), (d.Count, d.State, d.FirstSeenUtc, d.LastSeenUtc));

        var f = new DestinyFeed();
        // Index 39 has a known skill name and 9999 has none. Indexes arrive as shorts and levels
        // as bytes.
        f.OnPacketBatch([P("DestinyBoardInfo", new() { [1] = new short[] { 39, 9999 }, [2] = new byte[] { 40, 3 } }, "EVENT")]);
        // Nothing counts as unpushed before a character name is known.
        Assert.False(f.HasUnpushed);
        f.OnPacketBatch([P("Join", new() { [2] = "Ada" })]);
        Assert.True(f.HasUnpushed);
        // Only the mapped index 39 appears, with its level of 40.
        Assert.Equal(new Dictionary<string, int> { ["COMBAT_AXES"] = 40 }, f.MappedLevels());
    }

    [Fact]
    public async Task FailedPushKeepsRowsPendingAndSuccessMarksThemPushed()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        // Binding to port 0 picks a free port, which is then released for HttpListener to take.
        var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // The listener answers the first push with 500 and the second with 200.
        var statuses = new Queue<int>([500, 200]);
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var c = await http.GetContextAsync();
                c.Response.StatusCode = statuses.Dequeue();
                var body = System.Text.Encoding.UTF8.GetBytes(c.Response.StatusCode == 200
                    ? "{\"city\":\"3005\",\"pricesApplied\":1,\"pricesDropped\":0,\"ordersUpserted\":0}" : "{\"error\":\"down\"}");
                c.Response.ContentType = "application/json";
                await c.Response.OutputStream.WriteAsync(body);
                c.Response.Close();
            }
        });
        var f = new MarketFeed(captureTrades: true) { CurrentLocationId = "3005" };
        f.OnPacketBatch([P("AuctionGetOffers", new() { [0] = new[] { Offer(1, "T4_BAG", 50_000) } })]);
        var vm = new MarketViewModel(f);
        var api = new ApiClient { BaseUrl = $"http://127.0.0.1:{port}", DeviceKey = "k" };

        Assert.False(await vm.PushAsync(api, "europe", null));
        Assert.True(f.HasPending);
        // A failed push keeps the row pending and reports the failure in PushStatus.
        Assert.StartsWith("push failed", vm.PushStatus);
        Assert.True(await vm.PushAsync(api, "europe", null));
        Assert.False(f.HasPending);
        Assert.Equal("pushed 1 price rows + 0 orders at", vm.PushStatus[..33]);
        // The status reports the count pushed and the server's per-city result taken from the 200
        // body.
        Assert.Contains("3005: 1 applied, 0 dropped, 0 orders upserted", vm.PushStatus);
    }
}
