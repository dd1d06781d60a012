/*
 * Builds a three-section list of map background choices, shows it in a picker dialog over the
 * owner window, and passes the chosen style code to the view model. The Google section depends on
 * HasGoogleKey: with a key it offers three styles, and without one it holds a single explanatory
 * entry.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using GeoConverterJP.Views.Dialogs;

namespace GeoConverterJP.Views;

public partial class MapView : UserControl {
    private async void PromptMapStyleMenu()
    {
        // Returns without showing anything when either the view model or the owner window is
        // missing, since both are needed below.
        var vm = _vm;
        if (vm == null) return;
        var owner = Owner;
        if (owner == null) return;

        var sections = new List<PickerSection>
        {
            new()
            {
                Title = "国土地理院（地理院タイル）",
                Items =
                [
                    MapItem("std", "標準地図"),
                    MapItem("pale", "淡色地図"),
                    MapItem("seamlessphoto", "写真（全国最新写真・シームレス）"),
                ],
            },
            new()
            {
                Title = "OpenStreetMap",
                Items = [MapItem("osm", "OpenStreetMap")],
            },
            new()
            {
                Title = vm.HasGoogleKey
                    ? "Google マップ（Map Tiles API）"
                    : "Google マップ（設定 → 地図画面の設定 に API キーを入れると使えます）",
                Items = vm.HasGoogleKey
                    ? [
                        MapItem("g-road", "地図"),
                        MapItem("g-sat", "衛星（航空写真）"),
                        MapItem("g-hybrid", "衛星＋道路・地名"),
                    ]
                    : [
                        new PickerItem
                        {
                            // Placeholder entry whose Value is null, so the check after the dialog
                            // never passes it to SetMapStyleKind.
                            Label = "（API キーが未設定）",
                            Detail = "Map Tiles API を有効にしたキーが必要です",
                            Value = null,
                        },
                    ],
            },
        };

        var (ok, kind) = await ListPickerWindow.PickAsync<string>(owner, "地図タイプを選択", sections, "閉じる");
        // The style changes only when the dialog reports success and gives a non-null code;
        // otherwise the current style stays.
        if (ok && kind != null)
            vm.SetMapStyleKind(kind);
    }
}
