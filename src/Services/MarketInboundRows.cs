using System;

namespace VeldeRo.App.Services;

/// <summary>Row grain for Albion inbound market trade batch.</summary>
public sealed record MarketTradeRow(
    long MailId,
    string ItemTypeId,
    int Quality,
    string Side,
    int Amount,
    long UnitPriceSilver,
    string State,
    DateTime TimeUtc);

/// <summary>Per-location summary of the inbound batch.</summary>
public sealed record MarketLocationSummary(
    string LocationId,
    int RowCount,
    int PendingCount,
    DateTime LastObservedUtc,
    DateTime? LastPushUtc);
