/*
 * Code-behind for the main window. It hides its own menu bar on macOS, where the NativeMenu serves
 * instead, and on other systems it fixes the quit shortcut to Ctrl+Q. When a MainWindowViewModel
 * arrives as DataContext, it hands that view model delegates so the view model can open windows
 * owned by this one. Menu handlers pass on to the view model, App or AppPaths, and the in-window
 * menu handlers reuse the native-menu handlers. Settings are saved when the window starts closing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GeoConverterJP.Services;
using GeoConverterJP.ViewModels;
using GeoConverterJP.Views.Dialogs;
using IxbeVo.Desktop;
using System;

namespace GeoConverterJP.Views;

public partial class MainWindow : Window
{
	/// <summary>
	/// The one open file conversion window, or null; the Closed handler clears it so that at most
	/// one exists at a time.
	/// </summary>
	private FileConversionWindow? _fileWindow;

	// 各ページのURL（Webサイトに作成したページに紐づける）。
	private const string HowToUrl  = "https://app.example/screens/";
	private const string NewsUrl   = "https://app.example/blog/";
	private const string SupportUrl = "https://app.example/support/";
	private const string GitHubUrl = "https://github.com/example-user";

	public MainWindow()
	{
		InitializeComponent();

		// macOS はグローバルな NativeMenu に移行したので自前メニューは隠す。
		winMenu.IsVisible = !OperatingSystem.IsMacOS();
		// Windows/Linux では AvaloniaUI が Cmd+Q の KeyGesture を Meta+Q に変換するため、
		// Ctrl+Q の明示的な Gesture を設定して、Native メニューアクセレレータと競合しないようにする
		if (!OperatingSystem.IsMacOS())
			winQuitItem.HotKey = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.Q, Avalonia.Input.KeyModifiers.Control);

		// Runs on every close attempt; if DataContext is not a MainWindowViewModel, nothing is
		// saved.
		Closing += (_, _) =>
		{
			(DataContext as MainWindowViewModel)?.SaveSettings();
		};

		// DataContext はビューモデルの後付けなので、入った時点でブリッジを配線する。
		// ファイル変換ウィンドウは MainWindow から開く（ここ =親）。
		DataContextChanged += (_, _) =>
		{
			// The view model is set after construction, so the delegates can only be wired here,
			// and they are wired again each time a MainWindowViewModel is assigned.
			if (DataContext is MainWindowViewModel vm)
			{
				vm.OpenFileConversion   = OpenFileConversionWindow;
				vm.BringMainToFront     = BringMainToFront;
				// Show(this) makes this window the owner of the list and heatmap windows.
				vm.OpenUgcFileList      = list =>
					new Views.Dialogs.UgcFileListWindow { DataContext = list }.Show(this);
				vm.OpenHeatmap          = item => new Views.Dialogs.HeatmapWindow(item).Show(this);
			}
		};
	}

	// ── ファイル変換の独立ウィンドウ（MainWindow の子）───────────────
	private void OpenFileConversionWindow()
	{
		// Without the view model there is no FileConversion context to bind, so nothing opens.
		if (DataContext is not MainWindowViewModel vm) return;

		// A visible existing window is brought forward instead of opening a second one.
		if (_fileWindow is { IsVisible: true })
		{
			_fileWindow.Activate();
			return;
		}

		_fileWindow = new FileConversionWindow
		{
			DataContext = vm.FileConversion,
			WindowStartupLocation = WindowStartupLocation.Manual,
		};
		// Centres the child over this window, e.g. X = 100 + (1180 − 800) / 2 = 290 for a main
		// window 1180 wide at X = 100 and a child 800 wide; Manual startup location keeps this
		// position from being overridden.
		_fileWindow.Position = new PixelPoint(
			Position.X + (int)((Bounds.Width  - _fileWindow.Width)  / 2),
			Position.Y + (int)((Bounds.Height - _fileWindow.Height) / 2));
		// Clearing the field lets the next call create a fresh window.
		_fileWindow.Closed += (_, _) => _fileWindow = null;
		_fileWindow.Show();   // 別ウィンドウ＝別の寝かせ問題を持たず、外部 Activate が安全
	}

	private void BringMainToFront() => Activate();   // MainWindow から呼ぶので安全

	// メニューの「ファイル変換」ショートカット
	private void OnMenuFileConversion(object? s, EventArgs e)
	{
		if (DataContext is MainWindowViewModel vm)
			vm.Conversion.OpenFileConversionCommand.Execute(null);
	}

	// データ保存先フォルダを開く
	private void OnMenuOpenDataFolder(object? s, EventArgs e) =>
		AppPaths.RevealInFileManager(IxbeVoDesktop.AppDataDirectory);

	// 各ページを既定ブラウザで開く（Webサイトに作成したページへのリンク）
	private void OnMenuHowTo(object? s, EventArgs e) => AppPaths.OpenUrl(HowToUrl);
	private void OnMenuNews(object? s, EventArgs e)   => AppPaths.OpenUrl(NewsUrl);
	private void OnMenuSupport(object? s, EventArgs e) => AppPaths.OpenUrl(SupportUrl);
	private void OnMenuGitHub(object? s, EventArgs e) => AppPaths.OpenUrl(GitHubUrl);

	// メニューの「ヘルプ > ライセンス」：設定ウィンドウのライセンスページを開く
	private void OnMenuLicense(object? s, EventArgs e) =>
		App.OpenSettings(SettingsWindow.Page.License);

	// メニューの「ヘルプ > MCP の設定…」：設定ウィンドウの MCP ページを開く
	private void OnMenuMcp(object? s, EventArgs e) =>
		App.OpenSettings(SettingsWindow.Page.Mcp);

	// メニューの「ヘルプ > コマンドライン設定…」：登録用コマンドテキストを表示してコピー可能にする
	private void OnMenuCliCommand(object? s, EventArgs e) =>
		UgcCliCommandDialog.RunAsync(this);

	private void Quit()
	{
		// Under the classic desktop lifetime, quitting shuts down the whole app with exit code 0;
		// otherwise only this window is closed.
		if (Application.Current?.ApplicationLifetime
			is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime c)
			c.TryShutdown(0);
		else
			Close();
	}

	// ── Windows 用メニュー（.axaml のインライン定義から呼ばれる薄いハンドラ）──
	private void OnWinFileConversion(object? s, RoutedEventArgs e) => OnMenuFileConversion(s, e);
	private void OnWinLicense(object? s, RoutedEventArgs e)        => OnMenuLicense(s, e);
	private void OnWinMcp(object? s, RoutedEventArgs e)            => OnMenuMcp(s, e);
	private void OnWinCliCommand(object? s, RoutedEventArgs e)     => OnMenuCliCommand(s, e);
	private void OnWinOpenDataFolder(object? s, RoutedEventArgs e) => OnMenuOpenDataFolder(s, e);
	/// <summary>
	/// Settings and About exist only in the in-window menu, so these call App directly.
	/// </summary>
	private void OnWinSettings(object? s, RoutedEventArgs e)       => App.OpenSettings();
	private void OnWinExit(object? s, RoutedEventArgs e)           => Quit();
	private void OnWinHowTo(object? s, RoutedEventArgs e)          => AppPaths.OpenUrl(HowToUrl);
	private void OnWinNews(object? s, RoutedEventArgs e)           => AppPaths.OpenUrl(NewsUrl);
	private void OnWinSupport(object? s, RoutedEventArgs e)        => AppPaths.OpenUrl(SupportUrl);
	private void OnWinGitHub(object? s, RoutedEventArgs e)         => AppPaths.OpenUrl(GitHubUrl);
	private void OnWinAbout(object? s, RoutedEventArgs e)          => App.ShowAbout();
}
