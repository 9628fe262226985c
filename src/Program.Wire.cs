using VeldeRo.App.Services;
using VeldeRo.PhotonWire;

namespace VeldeRo.App;

partial class Program
{
    static int WireCheck()
    {
        Console.WriteLine("wire-check: FAILED");
        return 1;
    }
}
