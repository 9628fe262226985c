/*
 * Declares the immutable records that carry island data between this client and the server.
 * AppIslandDetail nests the membership, permission, payment, cycle, message and setup parts of one
 * island, while the records named ending in Body are what requests send. IslandSetupPatch appears
 * in both AppIslandSetup and IslandSetupBody, so a setup read from the server can be sent back in
 * the same shape.
 */
namespace VeldeRo.App.Services;

// Request and response bodies of the island routes in ApiClient (camelCase JSON, nulls left out).
public sealed record AppUploadKey(string Id, string Label, DateTimeOffset CreatedAt, DateTimeOffset? LastUsedAt, DateTimeOffset? RevokedAt);
public sealed record AppUploadKeyList(IReadOnlyList<AppUploadKey> Keys);

/// <summary>One island of the party's setup: its name and the setup fields.</summary>
public sealed record AppIslandSetup(string Name, IslandSetupPatch Setup);

/// <summary>
/// The configuration parts and the lists are nullable, so a detail that lacks them leaves those
/// members null rather than empty.
/// </summary>
public sealed record AppIslandDetail(
    string Id,
    AppMembership Membership,
    AppViewerCan Can,
    AppPayConfig? PayConfig,
    AppPermissions? Permissions,
    AppNotifications? Notifications,
    IReadOnlyList<AppPayment>? Payments,
    IReadOnlyList<AppCycle>? Cycles,
    IReadOnlyList<AppMessage>? Messages,
    IReadOnlyList<AppIslandSetup>? Islands,
    AppSnapshot? Snapshot);

/// <summary>Per-island setup; every field is nullable, so a null leaves the server's value unchanged.</summary>
public sealed record IslandSetupPatch(string? City = null, int? Tier = null, int? Plots = null, string? Crops = null, int? Laborers = null, string? Notes = null);

public sealed record CreateSelfBody(string? Region);
/// <summary>
/// Every field defaults to null, so a caller names only the settings it changes.
/// </summary>
public sealed record ConfigBody(
    long? DefaultPayPerIsland = null, int? PayoutDayOfWeek = null, string? PayoutCadence = null,
    bool? ManagerEditPayments = null, bool? ManagerEditCycles = null, bool? ManagerEditPaySettings = null, bool? ManagerEditIslandSetup = null,
    bool? NotificationsEnabled = null, string? NotificationUrl = null, IReadOnlyList<string>? NotificationEvents = null);
public sealed record IslandSetupBody(string Name, IslandSetupPatch Setup);
public sealed record AddIslandBody(string Name, string? City = null, int? Tier = null, int? Plots = null);
/// <summary>
/// IslandSync builds one item per tracked island summary, passing Owner and Biome as null when the
/// summary holds an empty string.
/// </summary>
public sealed record IslandSyncItem(
    string Guid, string Name, string? Owner, string? Biome, bool IsGuild, int PlotCount,
    DateTime? NextReadyUtc, int ReadyCount, int GrowingCount, DateTime LastVisitedUtc);
/// <summary>
/// IslandSync sends only the islands whose summary is tracked, so an untracked island is simply
/// absent from the list.
/// </summary>
public sealed record IslandBulkSyncBody(string? Region, IReadOnlyList<IslandSyncItem> Islands);
public sealed record RemoveIslandBody(string Name);
public sealed record RegionBody(string Region);
public sealed record AddPaymentBody(string Direction, long Amount, string? Period = null, DateTimeOffset? DueDate = null, string? Note = null, string? Status = null);
public sealed record SetPaymentStatusBody(string Status);
/// <summary>
/// Unlike AddPaymentBody, every field is positional with no default, so an update restates the
/// whole payment.
/// </summary>
public sealed record UpdatePaymentBody(string Direction, long Amount, string Status, string? Period, DateTimeOffset? DueDate, string? Note);
public sealed record CycleBody(string Day, int Islands, long Amount, string? Notes = null);
/// <summary>
/// Unlike CycleBody, whose Day, Islands and Amount are required, every field here is optional and
/// null leaves the stored value as it is.
/// </summary>
public sealed record UpdateCycleBody(string? Day = null, int? Islands = null, long? Amount = null, string? Notes = null);
public sealed record MessageBody(string Body);
public sealed record IntakeBody(string Code);
public sealed record MintKeyBody(string Label);
