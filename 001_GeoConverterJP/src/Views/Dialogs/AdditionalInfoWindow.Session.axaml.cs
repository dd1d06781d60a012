/*
 * Code-behind for the additional-information dialog. The session constructor sets an
 * AdditionalInfoViewModel as DataContext, and the header and clear buttons forward to it.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using GeoConverterJP.Core;
using GeoConverterJP.Formats;

namespace GeoConverterJP.Views.Dialogs;

/// <summary>
/// データの追加情報ダイアログの View。
/// 必須項目を入れるまで変換できない。
/// </summary>
public partial class AdditionalInfoWindow : Window
{
    public AdditionalInfoWindow()
    {
        InitializeComponent();
    }

    [RequiresUnreferencedCode("規格別の追加入力ウィンドウの組み立て系を使う")]
    [RequiresDynamicCode("規格別の追加入力ウィンドウの組み立て系を使う")]
    public AdditionalInfoWindow(AdditionalInfoDialog.Session session) : this()
    {
        // The window's Close method is handed to the view model as a delegate.
        DataContext = new AdditionalInfoViewModel(session, Close);
    }

    private void OnApply(object? _, Avalonia.Interactivity.RoutedEventArgs e)
        => ((AdditionalInfoViewModel)DataContext!).Apply();

    /// <summary>
    /// Cancel closes the window directly, without going through the view model.
    /// </summary>
    private void OnCancel(object? _, Avalonia.Interactivity.RoutedEventArgs e)
        => Close();

    private void OnClear(object? _, Avalonia.Interactivity.RoutedEventArgs e)
        => ((AdditionalInfoViewModel)DataContext!).Clear();
}
