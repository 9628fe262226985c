/*
 * Captures one activity immutably, with each metric's total and per-hour figure.
 */
using System.Collections.Generic;

namespace VeldeRo.App.Services;

public sealed record RecapActivitySnapshot(
    int Index,
    string Name,
    bool IsActive,
    double ActiveSeconds,
    IReadOnlyList<(RecapMetric Metric, double Total, double PerHour)> Metrics);
