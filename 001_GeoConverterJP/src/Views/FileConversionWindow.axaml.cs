/*
 * Code-behind that loads the window's XAML layout and closes the window from its top-bar button.
 */
namespace GeoConverterJP.Views;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

/// <summary>
/// ファイル変換ウィンドウ: 上部バー + FileConversionView を配置
/// </summary>
public partial class FileConversionWindow : Window
{
    public FileConversionWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Bound by name from the XAML Click attribute, so renaming it breaks that binding.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
