/*
 * Opens a modal picker over Owner and writes the user's choice back to the view model: it
 * turns Crs.Choices into picker rows and passes the selected value to SetCrsEpsg, and returns at
 * once if _vm or Owner is null. The rename window that stood here is OutputRuleWindow.ShowAsync.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GeoConverterJP.Formats;
using GeoConverterJP.ViewModels;
using GeoConverterJP.Views.Dialogs;

namespace GeoConverterJP.Views;

public partial class FileConversionView : UserControl
{
    async void OnPickCrs(object? sender, RoutedEventArgs e)
    {
        if (_vm == null || Owner == null) return;
        // Detail shows the format detected from each choice's value, or 未対応 when Detect returns
        // null.
        var items = Crs.Choices.Select(f => new PickerItem
        {
            Label = f.Label,
            Detail = GeoFileFormatInfo.Detect(f.Value) is { } k ? GeoFileFormatInfo.DisplayName(k) : "未対応",
            Value = f.Value,
        }).ToList();
        var sel = await InputPickerWindow.PickAsync(Owner, "変換先の座標系を選択して下さい", items,
            "座標値はこの形式で出力されます。", width: 360);
        // Nothing changes when the picker returns null.
        if (sel != null) SetCrsEpsg(sel);
    }
}
