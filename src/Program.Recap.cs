using VeldeRo.App.Services;

namespace VeldeRo.App;

partial class Program
{
    // --recap-check : the real RecapTracker over a fixed clock (filled in on the recap branch).
    private static int RecapCheck()
    {
        Console.WriteLine("recap-check: FAILED");
        return 1;
    }
}
