using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace VeldeRo.App.Services;

/// <summary>Text to the system clipboard through the main window once it is attached.</summary>
public sealed class ClipboardService
{
    private TopLevel? _host;

    public void Attach(TopLevel host) => _host = host;

    public async Task CopyAsync(string text)
    {
        try
        {
            if (_host?.Clipboard is { } cb) await cb.SetTextAsync(text);
        }
        catch (Exception ex) { Log.Error("clipboard: " + ex.Message); }
    }
}
