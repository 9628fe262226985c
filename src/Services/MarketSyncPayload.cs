/*
 * Immutable records that carry one captured market snapshot of prices and orders, which can be
 * tagged with a region and a location.
 */
using System;
using System.Collections.Generic;

namespace VeldeRo.App.Services;

/// <summary>
/// Side and State are plain strings, and Expires may be null.
/// </summary>
public sealed record MarketOrderDto(
    string Id,
    string ItemId,
    int Quality,
    string Side,
    int Amount,
    long UnitPriceSilver,
    DateTimeOffset? Expires,
    string State,
    DateTimeOffset UpdatedAt);

public sealed record MarketSyncPayload(
    DateTimeOffset CapturedAt,
    string? Region,
    string? LocationId,
    IReadOnlyList<MarketPriceDto> Prices,
    IReadOnlyList<MarketOrderDto> Orders);
