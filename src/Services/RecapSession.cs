namespace VeldeRo.App.Services;

/// <summary>One recap session as saved in recap.json; the tracker mutates it in place.</summary>
public sealed class RecapSession
{
    public DateTime StartedUtc { get; set; }
    public DateTime? StoppedUtc { get; set; }
    public double ActiveSeconds { get; set; }
    /// <summary>-1 = no activity selected (session time only).</summary>
    public int ActiveActivityIndex { get; set; } = -1;
    public Dictionary<RecapMetric, double> Totals { get; set; } = new();
    public List<RecapActivity> Activities { get; set; } = new();
}

/// <summary>A named stretch of a session with its own clock and totals.</summary>
public sealed class RecapActivity
{
    public string Name { get; set; } = "";
    public double ActiveSeconds { get; set; }
    public Dictionary<RecapMetric, double> Totals { get; set; } = new();
}
