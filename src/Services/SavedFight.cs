namespace VeldeRo.App.Services;

/// <summary>
/// A finished fight's self + party rows. A class, because the zone is filled in after the fight
/// ends; it round-trips through fights.json / combat.json.
/// </summary>
public sealed class SavedFight
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public double DurationSec { get; set; }
    public string Zone { get; set; } = "";
    public IReadOnlyList<MeterRow> Entities { get; set; } = [];
}

/// <summary>One of the last fights kept in memory, newest first; <see cref="Fight"/> is what a save stores.</summary>
public sealed record RecentFight(long Seq, DateTime StartedUtc, double DurationSec, double TotalDamage, string TopContributor, SavedFight Fight);

/// <summary>One actor of a two-fight comparison: A is the earlier fight, B the later, delta = B − A.</summary>
public sealed record FightDiffRow(string Name, double DamageA, double DpsA, double DamageB, double DpsB, double DeltaDamage, double DeltaDps);

/// <summary>One spell of an actor: Index is the HealthUpdate spell index, ShareOfActor a fraction of the actor's total.</summary>
public sealed record SpellBreakdownRow(int Index, double Damage, double Heal, int Ticks, double ShareOfActor);
