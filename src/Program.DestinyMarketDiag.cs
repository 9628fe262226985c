/*
 * Three console self-checks that each print one PASS or FAIL line per probe and return 0 when
 * every probe passed or 1 otherwise. DestinyMapCheck resolves fixed indexes through the shared
 * destiny index map. MarketCheck drives one ClusterTracker and one MarketFeed through a fixed
 * packet sequence built with Packet, so that the location, aggregated prices, mail trades and own
 * orders set by earlier batches feed the pushed payload, its JSON form and a save-and-reload.
 * DiagCheck runs DiagnosticBundle.Scrub on a single sample line.
 */
using Avalonia;
using System;
using System.Linq;

namespace VeldeRo.App;

internal partial class Program
{
    // Hidden maintenance mode: `--destiny-map-check` loads the embedded
    // index map and resolves a few spot indexes without starting a capture.
    private static int DestinyMapCheck()
    {
        // Uses the shared instance, so the check covers the same map that a capture would load.
        var map = VeldeRo.App.Services.DestinyIndexMap.Shared;
        Console.WriteLine($"destiny-map-check: loaded {map.Count} index->id entries");
        // An empty map would fail every spot lookup, so it stops early with one clearer message
        // instead.
        if (map.Count == 0)
        {
            Console.WriteLine("destiny-map-check: FAIL - map is empty (embedded resource missing?)");
            return 1;
        }
        // Each spot index must resolve to exactly the expected id.
        (int Index, string Expected)[] spots =
        [
            (39, "COMBAT_AXES"),
            (43, "COMBAT_AXES_GREAT"),
            (201, "COMBAT_MACES_HELL"),
            (676, "GATHER_ORE_T7"),
        ];
        var allPass = true;
        // The loop does not stop at the first failure, so every spot gets reported before the
        // overall verdict.
        foreach (var (index, expected) in spots)
        {
            var pass = map.TryResolve(index, out var id) && id == expected;
            // On failure the line shows whatever id came back next to the expected one, to make a
            // shifted or wrong mapping visible.
            Console.WriteLine($"destiny-map-check: {index} -> {(pass ? id : id + " (expected " + expected + ")")} {(pass ? "PASS" : "FAIL")}");
            allPass &= pass;
        }
        Console.WriteLine(allPass ? "destiny-map-check: ALL PASS" : "destiny-map-check: FAILED");
        // The exit code mirrors the verdict so that scripts can test it.
        return allPass ? 0 : 1;
    }

