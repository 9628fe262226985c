using Avalonia.Controls;
using Avalonia.Interactivity;
using VeldeRo.App.ViewModels;

namespace VeldeRo.App.Views;

public partial class MapsView : UserControl
{
    public MapsView() => InitializeComponent();

    // The ListBox's SelectedItems is the multi-selection the VM drives Copy
    // and Total off -- forward it whenever the selection changes.
    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Sends the ListBox's whole current selection rather than the event's delta, and does
        // nothing until a MapsViewModel is bound.
        if (DataContext is MapsViewModel vm && sender is ListBox lb)
            vm.UpdateSelection(lb.SelectedItems);
    }
}
