/*
 * Central setup for the desktop app: it resolves the settings and cache folders, locates the
 * bundled data folder, and classifies database file names as restricted or bundled. Configure runs
 * before the UI. It may override the two folders, registers PackedDataSource.Provide as the
 * correction-data provider, then deletes plaintext caches and caches that differ from the bundled
 * copies. OpenPackageFileAsync checks edition and encryption before it hands out a read stream,
 * and the Find methods report files that break those rules. _appDataDirectory and
 * _packageDataDirectory are static state written by Configure and read lazily.
 */
using IxbeVo.Converter;
using IxbeVo.PackedData;
using Microsoft.Extensions.Logging;

namespace IxbeVo.Desktop;

public static class IxbeVoDesktop
{
    /// <summary>
    /// Exact names. IsRestrictedDbName also matches these three families by prefix, so other
    /// versions of them count as restricted too.
    /// </summary>
    public static readonly IReadOnlyList<string> RestrictedDbNames = new[]
    {
        "gsigeo2011_ver2_2.db",
        "JPGEO2024.db",
        "SemiDyna2026.db",
    };

    /// <summary>
    /// The * in the last entry stands for any middle part of the name.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedDbPatterns = new[]
    {
        "TKY2JGD.db",
        "jgdMerge2011.db",
        "jgdMerge2024.db",
        "pos2jgd_*_ITRF2020.db",
    };

    private static string _appDataDirectory;
    private static string _packageDataDirectory;

    public const string AppDataUnusableMessage = "設定の置き場所（ホームフォルダ）が決められません。環境変数 HOME を絶対パスで設定してください。";

    /// <summary>この版（応用編）</summary>
    public static GcvdEdition Edition => GcvdEdition.Full;
    /// <summary>
    /// Edition is fixed to Full, so this is always true here and the branches for other editions
    /// never run.
    /// </summary>
    public static bool IsFullEdition => Edition == GcvdEdition.Full;

