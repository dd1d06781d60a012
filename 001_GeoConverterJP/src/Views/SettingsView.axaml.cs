/*
 * Partial code-behind for the settings user control; here it only declares a nested enum that
 * lists the settings sections, with All placed first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Data;
using GeoConverterJP.Services;
using GeoConverterJP.ViewModels;
using GeoConverterJP.Views.Dialogs;

namespace GeoConverterJP.Views;

public partial class SettingsView : UserControl
{
    private SettingsPart _part = SettingsPart.All;

    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 出す部分。All は全部（見出しとライセンス欄つき）、他は設定の窓の各タブに当たる欄だけ。
    /// </summary>
    public SettingsPart Part
    {
        get => _part;
        set
        {
            _part = value;
            bool all = value == SettingsPart.All;
            headerBar.IsVisible = all;
            licenseSection.IsVisible = all;
            cliSection.IsVisible = all || value == SettingsPart.General;
            geoidSection.IsVisible = all || value == SettingsPart.General;
            pos2jgdSection.IsVisible = all || value == SettingsPart.General;
            coordSection.IsVisible = all || value == SettingsPart.Display;
            digitsSection.IsVisible = all || value == SettingsPart.Display;
            mapSection.IsVisible = all || value == SettingsPart.Map;
            locationSection.IsVisible = all || value == SettingsPart.Map;
            dxfSection.IsVisible = all || value == SettingsPart.Output;
            outputSection.IsVisible = all || value == SettingsPart.Output;
        }
    }

    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    /// <summary>「コマンドラインのパス設定…」：ヘルプ →「コマンドライン設定…」と同じ画面を出す</summary>
    private async void OnCliPath(object? sender, RoutedEventArgs e)
    {
        if (Owner is { } owner) await UgcCliCommandDialog.RunAsync(owner);
    }

    /// <summary>シミュレーションの位置（特別地点・都道府県庁所在地）を選ぶ</summary>
    private async void OnPickPreset(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm || Owner is not { } owner) return;
        var (confirmed, picked) = await ListPickerWindow.PickAsync<PresetCoordinate>(owner, "シミュレーションの位置", ConversionView.PresetSections());
        if (confirmed && picked is not null) vm.SetSimulationPreset(picked);
    }

    /// <summary>POS2JGD の版の一行（DataContext の Pos2JgdOption の Label）</summary>
    private static Control BuildPos2JgdOptionItem() => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding(nameof(SettingsViewModel.Pos2JgdOption.Label)),
    };

    public enum SettingsPart
    {
        All,
        General,
        Display,
        Map,
        Output,
    }
}
