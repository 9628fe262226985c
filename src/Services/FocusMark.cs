namespace VeldeRo.App.Services;

/// <summary>
/// Focus marker on the island map: position, crop name and time of marking.
/// </summary>
public sealed record FocusMark(float PosX, float PosY, string Crop, DateTime MarkedAtUtc);
