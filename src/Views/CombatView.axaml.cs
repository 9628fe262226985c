/*
 * Builds the view on construction and passes a list box's selected items to the bound
 * CombatViewModel whenever its selection changes.
 */
using Avalonia.Controls;
using VeldeRo.App.ViewModels;

namespace VeldeRo.App.Views;

public partial class CombatView : UserControl
{
    public CombatView()
    {
        BuildLayout();
    }

    private void OnSavedSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Does nothing until the DataContext is a CombatViewModel, for example before binding.
        if (DataContext is not CombatViewModel vm) return;
        if (sender is not ListBox lb) return;
        vm.UpdateSavedSelection(lb.SelectedItems);
    }
}
