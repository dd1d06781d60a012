/*
 * Drives FileConversionViewModel without a window, over temporary files. Load writes a
 * plane-rectangular CSV, an optional .acrs sidecar declaring its reference, and a SIMA file. It
 * loads the SIMA file before the CSV, so state left over from the other format would show up in
 * the CSV checks. Export through ConvertCommand is blocked by the license check unless the static
 * FileConversionSession.ExportLockCheck is cleared; the tests that clear it restore it in finally.
 * Other tests fill a missing reference through AdditionalInfoViewModel and fit a Helmert transform
 * from point pairs.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using GeoConverterJP.ViewModels;
using GeoConverterJP.Views.Dialogs;
using IxbeVo.Desktop;

namespace Gui.Tests;

/// <summary>
/// ファイル変換画面の view model を画面無しで動かす。[AvaloniaFact] なので App の初期化
/// （LicenseGate.Enable と FileConversionSession.ExportLockCheck の結び付け）が済んだ状態で走る。
/// </summary>
public class FileConversionTests
{
    // 東京駅付近（平面直角 9 系）
    private const string Csv = "name,X,Y,H\nP1,-35362.0,-5998.0,3.5\nP2,-35300.0,-5900.0,4.0\n";
    /// <summary>
    /// One SIMA point record (A01) inside an A00/A99 block, loaded only so the view model has seen
    /// another format first.
    /// </summary>
    private const string Sima = "G00,01,test,\nZ00,座標ﾃﾞｰﾀ,\nA00,\nA01,1,P1,-35363.237,-5992.919,3.500,\nA99,\n";
    /// <summary>
    /// The sidecar declares JGD2011 zone 9 with north,east axis order. With it, the first test
    /// expects X in the latitude slot and Y in the longitude slot.
    /// </summary>
    private const string Acrs = """
        { "axis" : { "order" : "north,east", "unit" : "m" },
          "crs" : { "datum" : "JGD2011", "epsg" : 6677, "system" : "plane_rectangular", "zone" : 9 },
          "file" : "pts.csv", "height" : { "datum" : "TP" } }
        """;

    private static (FileConversionViewModel Vm, string Dir) Load(bool withAcrs)
    {
        var dir = Directory.CreateTempSubdirectory("gcvd-fc-").FullName;
        File.WriteAllText(Path.Combine(dir, "pts.csv"), Csv);
        if (withAcrs) File.WriteAllText(Path.Combine(dir, "pts.csv.acrs"), Acrs);
        File.WriteAllText(Path.Combine(dir, "before.sim"), Sima);
        var vm = new FileConversionViewModel(new AppSettings(), new IxbeVoTransformer());
        vm.LoadFile(Path.Combine(dir, "before.sim"));   // 別の形式を読んだあとでも CSV の列が正しく出ること
        vm.LoadFile(Path.Combine(dir, "pts.csv"));
        vm.OutputFolder = dir;
        return (vm, dir);
    }

    // 読み込み → 実行: 列・宣言座標系が画面に出て、変換結果・ログ・出力ファイルが揃う（ゲートの後ろで）
    [AvaloniaFact]
    public async Task Csv_with_acrs_loads_and_converts()
    {
        var (vm, dir) = Load(withAcrs: true);
        Assert.True(vm.InputIsCsv && vm.HasDeclaredRef && !vm.InputCrsIsUnset);
        Assert.Equal(new[] { "name", "X", "Y", "H" }, vm.Headers);
        Assert.Equal(("X", "Y", GeoFileFormat.Csv), (vm.LatitudeColumn, vm.LongitudeColumn, vm.SelectedOutputFormat.Value));
        // Optional column choices begin with the NoColumn placeholder.
        Assert.Equal(FileConversionViewModel.NoColumn, vm.OptionalHeaders[0]);

        var check = FileConversionSession.ExportLockCheck;
        FileConversionSession.ExportLockCheck = null;   // 検査を入れていない版と同じ（ゲートの後ろ）
        // Restoring in finally keeps the static check in place for later tests even if conversion
        // throws.
        try { await vm.ConvertCommand.ExecuteAsync(null); }
        finally { FileConversionSession.ExportLockCheck = check; }

        Assert.False(vm.HasError, vm.ErrorMessage);
        Assert.True(vm.ConversionCompleted && vm.HasMapResult);
        Assert.NotEmpty(vm.Logs);
        Assert.True(File.Exists(Path.Combine(dir, vm.OutputFileName)));
    }

    // ゲートが閉じている間は、保存（書き出し）がライセンスの文言で断られ、何も書かない
    [AvaloniaFact]
    public async Task Saving_is_refused_while_the_gate_is_closed()
    {
        // Precondition: app initialization enabled the check and no license is active, so export
        // must fail.
        Assert.True(LicenseGate.CheckEnabled && !LicenseGate.IsOpen);
        var (vm, dir) = Load(withAcrs: true);
        await vm.ConvertCommand.ExecuteAsync(null);
        Assert.True(vm.HasError);
        // The error text is exactly LicenseLockedException's message, and no output file is
        // created.
        Assert.Equal(new LicenseLockedException().Message, vm.ErrorMessage);
        Assert.False(File.Exists(Path.Combine(dir, vm.OutputFileName)));
    }

    // ファイル名…: OK で前後の空白を除いた名前にし、拡張子は形式に合わせ直す。空白だけなら変えない
    [AvaloniaFact]
    public async Task Output_file_name_is_renamed_through_its_window()
    {
        var (vm, _) = Load(withAcrs: true);
        var owner = new Window();
        owner.Show();
        // Two rounds run on one view model. A padded name is trimmed and given the CSV format's
        // .csv extension. Whitespace-only input returns false and keeps the previous name.
        foreach (var (typed, renamed, expected) in new[] { ("  renamed ", true, "renamed.csv"), ("   ", false, "renamed.csv") })
        {
            // ShowAsync is not awaited yet. The dialog is found among the owner's windows, its
            // only text box is filled, and its default button is clicked before the result is
            // awaited.
            var shown = OutputRuleWindow.ShowAsync(owner, vm);
            var dialog = owner.OwnedWindows.Single();
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = typed;
            dialog.GetLogicalDescendants().OfType<Button>().Single(b => b.IsDefault)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(renamed, await shown);
            // The test calls RefreshOutput after an accepted rename before reading OutputFileName.
            if (renamed) vm.RefreshOutput();
            Assert.Equal(expected, vm.OutputFileName);
        }
        owner.Close();
    }

    // .acrs の無い CSV は座標系が足りない。追加情報の画面で埋めて反映すると使える
    [AvaloniaFact]
    public void Missing_crs_is_filled_through_additional_info()
    {
        // Without the sidecar the input reference is unset, and the info model reports that a
        // reference is required.
        var (vm, _) = Load(withAcrs: false);
        var info = new AdditionalInfoViewModel(vm);
        Assert.True(vm.InputCrsIsUnset && info.HasCrs && info.CrsRequired);

        info.GeodeticKey = info.GeodeticKeys.Single(c => c.Value == "JGD2011");
        info.CoordinateKey = info.CoordinateKeys.Single(c => c.Value == "plane_rectangular");
        // HasZone turns true once plane_rectangular is chosen, so the zone number is set after the
        // coordinate key.
        Assert.True(info.HasZone);
        info.ZoneNumber = 9;
        // Choices made on info reach the view model through ApplyDraftCommand.
        vm.ApplyDraftCommand.Execute(null);

        Assert.False(vm.InputCrsIsUnset);
        Assert.Equal(new CoordRef(Datum.Jgd2011, Zone.Jp(9)).DisplayName(), vm.EffectiveInputRefText);
    }

    // 位置合わせ: 4 組の対応点（回転・縮尺・平行移動）を当てはめると残差はほぼ 0、1 組では求めない
    [AvaloniaFact]
    public void Helmert_fits_four_pairs()
    {
        var vm = new FileConversionViewModel(new AppSettings(), new IxbeVoTransformer());
        // Public coordinates come from X′ = a·x − b·y + tx and Y′ = b·x + a·y + ty over the
        // corners of a 100 by 80 rectangle. For corner (100, 80) this gives X′ = 99.98 − 1.6 −
        // 35000 = −34901.62 and Y′ = 2 + 79.984 − 6000 = −5918.016.
        double a = 0.9998, b = 0.02, tx = -35000, ty = -6000;
        foreach (var (x, y) in new[] { (0.0, 0.0), (100.0, 0.0), (100.0, 80.0), (0.0, 80.0) })
        {
            vm.HelmertPairs.Add(new HelmertPairRow
            {
                Name = $"K{x}-{y}", X = $"{x}", Y = $"{y}",
                XPublic = $"{a * x - b * y + tx}", YPublic = $"{b * x + a * y + ty}",
            });
        }
        var h = vm.FitHelmert()!;
        Assert.Equal(4, h.Residuals.Count);
        // The pairs fit the model exactly, so every residual must be under a millimetre.
        Assert.True(h.MaxResidual < 0.001);
        vm.ApplyHelmert(h);
        Assert.True(vm.HasHelmert);

        while (vm.HelmertPairs.Count > 1) vm.HelmertPairs.RemoveAt(0);
        // One pair gives two equations for four unknowns, and FitHelmert throws rather than
        // returning a result.
        Assert.Throws<InvalidOperationException>(() => vm.FitHelmert());
    }
}
