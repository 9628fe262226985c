namespace VeldeRo.App.Services;

/// <summary>
/// Running production or recharge timer of an island plot.
/// </summary>
/// <param name="LastSeenUtc">Time of the last tick.</param>
public sealed record IslandTimer(
    long ObjectId,
    IslandTimerKind Kind,
    string Label,
    string Detail,
    DateTime? ReadyAtUtc,
    DateTime LastSeenUtc)
{
    /// <summary>
    /// These init-only members sit outside the positional constructor, so omitted ones stay false,
    /// zero or null.
    /// </summary>
    public bool HasActiveJob { get; init; }
    public int JournalItemId { get; init; }
    public long PlotKey { get; init; }
    public float? PosX { get; init; }
    public float? PosY { get; init; }
    public string? Tier { get; init; }
    public bool Focused { get; init; }
}
