/*
 * Exercises the conversion tab's view model without a screen, through a fully built
 * MainWindowViewModel. Its engine must finish InitializeEngineAsync before any command is used.
 * ReadyAsync and ConvertTokyoStation are shared helpers, also called from MapTests, that leave a
 * known JGD2011 point converted to zone 9 in row 2. Later tests change one input and run
 * ConvertCommand again. They check row results, status text, detail text and the daily JSON file
 * written by ConversionStore.
 */
using Avalonia.Headless.XUnit;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using GeoConverterJP.ViewModels;

namespace Gui.Tests;

/// <summary>変換タブ: ConversionViewModel を MainWindowViewModel が組むとおりに動かす（画面なし）。</summary>
public class ConversionTests
{
    /// <summary>
    /// Fails with the engine's status text when initialization leaves IsReady false, so a missing
    /// data pack is reported here rather than later as a null result.
    /// </summary>
    internal static async Task<MainWindowViewModel> ReadyAsync()
    {
        var main = new MainWindowViewModel();
        await main.Conversion.InitializeEngineAsync();
        Assert.True(main.Conversion.IsReady, main.Conversion.Status);
        return main;
    }

    /// <summary>東京駅（JGD2011 の緯度経度）を手入力し、行 2 を JGD2011 の 9 系にして変換する。</summary>
    internal static ConversionViewModel ConvertTokyoStation(ConversionViewModel vm)
    {
        // Manual mode comes first so that ConvertCommand reads the strings set below. Input and
        // output datum are both JGD2011, so row 2 differs from the input only by the projection.
        vm.SetManualModeCommand.Execute(null);
        vm.SetInputDatum(Datum.Jgd2011);
        vm.SetSelectedDatum(Datum.Jgd2011);
        vm.UpdateZone(2, Zone.Jp(9));
        vm.InputLatitude = "35.681236";
        vm.InputLongitude = "139.767125";
        vm.InputHeight = "10";
        vm.ConvertCommand.Execute(null);
        return vm;
    }

    // 一仕事: 手入力の点が行 2（9 系の X/Y）と既定の追加行（JGD2024）へ変換される
    [AvaloniaFact]
    public async Task Manual_point_converts_to_zone_9_and_jgd2024()
    {
        var vm = ConvertTokyoStation((await ReadyAsync()).Conversion);

        Assert.StartsWith("変換しました", vm.Status);
        var plane = vm.Row2.Result!;
        Assert.Equal(9, plane.ZoneNumber);
        Assert.InRange(plane.X!.Value, -35_400, -35_300);   // 原点（36°N, 139°50′E）の南
        Assert.InRange(plane.Y!.Value, -6_050, -5_950);     // 同じく西
        Assert.Equal("9系", vm.Row2.ZoneLabel);

        // JGD2024 の行: 緯度経度はそのまま、標高は JPGEO2024 のジオイドで引き直す（10 m → 9.96 m）
        var jgd2024 = vm.AdditionalSystems.Single(r => r.CoordRef == new CoordRef(Datum.Jgd2024));
        // Latitude is compared to eight decimals because the JGD2024 row keeps the horizontal
        // values; only its height line differs.
        Assert.Equal(35.681236, jgd2024.Result!.Latitude!.Value, 8);
        Assert.Equal("標高: 10.00m", vm.Row2.OrthometricText);
        Assert.Equal("標高: 9.96m", jgd2024.OrthometricText);
    }

    // シミュレーション: 設定の地点（ここでは大阪）を WGS84 の基準座標にして全行を引き直す
    [AvaloniaFact]
    public async Task Simulation_uses_the_chosen_preset_point()
    {
        var vm = ConvertTokyoStation((await ReadyAsync()).Conversion);

        // p13 is set before simulation mode is entered and p27 after it. The status and base
        // coordinate must follow the later choice, not the one active when the mode was entered.
        vm.Settings.SimulationPresetId = "p13";
        vm.SetSimulationModeCommand.Execute(null);
        // Simulation replaces the manual JGD2011 input with a WGS84 reference.
        Assert.Equal(CoordRef.Wgs84, vm.InputRef);
        vm.Settings.SimulationPresetId = "p27";   // 「現在地(SIM)を切り替え」で選んだ地点

        Assert.Equal("現在地(SIM): 大阪府（大阪市）", vm.Status);
        Assert.Equal(34.693725, vm.BaseCoordinate!.Latitude);
        Assert.InRange(vm.Row2.Result!.Latitude!.Value, 34.69, 34.70);
        Assert.False(vm.ConvertCommand.CanExecute(null));   // SIM では手入力の変換はできない
        // RequestDetail returns false for a simulated point, so no detail text is offered.
        Assert.False(vm.RequestDetail());
    }

