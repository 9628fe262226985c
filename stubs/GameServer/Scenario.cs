// Stand-in for the game's server: the scripted series it sends, as plain (kind, name, parameters).
// The layouts are the ones the app's trackers read; values vary with the round so totals rise.
static class Scenario
{
    public static List<Step> Build(DateTime utc, int round)
    {
        var now = utc.Ticks;
        var party = new Guid("6f1c2a3b-4d5e-4f60-8a9b-0c1d2e3f4a5b");
        var mate = new Guid("1a2b3c4d-5e6f-4a1b-9c2d-3e4f5a6b7c8d");
        var self = 100L;   // the same ids every round: one fight, one meter row per player
        string Offer(string type, long unit, int q, long id) =>
            $"{{\"Id\":{id},\"ItemTypeId\":\"T6_HEAD_LEATHER_FEY@2\",\"QualityLevel\":{q},\"UnitPriceSilver\":{unit},\"Amount\":1,\"AuctionType\":\"{type}\"}}";
        return
        [
            new("RESPONSE", "Join", new() { [0] = self, [2] = "Alice", [8] = 3005 }),
            new("EVENT", "NewCharacter", new() { [0] = self, [1] = "Alice", [7] = party.ToByteArray(), [8] = "StandInGuild" }),
            new("EVENT", "NewCharacter", new() { [0] = self + 1, [1] = "Bob", [7] = party.ToByteArray() }),
            new("EVENT", "PartyJoined", new() { [5] = new object[] { party.ToByteArray(), mate.ToByteArray() } }),
            new("EVENT", "PartyPlayerJoined", new() { [1] = mate.ToByteArray(), [2] = "Bob" }, Crc: true),
            new("EVENT", "HealthUpdate", new() { [0] = 500L, [2] = -600d, [6] = self }, Unreliable: true),
            new("EVENT", "HealthUpdate", new() { [0] = 500L, [2] = -300d, [6] = self + 1 }, Unreliable: true),
            new("EVENT", "UpdateFame", new() { [1] = (round + 1) * 1_000_000L, [2] = 1_000_000L, [5] = true, [17] = 0f }),
            new("EVENT", "UpdateMoney", new() { [1] = (round + 2) * 12_340_000L }),
            new("EVENT", "TakeSilver", new() { [3] = 50_000L, [5] = 10_000L }),
            new("EVENT", "MightAndFavorReceivedEvent", new() { [1] = 50_000L, [4] = 20_000L }),
            new("ENCRYPTED", "", new()),
            new("RESPONSE", "ChangeCluster", new() { [0] = "5c1d9e2a-0000@0000-HOME-ISLAND" }),
            new("EVENT", "FarmableObjectInfo", new() { [0] = 1000L + round, [4] = 720_000_000L, [5] = now }),
            new("EVENT", "LaborerObjectInfo", new() { [0] = 2000L, [1] = "Ada", [2] = "Smith", [8] = utc.AddHours(2).Ticks }),
            new("EVENT", "NewBuilding", new() { [0] = 3000L, [3] = "T4_FARM", [4] = new[] { 1f, 2f }, [11] = "Alice" }),
            new("RESPONSE", "Join", new() { [0] = self, [2] = "Alice", [8] = 3005 }),
            // Long enough to be sent in fragments.
            new("RESPONSE", "AuctionGetOffers", new() { [0] = Enumerable.Range(0, 12).Select(i => Offer("offer", 1_250_000_000 + i * 10_000_000L, 3, 9000 + i)).ToArray() }),
            new("RESPONSE", "AuctionGetRequests", new() { [0] = new[] { Offer("request", 900_000_000, 3, 8000), Offer("request", 1_100_000_000, 3, 8001) } }),
            new("RESPONSE", "AssetOverview", new()
            {
                [0] = now, [2] = new long[] { 3007, 3003, 3005 }, [3] = new long[] { 1, 3, 4 },
                [4] = new long[] { 1234, 56, 7 }, [5] = new long[] { 4_567_890_000, 120_000_000, 5_000_000 },
                [6] = new[] { "", "Alt Char", "" }, [8] = new[] { "", "3003", "BLACKBANK-3005" },
            }),
            // An opened bank: two tabs, four stacks, one item index the client could not resolve.
            new("RESPONSE", "BankVaultContents", new()
            {
                [0] = 3005L, [2] = new[] { "Main", "Gear" }, [3] = new long[] { 0, 0, 1, 1 },
                [4] = new long[] { 1201, 1202, 4321, 1301 }, [5] = new[] { "T4_BAG", "T5_BAG", "", "T6_HEAD_LEATHER_FEY@2" },
                [6] = new[] { "Bag", "Large Bag", "", "Leather Hood" }, [7] = new long[] { 1, 12 + round, 3, 1 },
                [8] = new[] { "", "", "", "Alt Char" },
            }),
            // Own open orders (one sell, one buy), then two marketplace summary mails and their reads.
            new("RESPONSE", "AuctionGetMyOpenAuctions", new() { [0] = new[]
            {
                $"{{\"Id\":123456789012,\"ItemTypeId\":\"T4_BAG\",\"QualityLevel\":1,\"UnitPriceSilver\":35000000,\"Amount\":{10 + round},\"AuctionType\":\"offer\",\"Expires\":\"{utc.AddDays(7):s}\",\"LocationId\":3005}}",
                $"{{\"Id\":123456789013,\"ItemTypeId\":\"T5_BAG\",\"QualityLevel\":2,\"UnitPriceSilver\":20000000,\"Amount\":5,\"AuctionType\":\"request\",\"Expires\":\"{utc.AddDays(3):s}\",\"LocationId\":4002}}",
            } }),
            new("RESPONSE", "GetMailInfos", new()
            {
                [3] = new[] { 700L + round * 2, 701L + round * 2 }, [7] = new[] { "Caerleon", "Fort Sterling" },
                [11] = new[] { "MARKETPLACE_SELLORDER_FINISHED_SUMMARY", "MARKETPLACE_BUYORDER_EXPIRED_SUMMARY" },
                [12] = new[] { utc.AddMinutes(-30).Ticks, utc.AddMinutes(-5).Ticks },
            }),
            new("RESPONSE", "ReadMail", new() { [0] = 700L + round * 2, [1] = $"{10 + round}|T4_BAG|{(10 + round) * 35_000_000L}|35000000" }),
            new("RESPONSE", "ReadMail", new() { [0] = 701L + round * 2, [1] = "2|10|20000000|T5_BAG|123" }),
            // Destiny-board skill indexes (key 1) and their levels (key 2).
            new("EVENT", "DestinyBoardInfo", new() { [1] = new[] { 39, 43, 201, 676 }, [2] = new[] { 50 + round, 30, 12, 80 } }),
        ];
    }

    static readonly string[] WorldEventStates = ["announced", "open", "contested", "closed"];

    /// <summary>The stand-in client's world-event signal (id at key 0, state at key 1); its state moves on each round.</summary>
    public static Step WorldEvent(string name, int round) =>
        new("EVENT", name, new() { [0] = 7L, [1] = WorldEventStates[round % WorldEventStates.Length] });
}
