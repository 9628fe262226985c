/*
 * Checks ProtocolScanService, which reads a game client folder written by StandInClient.Write. It
 * compares the names found there with the EventCodes and OperationCodes enums and reports added,
 * removed and shifted codes. It also reports a fingerprint, and LowConfidence when the anchor is
 * moved. A missing folder or cut metadata ends with Ok false and an error text.
 */
using Xunit;
using VeldeRo.App.Services;
using VeldeRo.PhotonWire;
using VeldeRo.Stubs.GameClient;

namespace VeldeRo.App.Tests;

public class ScanTests
{
    /// <summary>
    /// Writes a fresh client into a new temporary folder; shiftAnchor writes it with the anchor
    /// moved.
    /// </summary>
    static string NewClient(bool shiftAnchor = false)
    {
        var dir = Directory.CreateTempSubdirectory("veldero-client-").FullName;
        StandInClient.Write(dir, shiftAnchor);
        return dir;
    }

    [Fact]
    public void ScanCheckPrintsClientAndChanges()
    {
        var home = Directory.CreateTempSubdirectory("veldero-home-").FullName;
        // The client goes to the default folder under this HOME, so the check finds it without
        // being given a path.
        StandInClient.Write(StandInClient.DefaultDir(home));
        var (exit, output) = CheckRunner.RunIn(home, "--scan-check");
        Assert.True(exit == 0, output);
        Assert.Contains($"client v{StandInClient.Version}", output);
        Assert.Contains("scan-check: fingerprint ", output);
        Assert.Contains("3 added, 2 removed, 3 shifted", output);
    }

    [Fact]
    public void ScanDiffsTheClientByName()
    {
        var r = new ProtocolScanService().Scan(NewClient());
        Assert.True(r.Ok, r.Error);
        Assert.False(r.LowConfidence);
        Assert.Equal((3, 2, 3), (r.AddedCount, r.RemovedCount, r.ShiftedCount));
        // Shifted keeps the enum's value and the client's new value, 88. Added has no old value,
        // and Removed has no new one.
        Assert.Contains(new ProtocolChange(ProtocolChangeType.Shifted, "EventCodes", "UpdateFame", (int)EventCodes.UpdateFame, 88), r.Changes);
        Assert.Contains(new ProtocolChange(ProtocolChangeType.Added, "OperationCodes", "GetClusterMapInfo", null, 301), r.Changes);
        Assert.Contains(new ProtocolChange(ProtocolChangeType.Removed, "OperationCodes", "ReadMail", (int)OperationCodes.ReadMail, null), r.Changes);
        // Two clients written separately give the same fingerprint.
        Assert.Equal(r.Fingerprint, new ProtocolScanService().Scan(NewClient()).Fingerprint);
    }

    [Fact]
    public void MovedAnchorIsLowConfidence()
    {
        var r = new ProtocolScanService().Scan(NewClient(shiftAnchor: true));
        Assert.True(r.Ok && r.LowConfidence);
    }

    [Fact]
    public void MissingClientFails()
    {
        var r = new ProtocolScanService().Scan(Path.Combine(Path.GetTempPath(), "veldero-no-such-client"));
        Assert.False(r.Ok);
        Assert.False(string.IsNullOrEmpty(r.Error));
    }

    [Fact]
    public void TruncatedMetadataFails()
    {
        // Scan also takes the path of global-metadata.dat itself; cutting the file to half its
        // length makes the read fail.
        var meta = Directory.EnumerateFiles(NewClient(), "global-metadata.dat", SearchOption.AllDirectories).Single();
        var bytes = File.ReadAllBytes(meta);
        File.WriteAllBytes(meta, bytes[..(bytes.Length / 2)]);
        var r = new ProtocolScanService().Scan(meta);
        Assert.False(r.Ok);
        Assert.Contains("metadata", r.Error);
    }
}
