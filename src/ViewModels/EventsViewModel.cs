/*
 * Presents an events feed as two bindable row lists and a one-line status summary. The constructor
 * subscribes Refresh to the feed's Changed event and calls it once, so the lists are filled at
 * construction and then rebuilt wholesale on each change rather than patched. Detections are
 * listed most recently seen first, and all timestamps are shown as local HH:mm:ss text.
 */
using System.Collections.ObjectModel;
using System.Linq;
using VeldeRo.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VeldeRo.App.ViewModels;

public partial class EventsViewModel : ObservableObject
{
    private readonly EventsFeed _feed;

    [ObservableProperty]
    private bool _captureRunning;

    [ObservableProperty]
    private bool _feedEnabled;

    /// <summary>
    /// Computed on read, so it raises no change notice itself; the two partial change hooks at the
    /// end raise it whenever either flag flips.
    /// </summary>
    public string StatusLine =>
        $"capture {(CaptureRunning ? "on" : "off")} · feed {(FeedEnabled ? "enabled" : "disabled in Settings")}";

    public ObservableCollection<EventCandidateRow> Candidates { get; } = new();
    public ObservableCollection<EventDetectionRow> Detections { get; } = new();

    public bool HasDetections => Detections.Count > 0;

    public EventsViewModel(EventsFeed feed)
    {
        _feed = feed;
        _feed.Changed += Refresh;
        Refresh();
    }

    private void Refresh()
    {
        Candidates.Clear();
        // A candidate with no LastSeenUtc shows "-" instead of a time.
        foreach (var status in _feed.CandidateStatuses)
            Candidates.Add(new EventCandidateRow(
                status.Name,
                status.Code.ToString(),
                status.Hits.ToString(),
                status.LastSeenUtc?.ToLocalTime().ToString("HH:mm:ss") ?? "-"));

        Detections.Clear();
        foreach (var d in _feed.Detections.OrderByDescending(d => d.LastSeenUtc))
            Detections.Add(new EventDetectionRow(
                d.Id,
                d.Label,
                d.State.Length > 0 ? d.State : "-",
                d.FirstSeenUtc.ToLocalTime().ToString("HH:mm:ss"),
                d.LastSeenUtc.ToLocalTime().ToString("HH:mm:ss"),
                d.Count.ToString()));
        // HasDetections is derived from Detections and has no setter, so the UI only re-reads it
        // because of this explicit notice after the rebuild.
        OnPropertyChanged(nameof(HasDetections));
    }

    partial void OnCaptureRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusLine));
    }

    partial void OnFeedEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusLine));
    }
}
