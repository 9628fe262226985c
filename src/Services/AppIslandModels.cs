/*
 * Immutable records describing islands as summary cards, plus membership links between an owner
 * user and a member user.
 */
namespace VeldeRo.App.Services;

public sealed record AppIslandCard(
    string Id,
    string Relationship,
    string Status,
    string CounterpartyUserId,
    string CounterpartyName,
    int PlotCount,
    DateTimeOffset? LastSyncedAt);

/// <summary>
/// Holds cards in two read-only lists, owned and joined.
/// </summary>
public sealed record AppIslandList(
    IReadOnlyList<AppIslandCard> Owned,
    IReadOnlyList<AppIslandCard> Joined);

public sealed record AppMembership(
    string Id,
    string Relationship,
    string Status,
    string OwnerUserId,
    string MemberUserId);
