/*
 * Gathers each on-disk location the app uses under one folder in the roaming application-data
 * directory, so callers never build these paths themselves. Each path is recomputed on every
 * access from BaseDir, and nothing here creates the folder or the files.
 */
using System;
using System.IO;

namespace VeldeRo.App.Services;

public static class AppPaths
{
    /// <summary>
    /// DoNotVerify returns the application-data path without checking that the folder exists, so
    /// BaseDir is available even before anything has been written.
    /// </summary>
    public static string BaseDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "VeldeRo");

    public static string Settings => Path.Combine(BaseDir, "settings.json");
    public static string DeviceKey => Path.Combine(BaseDir, "device.key");
    public static string OauthTokens => Path.Combine(BaseDir, "oauth.tokens");
    public static string ProtocolState => Path.Combine(BaseDir, "protocol-scan.json");
    public static string ProtocolOverrides => Path.Combine(BaseDir, "protocol-overrides.json");
    public static string Islands => Path.Combine(BaseDir, "islands.json");
    public static string Market => Path.Combine(BaseDir, "market.json");
    /// <summary>
    /// Logs names a directory, not a single file.
    /// </summary>
    public static string Logs => Path.Combine(BaseDir, "logs");
    public static string Overlay => Path.Combine(BaseDir, "overlay.json");
    public static string Bank => Path.Combine(BaseDir, "bank.json");
    public static string BankItems => Path.Combine(BaseDir, "bank-items.json");
    public static string Wallet => Path.Combine(BaseDir, "wallet.json");
    /// <summary>
    /// IconCache is likewise a directory.
    /// </summary>
    public static string IconCache => Path.Combine(BaseDir, "icon-cache");
    public static string Recap => Path.Combine(BaseDir, "recap.json");
    public static string Combat => Path.Combine(BaseDir, "combat.json");
    public static string Fights => Path.Combine(BaseDir, "fights.json");
    public static string MapsHistory => Path.Combine(BaseDir, "maps-history.json");
    public static string Players => Path.Combine(BaseDir, "players.json");
}
