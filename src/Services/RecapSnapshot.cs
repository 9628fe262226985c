/*
 * Immutable record holding one recap's state, timing, metric rows and activity snapshots;
 * FactionCity defaults to null when omitted.
 */
namespace VeldeRo.App.Services;

public sealed record RecapSnapshot(
    RecapState State,
    string? ActiveActivityName,
    double SessionActiveSeconds,
    DateTime? StartedUtc,
    DateTime? StoppedUtc,
    IReadOnlyList<RecapMetricRow> Metrics,
    IReadOnlyList<RecapActivitySnapshot> Activities,
    string? FactionCity = null);
