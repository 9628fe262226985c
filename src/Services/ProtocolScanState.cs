using System.Text.Json;

namespace VeldeRo.App.Services;

/// <summary>The client revision last reported (<c>protocol-scan.json</c>), so a report is offered once per fingerprint.</summary>
public sealed record ProtocolScanState(string? LastNotifiedFingerprint, string? ClientVersion)
{
    /// <summary>
    /// A missing file and an unreadable one both give (null, null), meaning nothing has been
    /// reported yet.
    /// </summary>
    public static ProtocolScanState Load()
    {
        try
        {
            if (File.Exists(AppPaths.ProtocolState))
                return JsonSerializer.Deserialize<ProtocolScanState>(File.ReadAllText(AppPaths.ProtocolState)) ?? new(null, null);
        }
        catch { /* corrupt file: nothing reported yet */ }
        return new(null, null);
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.BaseDir);
            // Write errors are swallowed, so a fingerprint whose state is not saved can be offered
            // again on a later run.
            File.WriteAllText(AppPaths.ProtocolState, JsonSerializer.Serialize(this));
        }
        catch { /* best effort */ }
    }
}
