namespace VeldeRo.App.Services;

public sealed class ProtocolScanResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string? ClientVersion { get; init; }
    public string? MetadataPath { get; init; }
    /// <summary>Identifies the client revision (hash of its metadata file).</summary>
    public string Fingerprint { get; init; } = "";
    /// <summary>An anchor code (NewCharacter = 29) sits elsewhere in the client.</summary>
    public bool LowConfidence { get; init; }
    public IReadOnlyList<ProtocolChange> Changes { get; init; } = [];

    public int AddedCount => Changes.Count(c => c.Type == ProtocolChangeType.Added);
    public int RemovedCount => Changes.Count(c => c.Type == ProtocolChangeType.Removed);
    public int ShiftedCount => Changes.Count(c => c.Type == ProtocolChangeType.Shifted);
    public bool HasChanges => Changes.Count > 0;

    public static ProtocolScanResult Fail(string error) => new() { Ok = false, Error = error };
}
