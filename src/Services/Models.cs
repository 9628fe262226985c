namespace VeldeRo.App.Services;

/// <summary>
/// Ответ <c>GET /api/app/config</c>.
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

/// <summary>Отчёт о неизвестном протоколе.</summary>
public sealed record ProtocolChangeDto(
    string Enum,
    string Type,
    string Name,
    int? AppCode,
    int? ClientCode
);

/// <summary>Пакет отправки в <c>POST /api/app/protocol-report</c>.</summary>
public sealed record ProtocolReportPayload(
    string Fingerprint,
    string ClientVersion,
    IReadOnlyList<ProtocolChangeDto> Changes
);

/// <summary>Пакет синхронизации Destiny.</summary>
public sealed record DestinySyncPayload(
    string CharacterId,
    IReadOnlyDictionary<string, int> Levels,
    DateTimeOffset CapturedAt
);

/// <summary>Цена предмета с Albion Data Project.</summary>
public sealed record MarketPriceDto(
    string ItemId,
    int Quality,
    long SellPriceMin,
    long SellPriceMax,
    long BuyPriceMin,
    long BuyPriceMax,
    DateTimeOffset ObservedAt
);
