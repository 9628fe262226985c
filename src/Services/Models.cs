namespace VeldeRo.App.Services;

/// <summary>
/// Response of <c>GET /api/app/config</c>.
/// </summary>
public sealed record ConfigResponse(
    bool CaptureEnabled,
    string MinAppVersion,
    ConfigFeeds Feeds,
    System.Text.Json.JsonElement ProtocolOverrides,
    ConfigUser User,
    string Region,
    IReadOnlyList<string>? CertPins = null
);

/// <summary>Report of one protocol change found by the scan.</summary>
public sealed record ProtocolChangeDto(
    string Enum,
    string Type,
    string Name,
    int? AppCode,
    int? ClientCode
);

/// <summary>Payload sent to <c>POST /api/app/protocol-report</c>.</summary>
public sealed record ProtocolReportPayload(
    string Fingerprint,
    string ClientVersion,
    IReadOnlyList<ProtocolChangeDto> Changes
);

/// <summary>Destiny sync payload.</summary>
public sealed record DestinySyncPayload(
    string CharacterId,
    IReadOnlyDictionary<string, int> Levels,
    DateTimeOffset CapturedAt
);

/// <summary>One item and quality price row of a market sync push (silver).</summary>
public sealed record MarketPriceDto(
    string ItemId,
    int Quality,
    long SellPriceMin,
    long SellPriceMax,
    long BuyPriceMin,
    long BuyPriceMax,
    DateTimeOffset ObservedAt
);
