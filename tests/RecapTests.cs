/*
 * Runs the built program's --recap-check and --overlay-check switches; each passes on exit code 0
 * with its ALL PASS line.
 */
using Xunit;

namespace VeldeRo.App.Tests;

public class RecapTests
{
    [Fact]
    public void RecapCheck()
    {
        var (exit, output) = CheckRunner.Run("--recap-check");
        Assert.True(exit == 0 && output.Contains("recap-check: ALL PASS"), output);
    }

    [Fact]
    public void OverlayCheck()
    {
        var (exit, output) = CheckRunner.Run("--overlay-check");
        Assert.True(exit == 0 && output.Contains("overlay-check: ALL PASS"), output);
    }
}
