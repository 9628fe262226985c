using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace VeldeRo.App.Services;

public sealed record ToastItem(string Title, string Message, bool IsError);

/// <summary>
/// Short notices in the main window's corner. Callable from any thread; notices raised before the
/// window is attached are held and shown once it is.
/// </summary>
public sealed class ToastService
{
    private readonly List<ToastItem> _pending = new();
    private bool _attached;

    public TimeSpan ShowFor { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Shown toasts; touched on the UI thread only.</summary>
    public ObservableCollection<ToastItem> Items { get; } = new();

    public void Info(string title, string message) => Show(new ToastItem(title, message, false));
    public void Error(string title, string message) => Show(new ToastItem(title, message, true));

    private void Show(ToastItem t)
    {
        Log.Info($"toast: {t.Title} - {t.Message}");
        lock (_pending)
        {
            if (!_attached) { _pending.Add(t); return; }
        }
        Dispatcher.UIThread.Post(() => Add(t));
    }

    /// <summary>Called by the shell once the window is up (UI thread).</summary>
    public void Attach()
    {
        ToastItem[] held;
        lock (_pending)
        {
            _attached = true;
            held = _pending.ToArray();
            _pending.Clear();
        }
        foreach (var t in held) Add(t);
    }

    private void Add(ToastItem t)
    {
        Items.Add(t);
        while (Items.Count > 4) Items.RemoveAt(0);
        DispatcherTimer.RunOnce(() => Items.Remove(t), ShowFor);
    }
}
