namespace VeldeRo.App.ViewModels;

/// <summary>
/// Market order row: item, side, quantity, unit price, the city the
/// order sits in, and its expiry.
/// </summary>
public sealed record MarketOrderDisplay(
    string Item, string Side, string Qty, string UnitPrice, string City, string Expires);

/// <summary>Asset location row: location name, row count, pending
/// count, last observed and last push.</summary>
public sealed record MarketLocationDisplay(
    string Location, string Rows, string Pending, string LastObserved, string LastPush);

/// <summary>Sighting row: item, side, quantity, unit price, state
/// and time.</summary>
public sealed record MarketTradeDisplay(
    string Item, string Side, string Qty, string UnitPrice, string State, string Time);

/// <summary>Diagnostic row for one packet name the market feed listens to.</summary>
public sealed record MarketCandidateRow(string Name, string Code, string Hits, string LastSeen);
