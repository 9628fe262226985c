/*
 * Creates the main window with a new view model as its data context, then passes the window to
 * that view model once loading finishes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using VeldeRo.App.ViewModels;

namespace VeldeRo.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainWindowViewModel();
    }

    /// <summary>
    /// The window is attached here, not in the constructor, so the view model gets it only after
    /// load; if DataContext is replaced by a different type, attachment is skipped.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        (DataContext as MainWindowViewModel)?.AttachHost(this);
    }
}
