namespace VeldeRo.App.Services;

/// <summary>
/// A positional slot inside an island region, with optional alternate coordinates.
/// </summary>
/// <param name="Index">Index of the slot.</param>
/// <param name="X">Primary X coordinate.</param>
/// <param name="Y">Primary Y coordinate.</param>
/// <param name="IsLarge">True for a large-size slot.</param>
/// <param name="AltX">Alternate X. Null = no alt.</param>
/// <param name="AltY">Alternate Y.</param>
/// <param name="AltCondLargeSlot">Condition for the alternate coordinates, tied to a large slot.</param>
/// <param name="AltCondSmallSlot">Condition for the alternate coordinates, tied to a small slot.</param>
public sealed record IslandSlot(
    int Index,
    double X,
    double Y,
    bool IsLarge,
    double? AltX = null,
    double? AltY = null,
    int? AltCondLargeSlot = null,
    int? AltCondSmallSlot = null);
