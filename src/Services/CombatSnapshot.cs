using System;
using System.Collections.Generic;

namespace VeldeRo.App.Services;

/// <summary>
/// Immutable meter row for combat review.
/// </summary>
public sealed record MeterRow(
    long Id,
    string Name,
    double Damage,
    double Dps,
    double Heal,
    double Hps,
    double Overheal,
    double TakenDamage,
    double ShareOfTotal,
    double ShareOfTop,
    double TakenShareOfTotal,
    double CombatSeconds,
    bool CombatTimeMeasured,
    IReadOnlyList<SpellBreakdownRow> Spells);

/// <summary>
/// Immutable snapshot of the meter state.
/// </summary>
public sealed record CombatSnapshot(
    CombatScope Scope,
    bool HasFight,
    bool Fighting,
    double ElapsedSeconds,
    double Burst5sDamage,
    DateTime? StartedUtc,
    IReadOnlyList<MeterRow> Rows,
    double TotalDamage,
    double TotalHeal,
    double TotalTaken,
    int FinishedFightCount,
    bool LocalKnown);
