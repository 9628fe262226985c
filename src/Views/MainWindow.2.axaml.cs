using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using VeldeRo.App.ViewModels;

namespace VeldeRo.App.Views;

public partial class MainWindow : Window
{
}
