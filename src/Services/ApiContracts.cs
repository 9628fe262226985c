/*
 * Immutable positional records carrying cycle, message, permission, pay and notification data; as
 * records they compare by value, so two instances with equal fields are equal.
 */
using System;
using System.Collections.Generic;

namespace VeldeRo.App.Services;

public sealed record AppCycle(string Id, string Day, int Islands, long Amount, string Notes, string Source, DateTimeOffset CreatedAt);
public sealed record AppMessage(string Id, string SenderUserId, string SenderName, string Body, DateTimeOffset CreatedAt);
public sealed record AppViewerCan(bool Payments, bool Cycles, bool PaySettings, bool IslandSetup);
/// <summary>
/// Every member is nullable, so consumers must handle each field being absent.
/// </summary>
public sealed record AppPayConfig(long? DefaultPayPerIsland, int? PayoutDayOfWeek, string? PayoutCadence);
public sealed record AppPermissions(bool? ManagerEditPayments, bool? ManagerEditCycles, bool? ManagerEditPaySettings, bool? ManagerEditIslandSetup);
public sealed record AppNotifications(bool? Enabled, string Url, IReadOnlyList<string> Events, bool? HasUrl);
