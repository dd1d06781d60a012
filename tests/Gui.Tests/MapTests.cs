/*
 * Tests the map tab through MapViewModel, as MainWindowViewModel connects it to the other tabs,
 * and through MapView in a headless window. Conversion cases reuse the ConversionTests helpers,
 * then read LastOverlay: the pins, paths, centre and box last pushed to the map. Other cases push
 * a file-conversion result through ShowOnMap, raise a spot inspection through InspectRequested,
 * request tiles without a key, and save a snapshot into the dated data folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using GeoConverterJP.ViewModels;
using GeoConverterJP.Views;
using Mapsui.Layers;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Avalonia;

namespace Gui.Tests;

/// <summary>地図タブ: MapViewModel（MainWindowViewModel が変換タブと結んだもの）と MapView。</summary>
public class MapTests
{
    // 一仕事: 変換した点（WGS84・変換先・入力の生座標）をピンにし、道筋の線で結ぶ
    [AvaloniaFact]
    public async Task Conversion_is_pinned_and_joined_on_the_map()
    {
        var main = await ConversionTests.ReadyAsync();
        ConversionTests.ConvertTokyoStation(main.Conversion);

        var o = main.Map.LastOverlay!;
        // Pins come in order: input in WGS84 (blue), row 2 output (red), then the raw typed
        // coordinate (green), which is kept unchanged.
        Assert.Equal(new[] { MapInk.Blue, MapInk.Red, MapInk.Green }, o.Pins.Select(p => p.Ink));
        Assert.StartsWith("入力(1) WGS84\n", o.Pins[0].Label);
        Assert.StartsWith("変換(2) JGD2011 / 9系\n", o.Pins[1].Label);
        Assert.Equal((35.681236, 139.767125), (o.Pins[2].Lat, o.Pins[2].Lon));
        var route = Assert.Single(o.Paths);
        // The single route passes through every pin; both lists are sorted, so only the set of
        // points is checked, not their order.
        Assert.Equal(o.Pins.Select(p => (p.Lat, p.Lon)).OrderBy(p => p), route.Points.OrderBy(p => p));
        // The map centres on the first, WGS84 pin.
        Assert.Equal((o.Pins[0].Lat, o.Pins[0].Lon), o.Center);
        Assert.Equal("9系", main.Map.ZoneChipText);
    }

    // 画面: 重ねた内容を地物の層へ描き、背景の種類を選ぶとタイルの層を差し替える
    [AvaloniaFact]
    public async Task Map_view_draws_the_overlay_and_swaps_the_background()
    {
        var main = await ConversionTests.ReadyAsync();
        ConversionTests.ConvertTokyoStation(main.Conversion);
        var window = new Window { Content = new MapView { DataContext = main.Map }, Width = 900, Height = 600 };
        window.Show();
        var map = window.GetLogicalDescendants().OfType<MapControl>().Single().Map;

        // Layers are found by name: pins holds one feature per pin and paths one per route.
        Assert.Equal(3, map.Layers.OfType<MemoryLayer>().Single(l => l.Name == "pins").Features.Count());
        Assert.Single(map.Layers.OfType<MemoryLayer>().Single(l => l.Name == "paths").Features);

        // Choosing osm switches the attribution text. Choosing pale replaces layer 0 with a single
        // TileLayer named GSI:pale.
        main.Map.SetMapStyleKind("osm");
        Assert.Equal("© OpenStreetMap contributors", main.Map.Attribution);
        main.Map.SetMapStyleKind("pale");
        Assert.IsType<TileLayer>(map.Layers[0]);
        Assert.Equal("GSI:pale", map.Layers.OfType<TileLayer>().Single().Name);
        window.Close();
    }

    // ファイル変換の結果: 入力（青・中抜き）と出力（赤・小点）を重ねて範囲へ合わせ、側を選ぶと片方だけ描く
    [AvaloniaFact]
    public void File_results_are_drawn_as_overlay_by_side()
    {
        var main = new MainWindowViewModel();
        static GeoFeatureSet Points(double shift) => new(new[]
        {
            new GeoPointRecord { Name = "東京駅", Lat = 35.681236 + shift, Lon = 139.767125 - shift },
            new GeoPointRecord { Name = "日本橋", Lat = 35.684058 + shift, Lon = 139.774465 - shift },
        });
        // Output points are shifted by 0.0032 degrees so the two sides are distinct; ShowOnMap is
        // expected to be non-null once MainWindowViewModel exists.
        main.FileConversion.ShowOnMap!(new ConversionMapData(Points(0), new CoordRef(Datum.Tokyo), Points(0.0032), new CoordRef(Datum.Jgd2011)));
        var map = main.Map;

        Assert.True(map.IsShowingFileConversion);
        Assert.False(map.IsPanelVisible);
        Assert.Equal(("2 件", "点 2", "出力 JGD2011"), (map.FileCountText, map.FilePointLabel, map.FileOutputLegend));
        var both = map.LastOverlay!;
        // With both sides shown, input pins are blue and hollow and output pins red and small, and
        // a box is set so the map fits them.
        Assert.Equal(new[] { (MapInk.Blue, true, false), (MapInk.Blue, true, false), (MapInk.Red, false, true), (MapInk.Red, false, true) },
            both.Pins.Select(p => (p.Ink, p.Hollow, p.Small)));
        Assert.StartsWith("1. 東京駅\n入力 東京測地系", both.Pins[0].Label);
        Assert.NotNull(both.Box);

        map.SetFileSide(FileSide.Output);
        var output = map.LastOverlay!;
        // With only the output side, the pins lose the small flag.
        Assert.Equal(new[] { (MapInk.Red, false, false), (MapInk.Red, false, false) }, output.Pins.Select(p => (p.Ink, p.Hollow, p.Small)));
        Assert.Null(output.Box);   // 側を替えても地図は動かさない
    }

    // 一覧の表示: 「この地点を調べる」の報告を一覧に出して地点に印を置き、閉じると変換のピンへ戻る
    [AvaloniaFact]
    public async Task Spot_report_list_is_shown_and_closed()
    {
        var main = await ConversionTests.ReadyAsync();
        ConversionTests.ConvertTokyoStation(main.Conversion);
        // Invokes the inspection callback for the converted point, as the map would for a user
        // request.
        main.Map.InspectRequested!(35.681236, 139.767125);

        Assert.True(main.Map.IsShowingUgc);
        Assert.Equal("この地点を調べる", main.Map.UgcTitle);
        Assert.NotEmpty(main.Map.UgcItems);
        // The inspected point gets a Mark pin on top of the conversion pins.
        Assert.Contains(main.Map.LastOverlay!.Pins, p => p.Mark && p.Lat == 35.681236);

        main.Map.CloseUgcCommand.Execute(null);
        Assert.False(main.Map.IsShowingUgc);
        // Closing the list restores exactly the three conversion pins.
        Assert.Equal(3, main.Map.LastOverlay!.Pins.Count);
        Assert.DoesNotContain(main.Map.LastOverlay.Pins, p => p.Mark);
    }

    // Google のタイル: 使えるキーが無ければ何も送らず、セッション無し（画面は国土地理院の地図へ戻す）
    [Fact]
    public async Task Google_session_without_a_key_sends_nothing()
        => Assert.Null(await GoogleMapTiles.GetSessionAsync(" ", "g-road"));

    // 地図の保存: PNG と座標のテキストを、同じ名前で日付のデータフォルダへ並べて書く
    [AvaloniaFact]
    public void Snapshot_writes_png_and_text_side_by_side()
    {
        var at = new DateTime(2026, 1, 2, 3, 4, 5);
        var png = MapSnapshot.Save([0x89, 0x50, 0x4E, 0x47], "地図スクリーンショット\n", at);

        // Three GetDirectoryName steps go from the PNG to its day folder, then to data, then to
        // the base folder. The relative path from there is data/day/map_hhmmss.png.
        Assert.Equal(Path.Combine("data", "20260102", "map_030405.png"),
            Path.GetRelativePath(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(png)!)!)!, png));
        // The bytes are written unchanged, and the text goes beside them under the same name with
        // a .txt extension.
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], File.ReadAllBytes(png));
        Assert.Equal("地図スクリーンショット\n", File.ReadAllText(Path.ChangeExtension(png, ".txt")));
    }
}
