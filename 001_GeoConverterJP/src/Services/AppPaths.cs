/*
 * Builds the app's output locations under IxbeVoDesktop.AppDataDirectory and hands paths or URLs
 * to the operating system. Each path builder calls Directory.CreateDirectory before it returns,
 * which does nothing when the folder already exists, so callers can write straight away. The two
 * launchers start external processes and catch every exception into an error log, so callers never
 * see a failure.
 */
using System.Diagnostics;
using IxbeVo.Desktop;
using IxbeVo.Logging;

namespace GeoConverterJP.Services;

/// <summary>
/// アプリが出力するファイルの置き場所
/// </summary>
public static class AppPaths
{
    /// <summary>変換日 1 日分のデータを置く既定フォルダ</summary>
    public static string DataDirectory(DateTime at)
    {
        // One folder per conversion day, named by the eight-digit year, month and day of at.
        var dir = Path.Combine(IxbeVoDesktop.AppDataDirectory, "data", at.ToString("yyyyMMdd"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// 変換明細の PNG を置く既定フォルダ
    /// </summary>
    public static string ConversionDetailsDirectory()
    {
        var dir = Path.Combine(IxbeVoDesktop.AppDataDirectory, "ConversionDetails");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string ConversionSettingsFile()
    {
        var dir = Path.Combine(IxbeVoDesktop.AppDataDirectory, "config");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "conversion.json");
    }

    /// <summary>
    /// ファイルならそのファイルを選択して、フォルダ（または存在しない場合は親）を開く。
    /// </summary>
    public static void RevealInFileManager(string path)
    {
        try
        {
            // Only the Linux branch uses dir: a file path becomes its parent folder, and a root
            // with no parent falls back to the path itself.
            var dir = Directory.Exists(path) ? path
                                             : (Path.GetDirectoryName(path) ?? path);
            if (OperatingSystem.IsMacOS())
            {
                var psi = new ProcessStartInfo("open") { UseShellExecute = false };
                // -R makes open reveal the item in Finder, while an existing folder is passed
                // alone so it opens itself.
                if (!Directory.Exists(path))
                    psi.ArgumentList.Add("-R");
                psi.ArgumentList.Add(path);
                Process.Start(psi);
            }
            else if (OperatingSystem.IsWindows())
            {
                var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
                if (!Directory.Exists(path))
                    psi.ArgumentList.Add("/select,");
                psi.ArgumentList.Add(path);
                Process.Start(psi);
            }
            else
            {
                // xdg-open cannot select an item, so it opens the folder instead.
                Process.Start(new ProcessStartInfo("xdg-open",
                    new[] { dir }) { UseShellExecute = false });
            }
        }
        catch (Exception ex)
        {
            Log.Error($"フォルダを開けません: {ex.Message}");
        }
    }

    /// <summary>
    /// 既定のブラウザで URL を開く
    /// </summary>
    public static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error($"URL を開けません: {ex.Message}");
        }
    }
}
