using System;
using System.Collections.Generic;

namespace VeldeRo.App.Services;

/// <summary>One logged harvest of a plot: the items and counts it yielded.</summary>
public sealed record IslandHarvest(
    long ObjectId, long PlotKey, float? PosX, float? PosY,
    DateTime WhenUtc, string[] Items, int[] Counts);

/// <summary>Persisted state of a single island, keyed by its instance GUID.</summary>
public sealed class IslandRecord
{
    public string? Name {get;set;}
    public string? AutoName {get;set;}
    public string? Owner {get;set;}
    public string? OwnerOverride {get;set;}
    /// <summary>
    /// Starts empty rather than null, so a newly constructed record can take plot entries without a
    /// null check.
    /// </summary>
    public Dictionary<long, IslandTimer> Plots {get;set;} = new();
    public string? ClusterType {get;set;}
    public bool Tracked {get;set;}
    public DateTime FirstSeenUtc {get;set;}
    public DateTime LastVisitedUtc {get;set;}
    /// <summary>
    /// Also starts empty, so a new island with no logged harvests has a list instead of null.
    /// </summary>
    public List<IslandHarvest> Harvests {get;set;} = new();
    public string InstanceGuid {get;set;} = "";
    public List<FocusMark> Focuses {get;set;} = new();
}
