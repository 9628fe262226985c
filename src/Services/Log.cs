using System.Text;

namespace VeldeRo.App.Services;

/// <summary>
/// Append-only daily log files under AppPaths.Logs. Works without Init, from any thread, and never
/// throws; every line is flushed at once so Fatal survives a dying process.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private const int KeepDays = 7;

    public static string CurrentFile => Path.Combine(AppPaths.Logs, $"veldero-{DateTime.Now:yyyyMMdd}.log");

    /// <summary>Creates the folder and drops log files older than a week.</summary>
    public static void Init()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Logs);
            foreach (var f in Directory.GetFiles(AppPaths.Logs, "veldero-*.log"))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-KeepDays)) File.Delete(f);
        }
        catch { }
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Error(string message) => Write("ERROR", message);
    public static void Fatal(string message) => Write("FATAL", message);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.Logs);
                File.AppendAllText(CurrentFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}\n", Encoding.UTF8);
            }
        }
        catch { }
    }
}