    // 変換詳細: 入力・WGS84・出力、入力→出力の差と、通った 4 隅補正の段を並べる
    [AvaloniaFact]
    public async Task Detail_text_lists_input_wgs84_output_and_steps()
    {
        var vm = ConvertTokyoStation((await ReadyAsync()).Conversion);
        vm.SetInputDatum(Datum.Tokyo);   // 東京測地系の同じ数値（TKY2JGD の格子を通る）
        vm.ConvertCommand.Execute(null);

        // Only the first nine lines are compared exactly. The difference line is output minus
        // input in seconds: (35.68447391 − 35.681236) × 3600 = +11.6565″ and (139.76389367 −
        // 139.767125) × 3600 = −11.6328″. The earthquake-correction heading is only required to
        // appear somewhere.
        Assert.True(vm.RequestDetail());
        var lines = vm.DetailText.Split('\n');
        Assert.Equal(new[]
        {
            "入力: 東京測地系",
            "    緯度 35.68123600  経度 139.76712500",
            "    標高 10.000 m（GSIGEO2011）",
            "WGS84: 緯度 35.68447391  経度 139.76389367",
            "出力: JGD2011 / 9系",
            "    緯度 35.68447391  経度 139.76389367",
            "    X -35003.816  Y -6285.153",
            "差（出力−入力）: 緯度 +11.6565\"  経度 -11.6328\"",
            "    ┌ 4隅補正ステップ（2 段）",
        }, lines[..9]);
        Assert.Contains(lines, l => l.StartsWith("■ この地点の地震時の補正", StringComparison.Ordinal));
    }

    // 保存（ライセンスの確かめの先）: その日のデータフォルダの conversion_yyyyMMdd.json に書き足す
    [AvaloniaFact]
    public void Saved_results_are_appended_to_the_days_file()
    {
        // A fixed local time picks both the folder and the file name. Deleting the file first
        // keeps the test independent of earlier runs.
        var at = new DateTime(2026, 1, 3, 4, 5, 6);
        File.Delete(ConversionStore.ResultFile(at));
        var entry = new SavedConversionData
        {
            Timestamp = ConversionStore.Timestamp(at),
            InputCoordinate = new SavedCoordinateData { Type = ConversionStore.RefTag(new CoordRef(Datum.Jgd2011)), Latitude = 35.681236 },
            ConvertedCoordinates = [new SavedCoordinateData { Type = ConversionStore.RefTag(new CoordRef(Datum.Jgd2011, Zone.Jp(9))), X = -35363.238 }],
        };

        ConversionStore.AppendResult(entry, at, out _);
        // Two appends to the same day's file must give one JSON array with two elements; kept is
        // expected to be null here.
        var path = ConversionStore.AppendResult(entry, at, out var kept);

        Assert.EndsWith(Path.Combine("data", "20260103", "conversion_20260103.json"), path);
        Assert.Null(kept);
        var saved = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path!)).RootElement;
        Assert.Equal(2, saved.GetArrayLength());
        // RefTag of JGD2011 with zone 9 is expected to be jgd2011_19x9.
        Assert.Equal("jgd2011_19x9", saved[1].GetProperty("convertedCoordinates")[0].GetProperty("type").GetString());
    }

    // 読めない入力は、そのコードの文言を出して前の結果を残す
    [AvaloniaTheory]
    [InlineData("DMS", "", "139.767125", "10", "度分秒を読めません")]
    [InlineData("DD", "35.68x", "139.767125", "10", "座標は数値で入力してください。")]
    [InlineData("DD", "", "139.767125", "10", "座標は数値で入力してください。")]
    [InlineData("DD", "35.681236", "139.767125", "abc", "高さは数値で入力してください")]
    public async Task Bad_input_shows_its_message_and_keeps_the_result(string mode, string lat, string lon, string height, string message)
    {
        // Each case starts from a good conversion, then changes the display mode and inputs. Under
        // DMS an empty latitude gives the DMS message, while under DD it gives the numeric
        // message. The row result must remain the same instance, so a bad input never replaces it.
        var main = await ReadyAsync();
        var vm = ConvertTokyoStation(main.Conversion);
        var before = vm.Row2.Result;
        main.Settings.CoordinateDisplayMode = mode;

        vm.InputLatitude = lat;
        vm.InputLongitude = lon;
        vm.InputHeight = height;
        vm.ConvertCommand.Execute(null);

        Assert.StartsWith(message, vm.Status);
        Assert.Same(before, vm.Row2.Result);
    }
}
