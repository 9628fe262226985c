/*
 * Feeds one AssetOverview response into an in-memory feed. It then checks, in order, the decoded
 * rows, the BankViewModel grouping over that feed, the wallet event, packets that must be ignored,
 * the push body and an opened vault's items. Each step relies on the state the previous ones left.
 * Every Check receives b by ref, and b.pass, which starts true, decides the exit code: 0 or 1.
 */
using System;
using System.Globalization;
using System.Linq;
using VeldeRo.App.Services;
using VeldeRo.App.ViewModels;

namespace VeldeRo.App;

partial class Program
{
    // Hidden maintenance mode: the AssetOverview decode, the wallet event, the Bank screen's
    // grouping, the /bank/sync body and the items of an opened bank, over a feed that never
    // touches the user's files.
    private static int BankCheck()
    {
        // The screen formats with N0; the expected texts below use invariant separators.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // The decode check compares the snapshot's CapturedAtUtc with this UTC instant.
        var b = new BankCheckState { pass = true, capturedAt = new DateTimeOffset(2026, 8, 1, 18, 30, 0, TimeSpan.Zero) };
        var feed = new AssetOverviewFeed(persist: false);
        feed.OnPacketBatch([AssetOverviewResponse(AssetOverviewPayload(ref b))]);

        // --- decode ---
        var snap = feed.Latest;
        Check("AssetOverview -> 3 rows", snap is not null && snap.Rows.Count == 3, $"rows={snap?.Rows.Count}", ref b);
        // Later lines index Rows[0] to Rows[2], so a wrong count stops here with exit code 1
        // instead of throwing.
        if (snap is null || snap.Rows.Count != 3) { Console.WriteLine("bank-check: FAILED"); return 1; }
        var r0 = snap.Rows[0]; var r1 = snap.Rows[1]; var r2 = snap.Rows[2];
        Check("vault row: id, type, items, value /10^4",
            r0.LocationId == "3007" && r0.LocationType == 1 && r0.ItemCount == 1234 && r0.EstimatedValueSilver == 456_789 && r0.Tab == "",
            $"got {r0}", ref b);
        Check("island row keeps owner and tab",
            r1.LocationId == "3003" && r1.LocationType == 3 && r1.EstimatedValueSilver == 12_000 && r1.OwnerName == "Alt Char" && r1.Tab == "3003",
            $"got {r1}", ref b);
        Check("blackbank row keeps its tab", r2.LocationType == 4 && r2.EstimatedValueSilver == 500 && r2.Tab == "BLACKBANK-3005", $"got {r2}", ref b);
        // The three row values sum to 456,789 + 12,000 + 500 = 469,289.
        Check("total silver 469,289", snap.TotalSilver == 469_289, $"total={snap.TotalSilver}", ref b);
        Check("captured at key 0 UTC ticks", snap.CapturedAtUtc == b.capturedAt.UtcDateTime && snap.CapturedAtUtc.Kind == DateTimeKind.Utc,
            $"got {snap.CapturedAtUtc:o}", ref b);

        // --- Bank screen grouping ---
        b.viewModel = new BankViewModel(feed);
        // Uses the resolved name when the shared map knows the id and the raw id otherwise, so the
        // check holds either way.
        var cityName = ClusterNameMap.Shared.TryResolve("3007", out var n) ? n : "3007";
        var city = LocationGroup(cityName, ref b);
        Check("vault grouped under its location", city is not null && city.Summary == "1 row · 456,789 silver"
            && city.Rows.Single() == new BankGroupRow("Vault", "-", "1,234", "456,789"),
            $"groups={string.Join(", ", b.viewModel.Locations.Select(g => g.Location))}", ref b);
        var islands = LocationGroup("Islands", ref b);
        Check("island row under Islands with its owner", islands is not null && islands.CrestUri is null
            && islands.Rows.Single() == new BankGroupRow("Island", "Alt Char", "56", "12,000"), $"got {islands?.Rows.FirstOrDefault()}", ref b);
        var hideouts = LocationGroup("Hideouts", ref b);
        var blackbankName = ClusterNameMap.Shared.TryResolve("3005", out var name) ? name : "3005";
        Check("blackbank tab under Hideouts, detail names the bank", hideouts is not null
            && hideouts.Rows.Single() == new BankGroupRow("Blackbank", blackbankName, "7", "500")
            && hideouts.CrestUri == "avares://VeldeRo.App/Assets/city-crest/black-market.png", $"got {hideouts?.Rows.FirstOrDefault()}", ref b);
        // Before any wallet event there is no liquid silver, so the total is the bank sum alone.
        Check("bank total without liquid", b.viewModel.BankTotal == "469,289 silver" && !b.viewModel.HasBreakdown, b.viewModel.BankTotal, ref b);

        // --- wallet (an EVENT) ---
        feed.OnPacketBatch([EventNow("UpdateMoney", new() { [1] = 1234L * 10_000 })]);
        // The event carries 1234 × 10,000, which the feed divides by 10^4.
        Check("UpdateMoney event -> liquid silver /10^4", feed.Liquid?.Silver == 1234, $"liquid={feed.Liquid?.Silver}", ref b);
        // Adds 469,289 in banks and 1,234 liquid to get 470,523.
        Check("screen total = banks + liquid", b.viewModel.BankTotal == "470,523 silver"
            && b.viewModel.BankBreakdown == "469,289 in banks + 1,234 liquid", $"{b.viewModel.BankTotal} / {b.viewModel.BankBreakdown}", ref b);
        Check("AssetOverview sent as an EVENT is left alone", IsLeftAlone(feed, EventNow("AssetOverview", AssetOverviewPayload(ref b))), "", ref b);

        // --- other responses (Other: a RESPONSE with another name) ---
        Check("other response names are left alone", IsLeftAlone(feed, Other("AuctionGetOffers", AssetOverviewPayload(ref b))), "", ref b);

        // --- /bank/sync body ---
        var push = feed.BuildPush(optIn: false);
        var json = push is null ? "" : System.Text.Json.JsonSerializer.Serialize(push, ApiClient.Json);
        // Banks are the vault and blackbank rows, 456,789 + 500 = 457,289. The island's 12,000 is
        // counted separately.
        Check("push splits banks and islands, liquid apart", push is not null && push.TotalSilver == 469_289 && push.BanksSilver == 457_289
            && push.IslandsSilver == 12_000 && push.LiquidSilver == 1234 && !push.OptIn && push.Locations.Count == 3,
            $"banks={push?.BanksSilver} islands={push?.IslandsSilver} liquid={push?.LiquidSilver}", ref b);
        Check("json camelCase, empty owner omitted", json.Contains("\"banksSilver\":457289") && json.Contains("\"ownerName\":\"Alt Char\"")
            && json.Contains("\"locationId\":\"3007\"") && !json.Contains("\"ownerName\":\"\"") && !json.Contains("\"ownerName\":null"), "", ref b);
        Console.WriteLine("bank-check: payload example -> " + json);
        // Read before MarkPushed so the check sees the flag go from set to cleared.
        var wasUnpushed = feed.HasUnpushed;
        if (push is not null) feed.MarkPushed(push);
        Check("unpushed until marked", wasUnpushed && !feed.HasUnpushed, "", ref b);

        // --- items of an opened bank (a BankVaultContents response) on the Bank screen ---
        feed.OnPacketBatch([Other("BankVaultContents", new()
        {
            [0] = 3007L, [2] = new[] { "Main", "Gear" }, [3] = new long[] { 0, 0, 1, 1 },
            [4] = new long[] { 1201, 1202, 4321, 1301 }, [5] = new[] { "T4_BAG", "T5_BAG", "", "T6_HEAD_LEATHER_FEY@2" },
            [6] = new[] { "Bag", "Large Bag", "", "Leather Hood" }, [7] = new long[] { 1, 12, 3, 1 }, [8] = new[] { "", "", "", "Alt Char" },
        })]);
        var items = feed.LatestItems;
        // Key 3 gives each stack's index into the tab names in key 2, so 0,0,1,1 puts two stacks
        // in Main and two in Gear.
        Check("items: each tab counts its stacks, location resolved", items is not null && items.LocationName == cityName
            && string.Join(",", items.Tabs.Select(t => $"{t.DisplayName}={t.ItemCount}")) == "Main=2,Gear=2",
            $"tabs={string.Join(",", items?.Tabs.Select(t => $"{t.DisplayName}={t.ItemCount}") ?? [])}", ref b);
        // This stack's unique name is empty, so its item index stands in for both names.
        Check("unresolved item index shows as #<index>", items?.Stacks[2] is { UniqueName: "#4321", ResolvedName: "#4321", TabName: "Gear" }, $"got {items?.Stacks[2]}", ref b);
        var vm = b.viewModel;
        Check("All chip first and selected, all stacks listed", string.Join(",", vm.TabChips.Select(c => c.Label + c.Count)) == "All,Main2,Gear2"
            && vm.SelectedChip?.Filter is null && vm.Results.Count == 4 && vm.ResultSummary == "4 matches" && vm.HasItems,
            $"chips={string.Join(",", vm.TabChips.Select(c => c.Label + c.Count))} results={vm.Results.Count}", ref b);
        // Chips are ordered All, Main, Gear, so index 2 selects Gear.
        vm.SelectedChip = vm.TabChips[2];
        Check("tab chip filters, context names tab and owner", string.Join(";", vm.Results.Select(r => $"{r.Unique} {r.Qty} {r.Context}"))
            == "#4321 x3 Gear;T6_HEAD_LEATHER_FEY@2 x1 Gear · Alt Char", string.Join(";", vm.Results.Select(r => $"{r.Unique} {r.Qty} {r.Context}")), ref b);
        vm.SelectedChip = vm.TabChips[0];
        vm.Search = "bag";
        Check("search matches names across tabs", string.Join(",", vm.Results.Select(r => r.Name + r.Qty)) == "Bagx1,Large Bagx12"
            && vm.ResultSummary == "2 matches", $"{vm.ResultSummary}: {string.Join(",", vm.Results.Select(r => r.Name))}", ref b);
        // Cleared so the final check sees all four stacks again.
        vm.Search = "";
        var unparsed = feed.UnparsedCount;
        // This packet lacks the location and the other per-stack arrays, so it is counted as
        // unparsed and the earlier items stay.
        feed.OnPacketBatch([Other("BankVaultContents", new() { [2] = new[] { "Main" }, [3] = new long[] { 0 } })]);
        Check("malformed items packet leaves the last snapshot", ReferenceEquals(items, feed.LatestItems)
            && feed.UnparsedCount == unparsed + 1 && vm.Results.Count == 4, "", ref b);

        Console.WriteLine(b.pass ? "bank-check: ALL PASS" : "bank-check: FAILED");
        return b.pass ? 0 : 1;
    }

    // True when the packet changes neither the bank snapshot nor the wallet.
    private static bool IsLeftAlone(AssetOverviewFeed feed, CapturedPacket p)
    {
        // Any new snapshot or wallet object set by the packet makes the reference comparison
        // false.
        var (latest, liquid) = (feed.Latest, feed.Liquid);
        feed.OnPacketBatch([p]);
        return ReferenceEquals(latest, feed.Latest) && ReferenceEquals(liquid, feed.Liquid);
    }
}
