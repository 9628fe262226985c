/*
 * Immutable snapshot pairing a region with raw JSON data and optional sync time.
 */
using System.Text.Json;

namespace VeldeRo.App.Services;

public sealed record AppSnapshot(
    string Region,
    JsonElement Data,
    int PlotCount,
    DateTimeOffset? LastSyncedAt);
