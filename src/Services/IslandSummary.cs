using System;

namespace VeldeRo.App.Services;

/// <summary>Read-model for a single island (instance).</summary>
public sealed record IslandSummary(
    string InstanceGuid, string DisplayName, string Owner, string Biome,
    bool IsGuild, bool Tracked, DateTime LastVisitedUtc,
    DateTime? NextReadyUtc, int ReadyCount, int GrowingCount, int PlotCount,
    DateTime? NextReady2Utc = null, int LaterReadyCount = 0);
