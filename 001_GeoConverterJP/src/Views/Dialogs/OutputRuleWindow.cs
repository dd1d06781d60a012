/*
 * Edits the output file name of the file conversion screen in a small modal window: a text box
 * holding FileConversionViewModel.OutputFileName, with OK and Cancel. OK writes the name back and
 * returns true, so the caller refreshes the output preview.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GeoConverterJP.ViewModels;

namespace GeoConverterJP.Views.Dialogs;

/// <summary>変換後のファイル名を編集する窓。</summary>
public sealed class OutputRuleWindow : Window
{
    private readonly TextBox _name;
    private bool _ok;

    private OutputRuleWindow(FileConversionViewModel vm)
    {
        Title = "変換後のファイル名";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _name = new TextBox { Text = vm.OutputFileName };
        var ok = new Button { Content = "OK", Classes = { "btn", "btn-primary" }, IsDefault = true };
        var cancel = new Button { Content = "キャンセル", Classes = { "btn" }, IsCancel = true };
        ok.Click += (_, _) => { _ok = true; vm.OutputFileName = _name.Text?.Trim() ?? ""; Close(); };
        cancel.Click += (_, _) => Close();
        // 開いたらすぐ打ち替えられるように、名前を選んでおく
        Opened += (_, _) => { _name.Focus(); _name.SelectAll(); };
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "ファイル名（拡張子は出力の形式に合わせます）", Classes = { "caption" } },
                _name,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, ok },
                },
            },
        };
    }

    /// <summary>窓を出し、OK で閉じたら true。</summary>
    public static async Task<bool> ShowAsync(Window owner, FileConversionViewModel vm)
    {
        var w = new OutputRuleWindow(vm);
        await w.ShowDialog(owner);
        return w._ok;
    }
}
