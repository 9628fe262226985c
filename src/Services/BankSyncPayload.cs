/*
 * Immutable records that carry one captured snapshot of silver holdings, with totals, an optional
 * liquid figure, an opt-in flag and a list of locations.
 */
using System;
using System.Collections.Generic;

namespace VeldeRo.App.Services;

/// <summary>
/// One entry per storage location, with a count and an estimated value; OwnerName may be null.
/// </summary>
public sealed record BankLocationDto(
    string LocationId,
    string LocationName,
    int LocationType,
    long ItemCount,
    long EstimatedValue,
    string? OwnerName,
    string Tab);

public sealed record BankSyncPayload(
    DateTimeOffset CapturedAt,
    long TotalSilver,
    long BanksSilver,
    long IslandsSilver,
    long? LiquidSilver,
    bool OptIn,
    IReadOnlyList<BankLocationDto> Locations);
