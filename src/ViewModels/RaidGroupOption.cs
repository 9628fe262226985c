namespace VeldeRo.App.ViewModels;

/// <summary>An approved raid group in the Settings picker, matched by Token.</summary>
public sealed record RaidGroupOption(string Token, string Name)
{
    public override string ToString() => Name;
}