    // Hidden maintenance mode: deterministic coverage of the whole market
    // feature - cluster tracking, decode paths, aggregation, mail trade
    // scan, dirty-batch build, wire serialization, durable round-trip.
    private static int MarketCheck()
    {
        bool pass = true;
        // pass is only ever ANDed, so one failed probe keeps the whole run FAILED while later
        // probes still print.
        void Check(string label, bool ok, string detail = "")
        {
            Console.WriteLine($"market-check: {label} {(ok ? "PASS" : "FAIL" + (detail.Length > 0 ? " - " + detail : ""))}");
            pass &= ok;
        }

        // ItemTypeId carries the @enchant suffix.
        string Entry(string type, long unitWire, int quality) =>
            "{\"Id\":9007199254740993,\"ItemTypeId\":\"T6_HEAD_LEATHER_FEY@2\",\"QualityLevel\":" + quality +
            $",\"UnitPriceSilver\":{unitWire},\"Amount\":1,\"AuctionType\":\"{type}\"}}";

        // --- clusters ---
        var tracker = new VeldeRo.App.Services.ClusterTracker();
        // Tracker state carries over between batches, so the order of these three batches matters.
        tracker.OnPacketBatch([Packet("Join", new() { [8] = 3005 })]);
        Check("Join mapIndex int -> locationId", tracker.CurrentLocationId == "3005", $"got '{tracker.CurrentLocationId}'");
        // The value before '@' is ignored, so "9a1b2c3d-0000@4002" gives location "4002".
        tracker.OnPacketBatch([Packet("ChangeCluster", new() { [0] = "9a1b2c3d-0000@4002" })]);
        Check("instanced ChangeCluster -> part after '@'", tracker.CurrentLocationId == "4002", $"got '{tracker.CurrentLocationId}'");
        // Rejoining 3005 as a short also puts the location back to 3005, which the feed below
        // takes as its current location.
        tracker.OnPacketBatch([Packet("Join", new() { [8] = (short)3005 })]);
        Check("short mapIndex tolerated", tracker.CurrentLocationId == "3005", $"got '{tracker.CurrentLocationId}'");

        // --- MarketFeed off the current-location event ---
        var feed = new VeldeRo.App.Services.MarketFeed(captureTrades: true) { Enabled = true, CurrentLocationId = tracker.CurrentLocationId };
        // Two quality 3 offers and two quality 3 requests, plus one quality 0 request, all for the
        // same item, which gives the two price rows checked below.
        feed.OnPacketBatch([Packet("AuctionGetOffers", new() { [0] = new[] { Entry("offer", 1_250_000_000, 3), Entry("offer", 1_800_000_000, 3) } })]);
        feed.OnPacketBatch([Packet("AuctionGetRequests", new() { [0] = new[] { Entry("request", 900_000_000, 3), Entry("request", 1_100_000_000, 3), Entry("request", 50_000_000, 0) } })]);

        // Expects one row each for quality 3 and quality 0, and both still waiting to be pushed.
        var summary = feed.LocationSummaries.FirstOrDefault(s => s.LocationId == "3005");
        Check("aggregates per (item, quality) for current location",
            summary is not null && summary.RowCount == 2 && summary.PendingCount == 2,
            $"rows={summary?.RowCount} pending={summary?.PendingCount}");

        // --- mails ---
        var now = DateTime.UtcNow.Ticks;
        // Only two timestamps are given against three ids and three tags, so only mails 111 and
        // 222 can become trades.
        feed.OnPacketBatch([Packet("GetMailInfos", new()
        {
            [0] = Convert.FromHexString(new string('0', 32)),
            [3] = new long[] { 111, 222, 333 },
            [7] = new[] { "Lymhurst", "Martlock", "Thetford" },   // third unzipped tag drops at Min()
            [11] = new[] { "MARKETPLACE_SELLORDER_FINISHED_SUMMARY", "MARKETPLACE_BUYORDER_EXPIRED_SUMMARY", "MARKETPLACE_SELLORDER_FINISHED_SUMMARY" },
            [12] = new long[] { now, now },
        })]);
        // Mail 333 is still read, which shows that reading a mail body alone does not create a
        // trade for it.
        feed.OnPacketBatch([Packet("ReadMail", new() { [0] = 111L, [1] = "10|T4_BAG|350000000|35000000" })]);
        feed.OnPacketBatch([Packet("ReadMail", new() { [0] = 222L, [1] = "2|10|20000000|T5_BAG|123" })]);
        feed.OnPacketBatch([Packet("ReadMail", new() { [0] = 333L, [1] = "1|T4_BAG|10000|10000" })]);
        var sell = feed.Trades.FirstOrDefault(t => t.MailId == 111);
        // The unit check expects 35000000 to become 3500, i.e. divided by 10000.
        Check("finished mail -> SELL trade, unit /10000",
            sell is not null && sell.Side == "SELL" && sell.State == "finished" && sell.Amount == 10
            && sell.UnitPriceSilver == 3500 && sell.ItemTypeId == "T4_BAG", $"got {sell}");
        var buy = feed.Trades.FirstOrDefault(t => t.MailId == 222);
        Check("expired mail -> BUY trade, avg realized unit",
            buy is not null && buy.Side == "BUY" && buy.State == "expired" && buy.Amount == 10
            && buy.UnitPriceSilver == 1000 && buy.ItemTypeId == "T5_BAG", $"got {buy}");
        // Exactly two trades proves that mail 333 was dropped.
        Check("mail beyond Min() zip ignored", feed.Trades.Count == 2, $"trades={feed.Trades.Count}");

        // --- own orders ---
        feed.OnPacketBatch([Packet("AuctionGetMyOpenAuctions", new()
        {
            [0] = new[] { "{\"Id\":123456789012,\"ItemTypeId\":\"T4_BAG\",\"QualityLevel\":1,\"UnitPriceSilver\":35000000,\"Amount\":10,\"AuctionType\":\"offer\",\"Expires\":\"2026-08-02T20:00:00\",\"LocationId\":3005}" },
        })]);
        // The 12-digit id is checked whole, so it must survive parsing without loss.
        Check("own order captured", feed.Orders.Any(o => o.Id == 123456789012), $"orders={feed.Orders.Count}");

        // --- outbox batch + wire payload ---
        var payload = feed.BuildPush("europe");
        // BuildPush returns null when there is nothing to send, which is checked below after
        // MarkPushed.
        Check("payload built", payload is not null);
        // Stops here because every later probe reads payload.
        if (payload is null) { Console.WriteLine("market-check: FAILED"); return 1; }
        // Expects two price rows and three order entries, and the JSON check below looks for both
        // the own-order id and "mail:111".
        Check("payload location + caps", payload.LocationId == "3005" && payload.Prices.Count == 2 && payload.Orders.Count == 3,
            $"loc={payload.LocationId} prices={payload.Prices.Count} orders={payload.Orders.Count}");
        var q3 = payload.Prices.FirstOrDefault(p => p.Quality == 3);
        // Wire prices are divided by 10000: 1_250_000_000 gives 125_000 and 900_000_000 gives
        // 90_000, with min and max taken across each side.
        Check("sell+buy sides on one row", q3 is not null && q3.SellPriceMin == 125_000 && q3.SellPriceMax == 180_000
            && q3.BuyPriceMin == 90_000 && q3.BuyPriceMax == 110_000, $"got {q3}");
        // The quality 0 row is reported as quality 1 and only had a buy
        // side, so the sell side stays 0.
        var q1 = payload.Prices.FirstOrDefault(p => p.Quality == 1);
        // 50_000_000 divided by 10000 gives 5_000, the one buy price, so its min and max are
        // equal.
        Check("quality 0 coerced to 1, buy-only side stays 0 on sell",
            q1 is not null && q1.BuyPriceMin == 5_000 && q1.BuyPriceMax == 5_000 && q1.SellPriceMin == 0 && q1.SellPriceMax == 0,
            $"got {q1}");

        // Uses the same serializer options as ApiClient, so these string checks match what the
        // client sends.
        var json = System.Text.Json.JsonSerializer.Serialize(payload, VeldeRo.App.Services.ApiClient.Json);
        // Ids go out as JSON strings, and the mail trade id carries a "mail:" prefix.
        Check("json camelCase + ids as strings + silver divided",
            json.Contains("\"locationId\":\"3005\"") && json.Contains("\"region\":\"europe\"")
            && json.Contains("\"id\":\"123456789012\"") && json.Contains("\"id\":\"mail:111\"")
            && json.Contains("\"sellPriceMin\":125000") && json.Contains("\"unitPriceSilver\":3500"), "");
        Check("null expires omitted (WhenWritingNull)", !json.Contains("\"expires\":null"));
        // Prints the whole payload so a failed run can be inspected by hand.
        Console.WriteLine("market-check: payload example -> " + json);

        // --- outbox bookkeeping ---
        feed.MarkPushed();
        // After MarkPushed nothing is pending, so BuildPush for the same region gives null.
        Check("MarkPushed clears pending", !feed.HasPending && feed.BuildPush("europe") is null);
        // Nothing in the packets above is expected to be counted as unparsed.
        Check("nothing unparsed in the happy path", feed.UnparsedCount == 0, $"unparsed={feed.UnparsedCount}");

        // --- durable round-trip ---
        var saved = feed.Serialize();
        // A fresh feed with trade capture off and the same location, loaded only from the saved
        // state.
        var restored = new VeldeRo.App.Services.MarketFeed(captureTrades: false) { CurrentLocationId = "3005" };
        restored.LoadFrom(saved);
        Check("reload restores orders + trades", restored.Orders.Count == feed.Orders.Count && restored.Trades.Count == feed.Trades.Count,
            $"orders={restored.Orders.Count} trades={restored.Trades.Count}");
        // Restored rows must not count as pending, or a restart would push them again.
        Check("reloaded rows are not dirty (no re-push on restart)", !restored.HasPending && restored.BuildPush("europe") is null);

        Console.WriteLine(pass ? "market-check: ALL PASS" : "market-check: FAILED");
        return pass ? 0 : 1;
    }

