namespace VeldeRo.App.Views;

public partial class CaptureLogView : global::Avalonia.Controls.UserControl
{
    public CaptureLogView()
    {
        // Builds the AXAML controls; compiled bindings expect a CaptureLogViewModel DataContext.
        InitializeComponent();
    }
}
