using Avalonia.Controls;

namespace VeldeRo.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new ViewModels.MainWindowViewModel();
    }

    /// <summary>
    /// Attaches the host after loading; skipped if DataContext was replaced by another type.
    /// </summary>
    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        (DataContext as ViewModels.MainWindowViewModel)?.AttachHost(this);
    }
}
