using Avalonia.Controls;

namespace VeldeRo.App.Views;

public partial class IslandsView : UserControl
{
    /// <summary>
    /// Loads the markup; its bindings expect an IslandsViewModel DataContext.
    /// </summary>
    public IslandsView() => InitializeComponent();
}
