namespace VeldeRo.App.Services;

/// <summary>Which countdown bar an island card / party-island tile renders.</summary>
public enum IslandTimerKind { Crop, Pasture, Laborer, FarmBuilding, Journal, Building }
