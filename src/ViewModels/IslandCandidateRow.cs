namespace VeldeRo.App.ViewModels;

/// One candidate island in the island list. Pure record so the four fields get value equality.
public sealed record IslandCandidateRow(string Name, string Code, string Hits, string LastSeen);
