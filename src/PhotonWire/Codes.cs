namespace VeldeRo.PhotonWire;

// The program's compiled code tables: every packet name the trackers match, with the game code
// (parameter 252 of an event, 253 of an operation) this build expects. The protocol scan diffs
// the installed client's enums of the same names against these.

public enum EventCodes
{
    HealthUpdate = 6,
    NewCharacter = 29,
    NewBuilding = 38,
    LaborerObjectInfo = 56,
    LaborerObjectJobInfo = 57,
    TakeSilver = 62,
    UpdateMoney = 81,
    UpdateFame = 82,
    AddSilver = 83,
    SilverMessageReceived = 84,
    UpdateReSpecPoints = 85,
    UpdateCurrency = 86,
    UpdateFactionStanding = 87,
    InCombatStateUpdate = 92,
    DestinyBoardInfo = 113,
    PartyJoined = 212,
    PartyDisbanded = 213,
    PartyPlayerJoined = 214,
    PartyPlayerLeft = 215,
    FarmableObjectInfo = 201,
    FarmBuildingInfo = 202,
    BoostFarmable = 204,
    MightAndFavorReceivedEvent = 351,
}

public enum OperationCodes
{
    Join = 2,
    ChangeCluster = 35,
    AuctionGetOffers = 76,
    AuctionGetRequests = 77,
    AuctionGetMyOpenAuctions = 79,
    GetMailInfos = 150,
    ReadMail = 151,
    FarmableHarvest = 189,
    AssetOverview = 260,
    BankVaultContents = 261,
}

public static class CompiledCodes
{
    static readonly Dictionary<int, string> Events = Enum.GetValues<EventCodes>().ToDictionary(e => (int)e, e => e.ToString());
    static readonly Dictionary<int, string> Ops = Enum.GetValues<OperationCodes>().ToDictionary(e => (int)e, e => e.ToString());

    /// <summary>Compiled name of a code for "EVENT" or "OP" (requests and responses); "" when unknown.</summary>
    public static string NameOf(bool isEvent, int code) =>
        (isEvent ? Events : Ops).TryGetValue(code, out var n) ? n : "";
}
