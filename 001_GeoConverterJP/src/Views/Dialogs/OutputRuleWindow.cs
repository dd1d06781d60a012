/*
 * The rename window of the file conversion screen, moved from OnRenameClick in
 * FileConversionView.CrsPicker.axaml.cs: a small window built in code that stores a trimmed name in
 * vm.OutputFileName and returns true when it did, so the caller refreshes the output preview.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GeoConverterJP.ViewModels;

namespace GeoConverterJP.Views.Dialogs;

/// <summary>変換後のファイル名を編集する窓。</summary>
public static class OutputRuleWindow
{
    /// <summary>窓を出し、名前を設定したら true。</summary>
    public static async Task<bool> ShowAsync(Window owner, FileConversionViewModel vm)
    {
        var box = new TextBox { Text = vm.OutputFileName, Width = 360, FontSize = 13 };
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
        await dialog.ShowDialog(owner);
        // Whitespace-only input is ignored, and "  out " is stored as "out".
        if (result is not { } name || name.Trim().Length == 0) return false;
        vm.OutputFileName = name.Trim();
        return true;
    }
}