    // Hidden maintenance mode: DiagnosticBundle.Scrub redacts api keys,
    // IPv4 addresses and player names.
    private static int DiagCheck()
    {
        // The same local Check pattern as MarketCheck, with a diag-check prefix.
        bool pass = true;
        void Check(string label, bool ok, string detail = "")
        {
            Console.WriteLine($"diag-check: {label} {(ok ? "PASS" : "FAIL" + (detail.Length > 0 ? " - " + detail : ""))}");
            pass &= ok;
        }

        // One line holds two key-shaped tokens, a private IPv4 address and two names, one of them
        // with a space.
        var scrubbed = VeldeRo.App.Services.DiagnosticBundle.Scrub(
            "auth apsk_ABC123def456 via aosk_XY9z0; source 192.168.1.50; PartyJoined Bob, Ada Smith",
            ["Bob", "Ada Smith"]);
        // The scrubbed text is shown as the detail, so a failure shows what was left in.
        Check("api keys redacted", !scrubbed.Contains("apsk_ABC123def456") && !scrubbed.Contains("aosk_XY9z0"), scrubbed);
        // Checks both that the address is gone and that the "x.x.x.x" placeholder took its place.
        Check("ipv4 redacted", !scrubbed.Contains("192.168.1.50") && scrubbed.Contains("x.x.x.x"), "");
        // Both names must be gone and an "IGN#" placeholder must appear.
        Check("player names redacted", !scrubbed.Contains("Bob") && !scrubbed.Contains("Ada Smith") && scrubbed.Contains("IGN#"), "");

        Console.WriteLine(pass ? "diag-check: ALL PASS" : "diag-check: FAILED");
        return pass ? 0 : 1;
    }
}
