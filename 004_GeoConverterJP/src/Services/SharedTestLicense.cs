/*
 * Looks up a test key for one product in a shared text file, read from the folder named by
 * UW_TEST_LICENSE_DIR or else from a fixed subfolder of the application-data root. KeyFor rebuilds
 * the path on every call and returns null whenever no key can be read.
 */
namespace GeoConverterJP.Services;

/// <summary>
/// 兄弟アプリと共有するテスト用ライセンスキーのファイルを読む。
/// 置き場は IxbeVoDesktop.AppDataRoot の下の製品横断の共有フォルダ。
/// </summary>
public static class SharedTestLicense
{
    public const string FolderName = "UwSeries";
    public const string FileName = "test-license.txt";

    /// <summary>共有フォルダ。UW_TEST_LICENSE_DIR で上書き可。</summary>
    public static string Directory
    {
        get
        {
            var over = Environment.GetEnvironmentVariable("UW_TEST_LICENSE_DIR");
            if (!string.IsNullOrEmpty(over)) return over;
            return Path.Combine(IxbeVo.Desktop.IxbeVoDesktop.AppDataRoot(Environment.SpecialFolder.ApplicationData), FolderName);
        }
    }

    public static string FilePath => Path.Combine(Directory, FileName);

    /// <summary>product のキーを返す。ファイル無し・該当なし・読めない場合は null（＝共有鍵なし）。
    /// 各行は "product=キー" 形式で、空行と # で始まる行は無視する。</summary>
    public static string? KeyFor(string product)
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            foreach (var line in File.ReadLines(FilePath))
            {
                var t = line.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                var i = t.IndexOf('=');
                // A line with no '=', or with '=' as its first character, has no product name, so
                // it is skipped.
                if (i <= 0) continue;
                if (!string.Equals(t[..i].Trim(), product, StringComparison.OrdinalIgnoreCase)) continue;
                // The first matching line wins, and both sides are trimmed; for example the line "
                // Geo = K1 " gives "K1" for product "geo".
                return t[(i + 1)..].Trim();
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return null;
    }
}
