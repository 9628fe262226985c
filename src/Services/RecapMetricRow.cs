/*
 * Holds one labelled metric's totals and hourly rates for session and activity.
 */
namespace VeldeRo.App.Services;

public sealed record RecapMetricRow(
    RecapMetric Metric,
    string Label,
    double SessionTotal,
    double SessionPerHour,
    double ActivityTotal,
    double ActivityPerHour);
