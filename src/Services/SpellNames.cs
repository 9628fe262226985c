namespace VeldeRo.App.Services;

/// <summary>
/// Spell index → display name / unique name. No spell table ships with the app, so every index
/// shows by number and has no icon.
/// </summary>
public sealed class SpellNames
{
    public static SpellNames Shared { get; } = new();

    public string DisplayName(int index) => index < 0 ? "Other" : "Spell " + index;

    /// <summary>"" when unknown; the row then loads no icon.</summary>
    public string UniqueNameFor(int index) => "";
}
