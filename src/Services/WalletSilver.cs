/*
 * Pairs a silver amount with the UTC time it was captured.
 */
namespace VeldeRo.App.Services;

public sealed record WalletSilver(long Silver, System.DateTime CapturedAtUtc);
