/*
 * Starts the program: it stops with exit code 1 when the app-data location reports a problem,
 * installs crash logging into a Logs folder there, and runs Avalonia with the classic desktop
 * lifetime, returning its exit code. When no X display can be opened, it removes any pending
 * handoff file and points the user to the command-line tool.
 */
using System;
using System.IO;
using Avalonia;
using GeoConverterJP.Services;
using IxbeVo.Desktop;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.MaterialDesign;

namespace GeoConverterJP;

internal static class Program
{
  internal const string NoDisplayMessage = "画面を出す先（DISPLAY）がありません。画面の無い所ではコマンドの ugc を使ってください。";

  [STAThread]
  public static int Main(string[] args) {
    var problem = IxbeVoDesktop.AppDataProblem();
    if (problem != null) {
      Console.Error.WriteLine("UwGCnv: " + problem);
      return 1;
    }

    CrashLog.Install(Path.Combine(IxbeVoDesktop.AppDataDirectory, "Logs"), "UwGCnv",
      AppInfo.VersionString.Split('+')[0] + "（ビルド " + AppInfo.BuildStamp + "）");

    try {
      return CrashLog.Run(() => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args));
    } catch (Exception ex) when (ex.Message.Contains("XOpenDisplay", StringComparison.Ordinal)) {
      int index = Array.IndexOf(args, "--ugc-open");
      // No window will consume the handoff file, so it is deleted; only paths recognised as
      // handoff files are touched.
      if (index >= 0 && index + 1 < args.Length && UgcOpenChannel.IsHandoffPath(args[index + 1])) {
        try {
          File.Delete(args[index + 1]);
        } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
        }
      }
      Console.Error.WriteLine("UwGCnv: " + NoDisplayMessage);
      return 1;
    }
  }

  public static AppBuilder BuildAvaloniaApp() {
    // The icon provider is registered before the app is built, so icon markup can resolve
    // MaterialDesign icons.
    IconProvider.Current.Register<MaterialDesignIconProvider>();
    return AppBuilder.Configure<App>()
      .UsePlatformDetect()
      .WithInterFont()
      .With(new MacOSPlatformOptions { DisableDefaultApplicationMenuItems = true })
      .LogToTrace();
  }
}
