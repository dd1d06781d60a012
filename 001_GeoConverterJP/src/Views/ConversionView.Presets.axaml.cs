/*
 * Builds two picker sections from the PresetCoordinate lists, waits on ListPickerWindow.PickAsync
 * over the owner, and passes a confirmed pick to the view model (a test point in manual mode, or
 * the simulation point through the settings).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using GeoConverterJP.ViewModels;
using GeoConverterJP.Views.Dialogs;
using System.Linq;

namespace GeoConverterJP.Views;

public partial class ConversionView : UserControl
{
    /// <summary>
    /// 特別地点・都道府県庁所在地のテスト座標ポップアップを開き、選んだ座標を適用する。
    /// </summary>
    private async void OnTestCoordClick(object? sender, RoutedEventArgs e)
    {
        // Captured before the await, so ApplyPresetCoordinate goes to this view model even if Vm
        // changes while the picker is open.
        var vm = Vm;
        var owner = Owner;
        if (vm is null || owner is null) return;

        var (confirmed, picked) = await ListPickerWindow.PickAsync<PresetCoordinate>(
            owner,
            "テスト座標を選択",
            PresetSections(),
            "キャンセル");

        // Both checks must pass, so a dismissed or empty pick leaves the conversion unchanged.
        if (confirmed && picked is not null)
        {
            vm.ApplyPresetCoordinate(picked);
        }
    }

    /// <summary>
    /// 現在地(SIM) の位置を同じ一覧から選び直す。設定の地点が変わると変換画面はその地点で変換し直す。
    /// </summary>
    private async void OnSimPresetClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        var owner = Owner;
        if (vm is null || owner is null) return;
        var (confirmed, picked) = await ListPickerWindow.PickAsync<PresetCoordinate>(
            owner, "現在地(SIM)を選択", PresetSections(), "キャンセル");
        if (confirmed && picked is not null) vm.Settings.SimulationPresetId = picked.Id;
    }

    internal static System.Collections.Generic.List<PickerSection> PresetSections()
    {
        // The sections show in list order: special points first, then prefectural capitals.
        return new System.Collections.Generic.List<PickerSection>
        {
            new()
            {
                Title = "特別地点（地震・補正の検証）",
                Items = PresetCoordinate.SpecialPoints
                    .Select(Item)
                    .ToList()
            },
            new()
            {
                Title = "都道府県庁所在地",
                Items = PresetCoordinate.PrefecturePoints
                    .Select(Item)
                    .ToList()
            }
        };
    }
}
