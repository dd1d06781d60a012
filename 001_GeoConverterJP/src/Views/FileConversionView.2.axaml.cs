/*
 * Opens modal dialogs over Owner and writes the user's choice back to the view model. One path
 * turns Crs.Choices into picker rows and passes the selected value to SetCrsEpsg. The other builds
 * a small rename window in code and stores a trimmed name in _vm.OutputFileName. Both return at
 * once if _vm or Owner is null.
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

    async void OnRenameClick(object? sender, RoutedEventArgs e)
    {
        if (_vm == null || Owner == null) return;
        var box = new TextBox { Text = _vm.OutputFileName, Width = 360, FontSize = 13 };
        // Stays null unless OK is clicked, so closing or cancelling the window leaves the name
        // unchanged.
        string? result = null;
        var dialog = new Window
        {
            Title = "出力ファイル名", Width = 420, Height = 150, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, SizeToContent = SizeToContent.Height,
        };
        var ok = new Button { Content = "OK", Classes = { "btn", "btn-primary" }, MinWidth = 90, IsDefault = true };
        var cancel = new Button { Content = "キャンセル", Classes = { "btn-soft" }, MinWidth = 90, IsCancel = true };
        ok.Click += (_, _) => { result = box.Text; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children =
            {
                new TextBlock { Text = "拡張子は形式に合わせて付け直されます", FontSize = 12 },
                box,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, ok } },
            },
        };
        // Focus and select-all run on Opened, once the box is in a shown window, so typing
        // replaces the whole old name.
        dialog.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        await dialog.ShowDialog(Owner);
        // Whitespace-only input is ignored, and "  out " is stored as "out".
        if (result is { } name && name.Trim().Length > 0) _vm.OutputFileName = name.Trim();
    }}
