/*
 * Immutable payment record with a whole-number long Amount; due date, paid time and note may be
 * null.
 */
namespace VeldeRo.App.Services;

public sealed record AppPayment(
    string Id,
    string Direction,
    long Amount,
    string Status,
    string Period,
    DateTimeOffset? DueDate,
    DateTimeOffset? PaidAt,
    string? Note,
    DateTimeOffset CreatedAt);
