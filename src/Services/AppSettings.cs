namespace VeldeRo.App.Services;

/// <summary>
/// User preferences. The captured-stream toggles choose which independent feeds
/// the client sends to the server. Destiny is on by default.
/// </summary>
public sealed record AppSettings(
    string ServerUrl = AppSettings.DefaultServerUrl,
    string? AlbionClientPath = null,
    bool FeedDestiny = true,
    bool FeedMarket  = true,
    bool FeedEvents  = false,   // Server event creation/changes. Off by default.
    bool FeedIslandTimers = false,
    bool CaptureOn   = true,    // user-controlled live-capture pause
    bool ServerCaptureAllowed = true, // "allow other group members to capture"
    bool CertPinning = true,    // verify the server's certificate fingerprint. Off = dev escape hatch.
    string[]? CertPins = null,  // SHA-256 fingerprints to accept. Null/empty = built-in default.
    bool FeedBank = false,      // 🏦 opt-in bank feed.
    bool BankLeaderboardOptIn = false, // ⛁ opt-in: rows attributed to your name in the bank leaderboard.
    bool FeedPlayerLog = false, // 📜 opt-in player log feed.
    bool PlayerLogIgnoreOwn = true, // ignore own character kills by default.
    bool RaidMergeEnabled = false, // 🗺️ Raid Tracker — share observed raid squares to a group-scoped map.
    string? RaidGroupToken = null, // group key. Empty = local-only.
    bool SidebarCollapsed = false // persists the desktop UI's icon-only vs full-text left-rail state.
)
{
    /// <summary>
    /// Must stay a const because it is used as a default parameter value, which has to be a
    /// compile-time constant. Load also maps the legacy host onto it.
    /// </summary>
    public const string DefaultServerUrl = "https://veldero.example";

    /// <summary>
    /// Shared instance with every default; Load returns it when the settings file is missing or
    /// unreadable.
    /// </summary>
    public static readonly AppSettings Default = new();
}
