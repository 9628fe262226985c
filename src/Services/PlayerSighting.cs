/*
 * Mutable record of one observed player: name, optional guild and alliance, last zone, first and
 * last sighting times, and a sighting count.
 */
namespace VeldeRo.App.Services;

public sealed class PlayerSighting
{
    public string Name { get; set; } = "";
    public string? Guild { get; set; }
    public string? Alliance { get; set; }
    public string LastZone { get; set; } = "";
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public int TimesSeen { get; set; }
}
