/*
 * Binds a supplied or freshly created InfoViewModel to the dialog and closes it from the header
 * button.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GeoConverterJP.ViewModels;

namespace GeoConverterJP.Views.Dialogs;

public partial class LicenseWindow : Window
{
    public LicenseWindow() : this(new InfoViewModel()) { }
    public LicenseWindow(InfoViewModel vm)
    {
        // Set before InitializeComponent, so bindings see the view model when the markup loads.
        DataContext = vm;
        InitializeComponent();
    }
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
