using System.Collections.Generic;

namespace VeldeRo.App.Services;

/// <summary>
/// 🏦 Bank inventory snapshot: capture time, total silver and one row per bank location.
/// </summary>
public sealed record BankSnapshot(
    System.DateTime CapturedAtUtc,
    long TotalSilver,
    IReadOnlyList<BankLocationRow> Rows);

/// <summary>
/// One row per bank location; counts and silver values are long to hold large totals.
/// </summary>
public sealed record BankLocationRow(
    string LocationId,
    string LocationName,
    int LocationType,
    long ItemCount,
    long EstimatedValueSilver,
    string OwnerName,
    string Tab);
