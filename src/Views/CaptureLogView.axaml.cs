using Avalonia.Controls;

namespace VeldeRo.App.Views;

public partial class CaptureLogView : UserControl
{
    public CaptureLogView()
    {
        // Builds the AXAML controls; compiled bindings expect a CaptureLogViewModel DataContext.
        InitializeComponent();
    }
}
