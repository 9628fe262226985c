namespace VeldeRo.App.Services;

/// <summary>Whose combat lines the Combat feed keeps.</summary>
public enum CombatScope
{
    /// <summary>
    /// Members run from narrowest to widest scope, so each includes the lines kept by the one
    /// before.
    /// </summary>
    Self,  // your own casts
    Party, // self + the party
    All,   // whole zone (unfiltered)
}