    /// <summary>
    /// アプリデータのルート（設定ファイルの置き場）。
    ///
    /// <para>システムが返すフォルダが絶対パスならそれを使う。</para>
    /// <para>返らない場合は環境変数 HOME を直接使う。
    /// 両名とも UNIX 慣習（<c>~/.config</c>・<c>~/.local/share</c>）である。</para>
    /// </summary>
    public static string AppDataRoot(Environment.SpecialFolder folder)
    {
        // DoNotVerify returns the path even if the folder does not exist yet. An empty or relative
        // result falls through to HOME.
        var os = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);
        if (!string.IsNullOrEmpty(os) && Path.IsPathFullyQualified(os)) return os;
        var home = Environment.GetEnvironmentVariable("HOME");
        if (!string.IsNullOrEmpty(home) && Path.IsPathFullyQualified(home))
        {
            // Example: HOME=/home/u gives /home/u/.local/share for LocalApplicationData and
            // /home/u/.config for any other folder.
            return folder == Environment.SpecialFolder.LocalApplicationData
                ? Path.Combine(home, ".local", "share")
                : Path.Combine(home, ".config");
        }
        throw new InvalidOperationException(AppDataUnusableMessage);
    }

    /// <summary>上の「解決できない」を、プロセスを落とさず返す（起動時の案内画面が使う）。</summary>
    public static string? AppDataProblem()
    {
        // Returns null only when both folders resolve. Otherwise it returns the message of the
        // first failure.
        try { AppDataRoot(Environment.SpecialFolder.ApplicationData); AppDataRoot(Environment.SpecialFolder.LocalApplicationData); return null; }
        catch (InvalidOperationException ex) { return ex.Message; }
    }

    public static string AppDataDirectory
    {
        get
        {
            // Resolved once and cached, unless Configure already set it. The folder is created on
            // every access, so a deleted folder comes back. AppDataRoot throws here when neither
            // the system folder nor HOME is usable.
            _appDataDirectory ??= Path.Combine(AppDataRoot(Environment.SpecialFolder.LocalApplicationData), "GeoConverterJP");
            Directory.CreateDirectory(_appDataDirectory);
            return _appDataDirectory;
        }
    }

    /// <summary>
    /// Recomputed on each access unless Configure set an override.
    /// </summary>
    public static string PackageDataDirectory => _packageDataDirectory ?? DefaultPackageDataDirectory();

    private static string DefaultPackageDataDirectory()
    {
        // 実行ファイルの横の Data、無ければ ../Resources/Data
        var beside = Path.Combine(AppContext.BaseDirectory, "Data");
        if (Directory.Exists(beside)) return beside;
        var packaged = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", "Data"));
        // If neither folder exists, the path beside the executable is still returned, so later
        // existence checks fail on a known path.
        return Directory.Exists(packaged) ? packaged : beside;
    }

    public static string DatabaseCacheDirectory => Path.Combine(AppDataDirectory, "Databases");

    /// <summary>
    /// 画面の初期化より前に呼ぶ。指定されたフォルダだけを設定し直し、
    /// 補正データの供給元を登録して、平文のキャッシュと古いキャッシュを取り除く。
    /// </summary>
    public static void Configure(string? appDataDirectory = null, string? packageDataDirectory = null)
    {
        // Null or blank arguments keep the current value, so each call overrides only what it
        // passes.
        if (!string.IsNullOrWhiteSpace(appDataDirectory)) _appDataDirectory = appDataDirectory;
        if (!string.IsNullOrWhiteSpace(packageDataDirectory)) _packageDataDirectory = packageDataDirectory;
        IxbeVoContext.CorrectionDataProvider = PackedDataSource.Provide;
        // 平文のキャッシュは起動時に必ず取り除く。
        RemoveUnprotectedCaches();
        // Runs after the plaintext sweep, so caches already deleted there are not compared again.
        RemoveStaleCaches();
    }

    /// <summary>応用編のみ同梱する制限データベースかどうか</summary>
    public static bool IsRestrictedDbName(string fileName)
    {
        var name = Path.GetFileName(fileName);
        // Prefix matches cover any version of these families, such as "SemiDyna2030.db", even when
        // the name is not in RestrictedDbNames.
        if (name.StartsWith("SemiDyna", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith("gsigeo", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith("JPGEO", StringComparison.OrdinalIgnoreCase)) return true;
        return RestrictedDbNames.Any(r => string.Equals(r, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>標準パッケージに含まれるデータベースかどうか（応用編の制限データを含む）</summary>
    public static bool IsBundledDbName(string fileName)
    {
        var name = Path.GetFileName(fileName);
        // Restricted names also count as bundled, so the plaintext checks cover them as well.
        if (IsRestrictedDbName(name)) return true;
        var noExt = Path.GetFileNameWithoutExtension(name);
        // These three compare the name without its extension, so any extension qualifies. pos2jgd_
        // files instead need .db or .gpd.
        if (string.Equals(noExt, "TKY2JGD", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(noExt, "jgdMerge2011", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(noExt, "jgdMerge2024", StringComparison.OrdinalIgnoreCase)) return true;
        return name.StartsWith("pos2jgd_", StringComparison.OrdinalIgnoreCase)
            && (name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".gpd", StringComparison.OrdinalIgnoreCase));
    }

    public static Task<Stream> OpenPackageFileAsync(string filename)
    {
        // Never throws in this build, because IsFullEdition is always true.
        if (!IsFullEdition && IsRestrictedDbName(filename))
            throw new RestrictedDataException(filename);
        var path = Path.Combine(PackageDataDirectory, filename);
        if (!File.Exists(path)) throw new FileNotFoundException("同梱データが見つかりません: " + filename, path);
        // 暗号化されていない同梱 DB は開かず、気づける失敗にする。
        if (IsBundledDbName(filename) && DbProtection.IsPlaintextSqlite(path))
            throw new UnprotectedDataException(filename);
        // Completes synchronously. The caller owns and disposes the stream, and FileShare.Read
        // lets other readers open the same file at the same time.
        return Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
    }

    /// <summary>応用編の制限データベースが実行場所にあるかを検出する（応用編では空）</summary>
    public static IReadOnlyList<string> FindRestrictedDbFiles()
    {
        var found = new List<string>();
        // Empty in the Full edition, which is always the case here.
        if (IsFullEdition) return found;
        foreach (var dir in new[] { PackageDataDirectory, DatabaseCacheDirectory })
        {
            if (!Directory.Exists(dir)) continue;
            // Only *.db files are scanned, so restricted .gpd files are not reported.
            foreach (var path in Directory.EnumerateFiles(dir, "*.db"))
                if (IsRestrictedDbName(path)) found.Add(path);
        }
        return found;
    }

    /// <summary>保護されていない（暗号化されていない）同梱 DB を見つける</summary>
    public static IReadOnlyList<string> FindPlaintextPackageDbFiles()
    {
        if (!Directory.Exists(PackageDataDirectory)) return Array.Empty<string>();
        // Tests every .db file in the package folder, not only bundled names.
        return Directory.EnumerateFiles(PackageDataDirectory, "*.db").Where(DbProtection.IsPlaintextSqlite).ToList();
    }

    /// <summary>
    /// 暗号化されていないキャッシュ DB を付随ファイルごと取り除く。
    /// 使用中などで消せなかったものはそのまま残す。
    /// </summary>
    /// <returns>取り除いたファイル名</returns>
    public static IReadOnlyList<string> RemoveUnprotectedCaches()
    {
        // Despite its name, this list collects the names of files that were actually deleted.
        var kept = new List<string>();
        var dir = DatabaseCacheDirectory;
        if (!Directory.Exists(dir)) return kept;
        foreach (var path in Directory.EnumerateFiles(dir, "*.db"))
        {
            // Unknown .db files in the cache folder are left alone.
            if (!IsBundledDbName(path)) continue;
            // 平文と確かめられたものだけを外す。
            if (!DbProtection.IsPlaintextSqlite(path)) continue;
            try
            {
                File.Delete(path);
                // Side files are removed only after the main file. If one of those deletes fails,
                // the .db is already gone but its name is not reported.
                foreach (var side in new[] { path + "-wal", path + "-shm", path + "-journal" })
                    if (File.Exists(side)) File.Delete(side);
                kept.Add(Path.GetFileName(path));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return kept;
    }

    /// <summary>
    /// 同梱 DB と食い違うキャッシュ（サイズまたは先頭 4 KB が異なる）を取り除く。
    /// </summary>
    /// <returns>取り除いたファイル名</returns>
    public static IReadOnlyList<string> RemoveStaleCaches()
    {
        var removed = new List<string>();
        var dir = DatabaseCacheDirectory;
        if (!Directory.Exists(dir)) return removed;
        foreach (var path in Directory.EnumerateFiles(dir, "*.db"))
        {
            var name = Path.GetFileName(path);
            // Only bundled names with a file of the same name in the package folder are compared.
            // Caches with no such source are kept.
            if (!IsBundledDbName(name)) continue;
            var source = Path.Combine(PackageDataDirectory, name);
            if (!File.Exists(source)) continue;
            try
            {
                // Example: equal lengths and identical first 4096 bytes keep the cache. Different
                // lengths delete it without reading either file, because && stops early.
                if (new FileInfo(path).Length == new FileInfo(source).Length && SameHead(path, source))
                    continue;
                // Unlike RemoveUnprotectedCaches, this does not remove the -wal, -shm or -journal
                // side files.
                File.Delete(path); removed.Add(name);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return removed;
    }

    private static bool SameHead(string cachePath, string sourcePath)
    {
        var a = new byte[4096]; var b = new byte[4096];
        int na, nb;
        // With throwOnEndOfStream false, ReadAtLeast reads up to 4096 bytes or to end of file, so
        // files under 4 KB are compared in full.
        using (var fs = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) na = fs.ReadAtLeast(a, a.Length, false);
        using (var fs = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read)) nb = fs.ReadAtLeast(b, b.Length, false);
        // Different read counts mean the files have different lengths, so they count as different.
        return na == nb && a.AsSpan(0, na).SequenceEqual(b.AsSpan(0, nb));
    }

    /// <summary>
    /// 同梱パッケージの dbpack.json に記された key_id（無い・読めない場合は null）。
    /// </summary>
    public static string? PackKeyId
    {
        get
        {
            try
            {
                var path = Path.Combine(PackageDataDirectory, "dbpack.json");
                if (!File.Exists(path)) return null;
                // Read from disk on every access; nothing is cached.
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                // Returns null when key_id is missing.
                return doc.RootElement.TryGetProperty("key_id", out var id) ? id.GetString() : null;
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { return null; }
        }
    }

    /// <summary>パックに収められた DB 名の一覧（開けなければ空）。</summary>
    public static IReadOnlyList<string> ListPackageDbNames()
    {
        // Any pack, lock or IO failure gives an empty list, so callers cannot tell a missing pack
        // from an empty one.
        try { return PackedDataSource.ReadDirectory().Sections.Select(s => s.Name).ToList(); }
        catch (Exception ex) when (ex is PackedDataException or DatabaseLockedException or IOException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// パック本体以外に同梱フォルダへ残っている旧配置のデータファイルを見つける。
    /// </summary>
    public static IReadOnlyList<string> FindStrayPackageFiles()
    {
        if (!Directory.Exists(PackageDataDirectory)) return Array.Empty<string>();
        return Directory.EnumerateFiles(PackageDataDirectory)
            .Where(f =>
            {
                var name = Path.GetFileName(f);
                // The pack file itself is never reported.
                if (name == PackedDataSource.PackName) return false;
                return name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".gpd", StringComparison.OrdinalIgnoreCase)
                    || name == "manifest.json"
                    || PackFormat.IsPackIdShape(name);
            }).ToList();
    }

    /// <summary>版ごとに使える機能</summary>
    public static class Capabilities
    {
        /// <summary>
        /// Geoid and SemiDyna follow the edition, while Pos2Jgd is available in every edition.
        /// </summary>
        public static bool Geoid => IxbeVoDesktop.IsFullEdition;
        public static bool SemiDyna => IxbeVoDesktop.IsFullEdition;
        public static bool Pos2Jgd => true;
    }
}

/// <summary>
/// 応用編のみのデータを開こうとしたときの、明示的な失敗。
/// </summary>
public sealed class RestrictedDataException : InvalidOperationException
{
    public RestrictedDataException(string fileName) : base($"このソフトウェアには同梱されていないデータです（測量法の承認が必要なため、この版では扱いません）: {fileName}")
    { FileName = fileName; }
    public string FileName { get; }
}
