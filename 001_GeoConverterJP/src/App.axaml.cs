/*
 * Runs app startup: it registers code-page encodings, configures the shared library hooks and
 * logging, ties the export lock to the licence gate, and logs the licence state and any data files
 * it will not read. It then builds the main window and its view model. Files reach the app in
 * three ways: a --ugc-open argument, a handoff server that forwards later paths onto the UI
 * thread, and an environment variable for unattended runs. Each of these waits for the conversion
 * engine before touching the view model. The static helpers open the About and Settings windows as
 * dialogs of the main window when one exists, and otherwise as free windows, and settings are
 * saved when the desktop lifetime exits.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using GeoConverterJP.ViewModels;
using GeoConverterJP.Views;
using GeoConverterJP.Views.Dialogs;
using IxbeVo;
using IxbeVo.Desktop;
using IxbeVo.Logging;

namespace GeoConverterJP;

public partial class App : Application
{
  static LicenseService? _license;

  public static LicenseService License {
    // Built on first read and reused afterwards; OnFrameworkInitializationCompleted forces an
    // early read with a discard.
    get => _license ?? (_license = new LicenseService());
  }

  static Window? MainWindowOrNull {
    // Null when no classic desktop lifetime is running or the main window has not been set yet.
    get => (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
  }

  void OnAboutClick(object? sender, EventArgs e) {
    ShowAbout();
  }

  void OnSettingsClick(object? sender, EventArgs e) {
    OpenSettings();
  }

  void OnHideClick(object? sender, EventArgs e) {
    MacAppMenu.Hide();
  }

  void OnHideOthersClick(object? sender, EventArgs e) {
    MacAppMenu.HideOthers();
  }

  void OnShowAllClick(object? sender, EventArgs e) {
    MacAppMenu.ShowAll();
  }

  void OnQuitClick(object? sender, EventArgs e) {
    (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.TryShutdown();
  }

  public static void ShowAbout() {
    // The About window is handed OpenSettings so it can open the settings window itself.
    var about = new AboutWindow { OpenSettings = OpenSettings };
    var owner = MainWindowOrNull;
    if (owner != null) {
      // The dialog task is discarded, so this returns at once instead of waiting for the dialog to
      // close.
      _ = about.ShowDialog(owner);
      return;
    }
    about.Show();
  }

  public static void OpenSettings() {
    OpenSettings(SettingsWindow.Page.General);
  }

  public static void OpenSettings(SettingsWindow.Page page) {
    var owner = MainWindowOrNull;
    // Reuses the main window's settings view model so edits reach the live settings; without a
    // main window, a fresh view model over new AppSettings is used instead.
    var settingsVm = (owner?.DataContext as MainWindowViewModel)?.SettingsVm
      ?? new SettingsViewModel(new AppSettings());
    var window = new SettingsWindow(settingsVm, License);
    window.Select(page);
    if (owner != null) {
      _ = window.ShowDialog(owner);
      return;
    }
    window.Show();
  }

  public override void Initialize() {
    AvaloniaXamlLoader.Load(this);
  }

  public override void OnFrameworkInitializationCompleted() {
    // Makes legacy code-page encodings available to later decoding anywhere in the process.
    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    IxbeVoDesktop.Configure();
    IxbeVoContext.BuildNoProvider = () => AppInfo.BuildString;
    IxbeVoContext.AplLevelProvider = () => null;

    Log.Initialize(null, "GeoConverterJP");
    FormatNotes.Register();
    GeoPackageFormat.Register();
    Log.Info($"起動: UwGCnv {AppInfo.BuildString} / Data={IxbeVoDesktop.PackageDataDirectory}", 0);

    LicenseGate.Enable();
    Log.Info($"版: {IxbeVoDesktop.Edition} / 承認番号: {(GsiAttribution.IsApproved ? "あり" : "なし")} / 同梱データ: パック {(PackedDataSource.HasPack ? "あり" : "なし")} / ライセンス確認: {(LicenseGate.CheckEnabled ? "あり" : "なし（社内試験版）")}", 0);

    // Export is refused with the locked exception's message while the gate is closed, and allowed
    // when this returns null.
    FileConversionSession.ExportLockCheck = () => {
      if (!LicenseGate.IsOpen) {
        return new LicenseLockedException().Message;
      }
      return null;
    };

    // Forces the licence service to be created now, before the gate state is checked and logged.
    _ = License;
    if (!LicenseGate.IsOpen) {
      Log.Warn("ライセンス未登録・無効: ファイル変換の書き出しはロック中（1 点変換は使える。設定 → ライセンス）", 0);
    }

    if (License.ShouldRevalidate()) {
      // Revalidation runs on the thread pool and is not awaited, so startup never waits for it; a
      // failed check is only logged.
      _ = Task.Run(async () => {
        var (v, msg) = await License.ValidateAsync();
        if (!v) {
          Log.Warn("ライセンスの確かめ直し: " + msg, 0);
        }
      });
    }

    foreach (var file in IxbeVoDesktop.FindRestrictedDbFiles()) {
      Log.Warn("この版では扱わない DB が置かれています（読みません）: " + file, 0);
    }
    foreach (var file in IxbeVoDesktop.FindPlaintextPackageDbFiles()) {
      Log.Error("暗号化されていない DB が Data/ にあります（読みません）: " + file, 0);
    }
    foreach (var file in IxbeVoDesktop.FindStrayPackageFiles()) {
      Log.Warn("同梱物にあってはならないファイルが Data/ にあります（読みません）: " + Path.GetFileName(file), 0);
    }

    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
      var vm = new MainWindowViewModel();
      desktop.MainWindow = new MainWindow { DataContext = vm };
      vm.Conversion.InitializeEngineAsync();

      var args = desktop.Args;
      if (args != null) {
        // Only the argument right after --ugc-open is taken, so ["--ugc-open", "a.json"] gives
        // index 0 and the path args[1]; a trailing flag with no path is ignored.
        int index = Array.IndexOf(args, "--ugc-open");
        if (index >= 0 && index + 1 < args.Length) {
          _ = ApplyUgcOpenAsync(vm, args[index + 1]);
        }
      }

      var processPath = Environment.ProcessPath;
      if (processPath != null) {
        // Handoffs from later launches arrive off the UI thread, so Post moves them onto it; the
        // window is raised first, and a null path only brings it forward.
        UgcOpenChannel.StartServer(processPath,
          path => Dispatcher.UIThread.Post(() => {
            BringToFront(desktop.MainWindow);
            if (path != null) {
              _ = ApplyUgcOpenAsync(vm, path);
            }
          }),
          msg => Log.Warn(msg, 0));
      }

      var autoFile = Environment.GetEnvironmentVariable("GCVD_AUTO_FILE");
      if (autoFile != null && autoFile.Length > 0) {
        _ = AutoFileAsync(vm, autoFile);
      }

      // Saving runs inside CrashLog.Guard with a label naming the step.
      desktop.Exit += (_, _) => CrashLog.Guard("終了の処理（設定の保存）", () => {
        vm.SaveSettings();
        Log.Info("終了", 0);
      });
      CrashLog.WatchUi(desktop);
    }

    base.OnFrameworkInitializationCompleted();
  }

  static void BringToFront(Window? w) {
    if (w == null) {
      return;
    }
    if (!w.IsVisible) {
      w.Show();
    }
    if (w.WindowState == WindowState.Minimized) {
      w.WindowState = WindowState.Normal;
    }
    w.Activate();
    // Setting Topmost on and then off lifts the window above others without leaving it pinned.
    w.Topmost = true;
    w.Topmost = false;
  }

  static async Task ApplyUgcOpenAsync(MainWindowViewModel vm, string path) {
    // Paths that are not handoff files are neither read nor deleted, so a user's own file passed
    // here stays untouched.
    if (!UgcOpenChannel.IsHandoffPath(path)) {
      Log.Warn("ugc -open の引き渡しではないので読みません（消しません）: " + path, 0);
      Dispatcher.UIThread.Post(() => vm.Notice("コマンドからの引き渡しではないファイルが渡されました（読まず・消さずにそのままにしました）"));
      return;
    }

    JsonObject? o = null;
    try {
      var text = await File.ReadAllTextAsync(path);
      o = JsonNode.Parse(text) as JsonObject;
    } catch (Exception ex) {
      Log.Warn($"ugc -open の引き渡しを読めません: {path}（{ex.Message}）", 0);
    } finally {
      // The handoff file is deleted whether or not reading and parsing worked; IO and access
      // errors from the delete are swallowed.
      try {
        File.Delete(path);
      } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
      }
    }

    try {
      await EngineService.Ready;
      // After the engine task completes, this waits up to 100 × 100 ms, about 10 seconds, for
      // IsReady, then proceeds even if it is still false.
      for (int i = 0; i < 100 && !vm.Conversion.IsReady; i++) {
        await Task.Delay(100);
      }
    } catch (Exception ex) {
      Log.Warn("ugc -open: 変換データの準備を待てませんでした（" + ex.Message + "）", 0);
    }

    Dispatcher.UIThread.Post(() => {
      // Only an object whose "open" member is an object with version 1 is applied; anything else,
      // including a failed read that leaves o null, gives a notice.
      if (o != null && o["open"] is JsonObject open && open["version"]?.GetValue<int>() == 1) {
        vm.ApplyUgcOpen(o);
        return;
      }
      vm.Notice("コマンドからの引き渡しを読めませんでした");
    });
  }

  static async Task AutoFileAsync(MainWindowViewModel vm, string path) {
    // Drives an unattended load, draft, convert and map display; since the caller discards this
    // task, every failure is logged here instead of thrown.
    try {
      await EngineService.Ready;
      await Task.Delay(500);
      var fc = vm.FileConversion;
      fc.DxfXAxisNorth = Environment.GetEnvironmentVariable("GCVD_AUTO_XNORTH") == "1";
      fc.LoadFile(path);
      fc.DraftDatum = Environment.GetEnvironmentVariable("GCVD_AUTO_DATUM") ?? "Tokyo";
      fc.DraftSystem = "plane_rectangular";
      // A missing or non-numeric zone falls back to 9; "3" gives zone 3.
      fc.DraftZone = int.TryParse(Environment.GetEnvironmentVariable("GCVD_AUTO_ZONE"), out var zone) ? zone : 9;
      fc.ApplyDraftCommand.Execute(null);
      if (fc.ConvertCommand != null) {
        await fc.ConvertCommand.ExecuteAsync(null);
      }
      fc.ShowResultOnMapCommand.Execute(null);
      Log.Info("[AUTO] ファイル変換→地図表示: " + path, 0);
    } catch (Exception ex) {
      Log.Error($"[AUTO] 失敗: {ex}", 0);
    }
  }
}
