/*
 * Passes a ListBox's selected items on to the PlayersViewModel set as this view's DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VeldeRo.App.ViewModels;

namespace VeldeRo.App.Views;

public partial class PlayersView : UserControl
{
    public PlayersView()
    {
        InitializeComponent();
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Skips silently when the DataContext isn't a PlayersViewModel or the sender isn't a
        // ListBox.
        if (DataContext is PlayersViewModel vm && sender is ListBox lb)
        {
            vm.UpdateSelection(lb.SelectedItems);
        }
    }
}
