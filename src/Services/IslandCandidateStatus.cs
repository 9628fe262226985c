namespace VeldeRo.App.Services;

/// <summary>
/// Live-Status eines IslandProcessTimer-Kandidaten für die Diagnose-Ansicht.
/// </summary>
/// <param name="Name">Name des Kandidaten.</param>
/// <param name="Code">Kennung des Kandidaten.</param>
/// <param name="Hits">Anzahl der Treffer für diesen Code.</param>
/// <param name="LastSeenUtc">Zeitpunkt des letzten Treffers.</param>
public sealed record IslandCandidateStatus(string Name, short Code, long Hits, DateTime? LastSeenUtc);
