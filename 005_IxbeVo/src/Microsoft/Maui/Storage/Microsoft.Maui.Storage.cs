using IxbeVo.Desktop;

namespace Microsoft.Maui.Storage
{
    /// <summary>MAUI の FileSystem の代わり（IxbeVo が参照する静的関数だけ）。</summary>
    public static class FileSystem
    {
        /// <summary>アプリのデータ置き場。</summary>
        public static string AppDataDirectory => IxbeVoDesktop.AppDataDirectory;

        /// <summary>Resources/Raw 相当の読み取りストリーム。</summary>
        public static System.Threading.Tasks.Task<System.IO.Stream> OpenAppPackageFileAsync(string filename)
            => IxbeVoDesktop.OpenPackageFileAsync(filename);
    }
}
