using VeldeRo.App.Services;

namespace VeldeRo.App;

partial class Program
{
    // --overlay-check : the real OverlayServer on a free loopback port (filled in on the recap branch).
    private static async Task<int> OverlayCheck()
    {
        await Task.CompletedTask;
        Console.WriteLine("overlay-check: FAILED");
        return 1;
    }
}
