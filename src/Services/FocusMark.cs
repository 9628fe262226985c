namespace VeldeRo.App.Services;

/// <summary>
/// Focus-Marker der Inselkarte: Position, Crop-Bezeichnung und Zeitpunkt der Markierung.
/// </summary>
public sealed record FocusMark(float PosX, float PosY, string Crop, DateTime MarkedAtUtc);
