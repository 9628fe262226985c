namespace VeldeRo.App.ViewModels;

/// <summary>
/// Row for the Dashboard bonus list card:
/// a pill label, the city, and the detail text.
/// </summary>
public sealed record BonusEntryRow(string Pill, string City, string Detail);

/// <summary>
/// Row for the Dashboard zones list card:
/// the zone's display name plus a time label.
/// </summary>
public sealed record DashZoneRow(string Name, string When);

/// <summary>
/// Row for the Dashboard fights list card:
/// fight label, sub-meta line, and the DPS text.
/// </summary>
public sealed record DashFightRow(string Label, string Meta, string Dps);
