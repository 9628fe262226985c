using Avalonia.Controls;

namespace VeldeRo.App.Views;

public partial class BankView : UserControl
{
    /// <summary>Loads the markup; its bindings expect a BankViewModel DataContext.</summary>
    public BankView() => InitializeComponent();
}
