namespace VeldeRo.App.Services;

/// <summary>
/// Live status of a packet-name candidate for the diagnostics view.
/// </summary>
/// <param name="Name">Name of the candidate.</param>
/// <param name="Code">Code of the candidate.</param>
/// <param name="Hits">Number of hits for this code.</param>
/// <param name="LastSeenUtc">Time of the last hit.</param>
public sealed record IslandCandidateStatus(string Name, short Code, long Hits, DateTime? LastSeenUtc);
