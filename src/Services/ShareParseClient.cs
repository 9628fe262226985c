/*
 * Immutable records carry shared fight results and raid-group data, and the fight and raid-slice
 * payloads reuse one per-combatant row shape.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VeldeRo.App.Services;

/// <summary>
/// One combatant's totals and per-second rates for a fight.
/// </summary>
public sealed record FightShareRowDto(
    string Name,
    long Damage,
    double Dps,
    long Heal,
    double Hps,
    long Taken,
    double CombatSeconds,
    double ShareOfTotal);

public sealed record FightSharePayload(
    string Label,
    DateTimeOffset StartedUtc,
    int DurationSec,
    string? Zone,
    IReadOnlyList<FightShareRowDto> Rows);

/// <summary>
/// Outcome of sharing a fight, with its token and URL.
/// </summary>
public sealed record FightShareResult(bool Ok, string Token, string Url);

/// <summary>A guild raid slice upload, grouped by the server-issued GroupToken.</summary>
public sealed record RaidSlicePayload(
    string GroupToken,
    DateTimeOffset StartedUtc,
    int DurationSec,
    string? Zone,
    IReadOnlyList<FightShareRowDto> Rows);

/// <summary>
/// A raid group with its upload and approval flags.
/// </summary>
public sealed record RaidGroupDto(
    string Token,
    string Name,
    bool MayUpload,
    bool Approved);

/// <summary>
/// A newly created raid group, including its invite code.
/// </summary>
public sealed record CreatedRaidGroup(string Token, string Name, string InviteCode);
