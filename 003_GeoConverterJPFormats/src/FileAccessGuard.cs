/*
 * Optional hook that runs before file reads and writes with the path and a write flag; when unset,
 * every access goes ahead.
 */
namespace GeoConverterJP.Formats;

/// <summary>
/// ファイルアクセスの確認口。既定は何もしない = すべて許可。
/// <see cref="Check"/> を差し替えると、読み書きの前にパスと「書き込みか」が渡される。
/// </summary>
public static class FileAccessGuard
{
    public static Action<string, bool>? Check { get; set; }
    public static void Read(string path) => Check?.Invoke(path, false);
    public static void Write(string path) => Check?.Invoke(path, true);
}
