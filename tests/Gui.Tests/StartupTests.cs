/*
 * Boots the real App without a screen for every AvaloniaFact in this assembly, through the
 * AvaloniaTestApplication attribute. The XDG data and config folders are first pointed at one
 * fixed temporary folder. StartupTests then shows the main window and checks its tabs and menu.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using GeoConverterJP;
using GeoConverterJP.ViewModels;
using GeoConverterJP.Views;

[assembly: AvaloniaTestApplication(typeof(Gui.Tests.TestApp))]

namespace Gui.Tests;

/// <summary>画面の無い所で、アプリの App（App.axaml とその初期化）を動かす。</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // 設定・ログは一時フォルダへ（利用者のフォルダを汚さない）
        var home = Path.Combine(Path.GetTempPath(), "gcvd-gui-tests");
        // These are set before AppBuilder runs, so the app resolves settings and logs into this
        // folder; the path is fixed, so runs share it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

public class StartupTests
{
    // 起動の一仕事: 主窓が 4 つのタブ（地図・変換・情報・設定）とメニューを組み立てる
    [AvaloniaFact]
    public void MainWindow_builds_four_tabs_and_menu()
    {
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();

        var tabs = window.GetLogicalDescendants().OfType<TabControl>().First();
        var views = tabs.Items.Cast<TabItem>().Select(t => t.Content?.GetType()).ToList();
        // Tab order is fixed: map, conversion, info, settings.
        Assert.Equal(new[] { typeof(MapView), typeof(ConversionView), typeof(InfoView), typeof(SettingsView) }, views);
        foreach (TabItem t in tabs.Items)
        {
            tabs.SelectedItem = t;   // 各タブを表に出して、組み立てで落ちないこと
            window.UpdateLayout();
        }
        var menu = window.GetLogicalDescendants().OfType<Menu>().Single();
        // The comparison needs each menu header to be a plain string.
        Assert.Equal(new[] { "ファイル", "ヘルプ" }, menu.Items.Cast<MenuItem>().Select(m => m.Header as string));
        window.Close();
    }
}
