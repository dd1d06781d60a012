/*
 * Checks the info tab, settings persistence and the license page after the app's initialization
 * has run. The settings tests write to SettingsStore.FilePath, under the temporary config folder
 * set by TestApp, and delete what they create. The corrupt-file test depends on Load falling back
 * to defaults, on Save moving the bad file aside first, and on TakeNotice naming where it went.
 */
using Avalonia.Headless.XUnit;
using GeoConverterJP.Services;
using GeoConverterJP.ViewModels;
using IxbeVo.Desktop;

namespace Gui.Tests;

/// <summary>情報タブ・設定の保存・ライセンスの頁（App の初期化を通した後で動かす）。</summary>
public class InfoSettingsTests
{
    // 情報タブ: 同梱パックの DB（版）の一覧と、ビルドの事実
    [AvaloniaFact]
    public void Info_lists_the_packs_databases()
    {
        var vm = new InfoViewModel();
        Assert.Contains("TKY2JGD", vm.PackageDbNames);
        Assert.Contains("JPGEO2024", vm.PackageDbNames);
        Assert.Contains("MIT License", vm.OssNoticesText);

        // 大きいファイルは末尾だけ。UTF-8 の字の途中で切れても、次の字から読む
        var big = Path.GetTempFileName();
        // 40,000 three-byte UTF-8 characters make 120,000 bytes, so ReadFileTail returns only a
        // tail. That tail may begin mid-character but must still end in whole characters.
        File.WriteAllText(big, new string('あ', 40_000));
        Assert.EndsWith("ああ", InfoViewModel.ReadFileTail(big));
        File.Delete(big);
    }

    // 設定: settings.json に保存し、次の起動（Load）で読み戻す
    [AvaloniaFact]
    public void Settings_are_saved_and_read_back()
    {
        var s = new AppSettings { CoordinateDisplayMode = "DD", GeoidModel = "2011", DefaultZone = 13, WriteSidecar = false };
        // A CoordRef must compare equal after the round trip, so it has to be saved in a form that
        // Load can rebuild.
        s.MapSecondRef = new GeoConverterJP.Formats.CoordRef(GeoConverterJP.Formats.Datum.Jgd2011);
        Assert.True(SettingsStore.Save(s));

        var back = SettingsStore.Load();
        Assert.Null(SettingsStore.LoadError);
        Assert.Equal(("DD", "2011", 13, false), (back.CoordinateDisplayMode, back.GeoidModel, back.DefaultZone, back.WriteSidecar));
        Assert.Equal(s.MapSecondRef, back.MapSecondRef);
        File.Delete(SettingsStore.FilePath);
    }

    // 壊れた settings.json は既定で始め、次の保存の前に .corrupt-<日時> として残す
    [AvaloniaFact]
    public void Corrupt_settings_are_kept_aside_on_the_next_save()
    {
        var path = SettingsStore.FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ \"GeoidModel\": ");

        var loaded = SettingsStore.Load();
        // A broken file loads as defaults, with 2024 as the geoid model.
        Assert.Equal("2024", loaded.GeoidModel);
        Assert.Contains("JSON として読めません", SettingsStore.LoadNotice);

        Assert.True(SettingsStore.Save(loaded));
        var kept = SettingsStore.LastCorruptKept;
        Assert.NotNull(kept);
        // The copy set aside holds the broken text unchanged, and its path appears in the notice.
        Assert.Equal("{ \"GeoidModel\": ", File.ReadAllText(kept));
        Assert.Contains(kept, SettingsStore.TakeNotice());
        Assert.Equal("2024", SettingsStore.Load().GeoidModel);
        File.Delete(kept);
        File.Delete(path);
    }

    // ライセンスの頁: 未登録では登録の欄が開き、通らないキーは登録を断る（Polar の設定が無いので、送る前に止まる）
    [AvaloniaFact]
    public async Task License_activation_refuses_a_key_that_is_not_valid()
    {
        var license = new LicenseService();
        Assert.Equal(LicenseState.Unactivated, license.State);
        Assert.True(license.CanActivate);
        Assert.False(license.CanDeactivate);

        var (ok, message) = await license.ActivateAsync("UGC-0000-0000-0000", "test");
        Assert.False(ok);
        Assert.Equal("organization_id が未設定です。", message);
        Assert.Equal(LicenseState.Unactivated, license.State);
        // A refused activation leaves the gate closed, which the export-refusal test in
        // FileConversionTests also expects.
        Assert.False(LicenseGate.IsOpen);
    }
}
