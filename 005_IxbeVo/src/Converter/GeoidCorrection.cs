/*
 * Looks up geoid heights from two grids (2024 and 2011) and uses them to move heights from one
 * geoid to another. Each grid is set up once by an Initialize method. It first asks IxbeVoContext
 * for an injected IGridData provider; otherwise it copies the packaged SQLite file into app data
 * and opens a connection. The Calculate methods throw until that has happened. A lookup turns
 * latitude and longitude into a grid cell, fetches the cell's four corner values through the
 * provider or a SQL query, caches them per thread, and interpolates bilinearly, with 999 as the
 * shared marker for out-of-range or missing data. ResolveBaseGeoid, ApplyGeoid and the
 * CalculateHeight methods combine these lookups to recompute a height against a target geoid.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SQLite;
using Microsoft.Maui.Storage;
using IxbeVo.Logging;

namespace IxbeVo.Converter
{
    /// <summary>
    /// All state is static and shared across the process, except the per-thread corner caches; the
    /// 2024 and 2011 paths are parallel copies, each with its own connection, provider, flag and
    /// lock.
    /// </summary>
    public static class GeoidCorrection
    {
        // ジオイド2024用SQLite接続
        private static SQLiteConnection? db2024 = null;
        
        // ジオイド2011用SQLite接続
        private static SQLiteConnection? db2011 = null;

        // IGridDataプロバイダー優先（プラットフォーム側から注入）
        private static IGridData? grid2024 = null;
        /// <summary>
        /// When a provider is installed, the GetGeoid*Value methods read from it and the matching
        /// SQLite connection stays null.
        /// </summary>
        private static IGridData? grid2011 = null;

        // 初期化状態を追跡
        private static bool isInitialized2024 = false;
        /// <summary>
        /// Set true by whichever source succeeds first, and read without a lock as the fast path of
        /// every Initialize and Calculate call.
        /// </summary>
        private static bool isInitialized2011 = false;

        // 直近の mesh1 セルを保存するキャッシュ（スレッド毎に最適化）
        [ThreadStatic] private static (int iKey, int jKey, double v00, double v10, double v01, double v11)? _cache2024Cell;
        /// <summary>
        /// Each thread holds only its own last cell indices and four corner values, so no locking
        /// is needed. A hit skips four provider or database reads when consecutive points fall in
        /// the same cell. Corner values of 999 are cached too, so an invalid cell stays invalid on
        /// repeat hits.
        /// </summary>
        [ThreadStatic] private static (int iKey, int jKey, double v00, double v10, double v01, double v11)? _cache2011Cell;

        // データベース操作の排他制御用
        private static readonly object dbLock2024 = new object();
        /// <summary>
        /// These guard the check-then-assign of the connection or provider, so two threads
        /// initializing at once create only one; lookups themselves run without these locks.
        /// </summary>
        private static readonly object dbLock2011 = new object();

        // 同期初期化メソッド
        public static bool InitializeGeoid2024Database()
        {
            // Fast path without the lock, so a repeat call after success does no file or provider
            // work.
            if (isInitialized2024)
            {
                return true;
            }

            try
            {
                // An injected provider takes precedence, so the packaged database is never copied
                // when one exists.
                if (TryInitializeFromProvider2024()) return true;
                string dbPath = GetDatabasePathSync("JPGEO2024.db");
                // GetDatabasePathSync returns null when the package file can't be opened or
                // copied.
                if (string.IsNullOrEmpty(dbPath))
                {
                    return false;
                }

                // Re-checks the flag inside the lock because another thread may have finished
                // initializing since the unlocked check.
                lock (dbLock2024)
                {
                    if (!isInitialized2024)
                    {
                        db2024 = new SQLiteConnection(dbPath);
                        isInitialized2024 = true;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"[Geoid2024] InitializeDatabase エラー: {ex.Message}");
                // After a failure CalculateGeoid2024 keeps throwing until a later Initialize call
                // succeeds.
                isInitialized2024 = false;
                return false;
            }
        }

        /// <summary>
        /// Same sequence as the 2024 initializer, using the 2011 provider key and database file.
        /// </summary>
        public static bool InitializeGeoid2011Database()
        {
            if (isInitialized2011)
            {
                return true;
            }

            try
            {
                if (TryInitializeFromProvider2011()) return true;
                string dbPath = GetDatabasePathSync("gsigeo2011_ver2_2.db");
                if (string.IsNullOrEmpty(dbPath))
                {
                    return false;
                }

                lock (dbLock2011)
                {
                    if (!isInitialized2011)
                    {
                        db2011 = new SQLiteConnection(dbPath);
                        isInitialized2011 = true;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"[Geoid2011] InitializeDatabase エラー: {ex.Message}");
                isInitialized2011 = false;
                return false;
            }
        }
        /// <summary>
        /// Returns true whenever a provider exists, even if another thread already initialized the
        /// grid, so callers treat initialization as done either way.
        /// </summary>
        private static bool TryInitializeFromProvider2024()
        {
            var provider = IxbeVoContext.GridDataFor("JPGEO2024.db");
            if (provider == null) return false;
            lock (dbLock2024)
            {
                if (!isInitialized2024) { grid2024 = provider; isInitialized2024 = true; }
            }
            return true;
        }

        private static bool TryInitializeFromProvider2011()
        {
            var provider = IxbeVoContext.GridDataFor("gsigeo2011_ver2_2.db");
            if (provider == null) return false;
            lock (dbLock2011)
            {
                if (!isInitialized2011) { grid2011 = provider; isInitialized2011 = true; }
            }
            return true;
        }

        /// <summary>
        /// Ensures AppData/Databases exists and refreshes the copy there from the app package. The
        /// existing copy is kept only when its byte length equals the package stream's, so a
        /// same-length file is never recopied. The async package open is waited on synchronously.
        /// </summary>
        private static string? GetDatabasePathSync(string dbName)
        {
            string dbDir = Path.Combine(FileSystem.AppDataDirectory, "Databases");
            Directory.CreateDirectory(dbDir);
            string fullDbPath = Path.Combine(dbDir, dbName);
            
            try {
                using var packageStream = FileSystem.OpenAppPackageFileAsync(dbName).GetAwaiter().GetResult();
                if (!File.Exists(fullDbPath) || new FileInfo(fullDbPath).Length != packageStream.Length)
                {
                    Log.Info($"[Geoid] データベースを更新: {dbName}");
                    using var memoryStream = new MemoryStream();
                    packageStream.CopyTo(memoryStream);
                    // The whole package file is buffered in memory and then written in one call
                    // that replaces any stale copy.
                    File.WriteAllBytes(fullDbPath, memoryStream.ToArray());
                }
                else
                {
                    Log.Info($"[Geoid] 既存のデータベースを使用: {dbName}");
                }
            } catch (Exception ex) {
                Log.Error($"[Geoid] GetDatabasePathSync エラー: {ex.Message}");
                return null;
            }
            return fullDbPath;
        }

        // 非同期初期化メソッド
        public static async Task<bool> InitializeGeoid2024DatabaseAsync()
        {
            // Async form of InitializeGeoid2024Database with the same provider-first order and
            // locked double check; only the package copy is awaited.
            Log.Info("[Geoid2024] InitializeGeoid2024DatabaseAsync: 開始");
            if (isInitialized2024)
            {
                Log.Info("[Geoid2024] InitializeGeoid2024DatabaseAsync: 既に初期化済み");
                return true;
            }

            try
            {
                if (TryInitializeFromProvider2024()) return true;
                Log.Info("[Geoid2024] InitializeGeoid2024DatabaseAsync: GetDatabasePathAsync呼び出し開始");
                string dbPath = await GetDatabasePathAsync("JPGEO2024.db");
                Log.Info($"[Geoid2024] InitializeGeoid2024DatabaseAsync: GetDatabasePathAsync完了 dbPath={dbPath}");
                
                if (string.IsNullOrEmpty(dbPath))
                {
                    Log.Info("[Geoid2024] InitializeGeoid2024DatabaseAsync: dbPathが空のため終了");
                    return false;
                }

                Log.Info("[Geoid2024] InitializeGeoid2024DatabaseAsync: lock取得開始");
                lock (dbLock2024)
                {
                    if (!isInitialized2024)
                    {
                        Log.Info($"[Geoid2024] InitializeGeoid2024DatabaseAsync: SQLiteAsyncConnection作成開始 dbPath={dbPath}");
                        db2024 = new SQLiteConnection(dbPath);
                        isInitialized2024 = true;
                        Log.Info("[Geoid2024] InitializeGeoid2024DatabaseAsync: SQLiteAsyncConnection作成完了");
                    }
                }
                Log.Info("[Geoid2024] InitializeGeoid2024DatabaseAsync: lock解放完了");
                
                Log.Info("[Geoid2024] InitializeGeoid2024DatabaseAsync: 正常完了");
                return true;
            }
            catch (Exception ex)
            {
                Log.Info($"[Geoid2024] InitializeGeoid2024DatabaseAsync: 例外発生 {ex.Message}");
                isInitialized2024 = false;
                return false;
            }
        }

        /// <summary>
        /// Async form of InitializeGeoid2011Database; the order of steps matches the 2024 version.
        /// </summary>
        public static async Task<bool> InitializeGeoid2011DatabaseAsync()
        {
            Log.Info("[Geoid2011] InitializeGeoid2011DatabaseAsync: 開始");
            if (isInitialized2011)
            {
                Log.Info("[Geoid2011] InitializeGeoid2011DatabaseAsync: 既に初期化済み");
                return true;
            }

            try
            {
                if (TryInitializeFromProvider2011()) return true;
                Log.Info("[Geoid2011] InitializeGeoid2011DatabaseAsync: GetDatabasePathAsync呼び出し開始");
                string dbPath = await GetDatabasePathAsync("gsigeo2011_ver2_2.db");
                Log.Info($"[Geoid2011] InitializeGeoid2011DatabaseAsync: GetDatabasePathAsync完了 dbPath={dbPath}");
                
                if (string.IsNullOrEmpty(dbPath))
                {
                    Log.Info("[Geoid2011] InitializeGeoid2011DatabaseAsync: dbPathが空のため終了");
                    return false;
                }

                Log.Info("[Geoid2011] InitializeGeoid2011DatabaseAsync: lock取得開始");
                lock (dbLock2011)
                {
                    if (!isInitialized2011)
                    {
                        Log.Info($"[Geoid2011] InitializeGeoid2011DatabaseAsync: SQLiteAsyncConnection作成開始 dbPath={dbPath}");
                        db2011 = new SQLiteConnection(dbPath);
                        isInitialized2011 = true;
                        Log.Info("[Geoid2011] InitializeGeoid2011DatabaseAsync: SQLiteAsyncConnection作成完了");
                    }
                }
                Log.Info("[Geoid2011] InitializeGeoid2011DatabaseAsync: lock解放完了");
                
                Log.Info("[Geoid2011] InitializeGeoid2011DatabaseAsync: 正常完了");
                return true;
            }
            catch (Exception ex)
            {
                Log.Info($"[Geoid2011] InitializeGeoid2011DatabaseAsync: 例外発生 {ex.Message}");
                isInitialized2011 = false;
                return false;
            }
        }

        /// <summary>
        /// Uses the same copy-if-missing-or-length-differs rule as GetDatabasePathSync, but streams
        /// the package straight to disk and signals failure with an empty string instead of null;
        /// the callers' IsNullOrEmpty check catches both.
        /// </summary>
        private static async Task<string> GetDatabasePathAsync(string dbFileName)
        {
            try
            {
                Log.Info($"[Geoid] GetDatabasePathAsync: 開始 dbFileName={dbFileName}");
                string dbDir = Path.Combine(FileSystem.AppDataDirectory, "Databases");
                Directory.CreateDirectory(dbDir);
                string dbPathFile = Path.Combine(dbDir, dbFileName);
                Log.Info($"[Geoid] GetDatabasePathAsync: dbPath={dbPathFile}");
                
                // パッケージ内のファイルをDBディレクトリにコピー
                Log.Info("[Geoid] GetDatabasePathAsync: FileSystem.OpenAppPackageFileAsync呼び出し開始");
                // ConfigureAwait(false) lets the continuations run without returning to the
                // caller's synchronization context.
                using (var stream = await FileSystem.OpenAppPackageFileAsync(dbFileName).ConfigureAwait(false))
                {
                    Log.Info($"[Geoid] GetDatabasePathAsync: FileSystem.OpenAppPackageFileAsync完了 stream.Length={stream.Length}");
                    if (!File.Exists(dbPathFile) || new FileInfo(dbPathFile).Length != stream.Length)
                    {
                        Log.Info("[Geoid] GetDatabasePathAsync: データベースを更新中");
                        // ファイルが存在しない場合やサイズが異なる場合は新しくコピー
                        using (var fileStream = File.Create(dbPathFile))
                        {
                            Log.Info($"[Geoid] GetDatabasePathAsync: stream.CopyToAsync開始 size={stream.Length}");
                            await stream.CopyToAsync(fileStream).ConfigureAwait(false);
                            Log.Info("[Geoid] GetDatabasePathAsync: stream.CopyToAsync完了");
                        }
                    }
                    else
                    {
                        Log.Info("[Geoid] GetDatabasePathAsync: 既存のデータベースを使用");
                    }
                }

                Log.Info($"[Geoid] GetDatabasePathAsync: 正常完了 dbPath={dbPathFile}");
                return dbPathFile;
            }
            catch (Exception ex)
            {
                Log.Info($"[Geoid] GetDatabasePathAsync: 例外発生 ({dbFileName}): {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>基準ジオイド高。指定値が 0 のとき GSIGEO2011 で補完する。</summary>
        public static double ResolveBaseGeoid(double latitude, double longitude, double geoid)
        {
            // Any magnitude under 0.0001 counts as not supplied: 0.00005 triggers a 2011 lookup
            // while 0.0002 is returned as is. The lookup throws if the 2011 grid isn't
            // initialized. An invalid lookup becomes NaN, so callers can test it with
            // double.IsFinite.
            if (Math.Abs(geoid) >= 0.0001) return geoid;
            var auto = CalculateGeoid2011(latitude, longitude);
            return IsValidGeoid(auto) ? auto : double.NaN;
        }
        
        /// <summary>有効なジオイド値か（GSIGEO2011 の無効値 999 を除外）。</summary>
        public static bool IsValidGeoid(double geoid) => double.IsFinite(geoid) && geoid < 900;

        /// <summary>
        /// 楕円体高 h を基準ジオイド g0 から目標ジオイド gt の高さ系へ換算する（標高 = h − geoid の一貫性を保つ）。
        /// gt が無効・g0 や h が有限でないなら、高さと基準 g0 をそのまま返す。
        /// </summary>
        public static (double height, double geoid) ApplyGeoid(double height, double geoid, double target)
        {
            if (!IsValidGeoid(target) || !double.IsFinite(geoid) || !double.IsFinite(height))
                Log.Debug($"ApplyGeoid: ジオイド高が得られないため高さを変えない target={target} geoid={geoid}");
            // Any unusable input comes back untouched, including a NaN base from ResolveBaseGeoid
            // or a 999 target.
            if (!IsValidGeoid(target) || !double.IsFinite(geoid) || !double.IsFinite(height)) return (height, geoid);
            // The result keeps height + geoid constant while swapping the geoid: height 100 with
            // geoid 36.7 and target 37.0 gives 99.7, and 99.7 + 37.0 = 136.7 = 100 + 36.7.
            return (height + geoid - target, target);
        }

        /// <summary>
        /// Looks up the 2011 geoid at the point, resolves the caller's base geoid (filling a 0 from
        /// the 2011 grid) and shifts the height onto the target. On an invalid target or an
        /// unresolved base it returns the original alt and geoid, not the resolved base.
        /// </summary>
        public static (double height, double geoid) CalculateHeightGeoid2011(double latitude, double longitude, double alt, double geoid)
        {
            var targetGeoid = CalculateGeoid2011(latitude, longitude);
            var baseGeoid = ResolveBaseGeoid(latitude, longitude, geoid);
            var adjustedHeight = ApplyGeoid(alt, baseGeoid, targetGeoid).height;
            return IsValidGeoid(targetGeoid) && double.IsFinite(baseGeoid)
                ? (adjustedHeight, targetGeoid)
                : (alt, geoid);
        }

        /// <summary>
        /// Same as the 2011 version but targets the 2024 grid. The base is still resolved from the
        /// 2011 grid when geoid is 0, so that case needs both grids initialized.
        /// </summary>
        public static (double height, double geoid) CalculateHeightGeoid2024(double latitude, double longitude, double alt, double geoid)
        {
            var targetGeoid = CalculateGeoid2024(latitude, longitude);
            var baseGeoid = ResolveBaseGeoid(latitude, longitude, geoid);
            var adjustedHeight = ApplyGeoid(alt, baseGeoid, targetGeoid).height;
            return IsValidGeoid(targetGeoid) && double.IsFinite(baseGeoid)
                ? (adjustedHeight, targetGeoid)
                : (alt, geoid);
        }

        // ジオイド2024補正値の計算（同期版）
        public static double CalculateGeoid2024(double latitude, double longitude)
        {
            // Thrown outside the try, so an uninitialized grid surfaces as an exception rather
            // than 999; past this point every failure is reported as 999.
            if (!isInitialized2024 || (db2024 == null && grid2024 == null))
            {
                throw new InvalidOperationException("ジオイド2024データベースが初期化されていません。");
            }

            try
            {
                // GSIGEO2024の範囲を確認
                if (!(latitude >= 15 && latitude <= 50 && longitude >= 120 && longitude <= 160))
                {
                    // Bounds are inclusive; points outside 15–50° N, 120–160° E get 999 without
                    // touching the grid.
                    Log.Debug($"ジオイド2024補正範囲外: lat={latitude}, lon={longitude}");
                    return 999;
                }

                // メッシュ座標計算をintに変換（C#の切り捨て挙動に合わせる）
                int iKey = (int)Math.Floor((latitude - 15) * 60);
                // Rows step 1/60° of latitude and columns 1/40° of longitude from the 15° N, 120°
                // E origin. Example: lat 35.51 gives 20.51 × 60 = 1230.6, so row 1230; lon 139.71
                // gives 19.71 × 40 = 788.4, so column 788.
                int jKey = (int)Math.Floor((longitude - 120) * 40);

                // キャッシュチェック
                double v00, v10, v01, v11;
                // A miss covers the first call on a thread and any move to another cell.
                if (_cache2024Cell is var cached && cached.HasValue && cached.Value.iKey == iKey && cached.Value.jKey == jKey)
                {
                    v00 = cached.Value.v00;
                    v10 = cached.Value.v10;
                    v01 = cached.Value.v01;
                    v11 = cached.Value.v11;
                }
                else
                {
                    // 近傍の4点を取得
                    v00 = GetGeoid2024Value(iKey, jKey);
                    // In the corner names the first digit steps the row (latitude) and the second
                    // steps the column (longitude).
                    v10 = GetGeoid2024Value(iKey+1, jKey);
                    v01 = GetGeoid2024Value(iKey, jKey+1);
                    v11 = GetGeoid2024Value(iKey+1, jKey+1);
                    _cache2024Cell = (iKey, jKey, v00, v10, v01, v11);
                }

                // 補間に使う値がエラー（未定義セル=999）なら超過値を返す
                if (v00 > 998.99 || v10 > 998.99 || v01 > 998.99 || v11 > 998.99)
                {
                    // One missing corner invalidates the whole cell; the other three are not used.
                    Log.Error($"ジオイド2024補正：無効データ at ({iKey}, {jKey})");
                    return 999;
                }

                // 線形補間計算
                double localI = (latitude - ((double)iKey / 60 + 15)) * 60;
                // These are the fractional offsets inside the cell, each in [0, 1). Continuing the
                // example, localI = (35.51 − 35.5) × 60 = 0.6 and localJ = (139.71 − 139.7) × 40 =
                // 0.4.
                double localJ = (longitude - ((double)jKey / 40 + 120)) * 40;

                return MeshCodeUtility.BilinearInterpolation(v00, v10, v01, v11, localI, localJ);
            }
            catch (Exception ex)
            {
                Log.Error($"ジオイド2024補正エラー: {ex.Message}");
                // Exceptions from the provider or the interpolation become the same 999 marker as
                // out-of-range points.
                return 999;
            }
        }

        // ジオイド2011補正値の計算（同期版）
        public static double CalculateGeoid2011(double latitude, double longitude)
        {
            // Like the 2024 version, this throws when uninitialized and otherwise reports every
            // failure as 999.
            if (!isInitialized2011 || (db2011 == null && grid2011 == null))
            {
                throw new InvalidOperationException("ジオイド2011データベースが初期化されていません。");
            }

            try
            {
                // GSIGEO2011の範囲を確認
                if (!(latitude >= 20 && latitude <= 50 && longitude >= 120 && longitude <= 150))
                {
                    // Inclusive bounds of 20–50° N and 120–150° E, a smaller window than the 2024
                    // grid.
                    Log.Debug($"ジオイド2011補正範囲外: lat={latitude}, lon={longitude}");
                    return 999;
                }

                // メッシュ座標計算
                const double latStepDeg = 0.016667;  // 度単位での刻み(1/60度)
                const double lonStepDeg = 0.025;     // 度単位での刻み(1.5分)

                // Unlike the 2024 path, the cell position comes from dividing by the step
                // constants. Example: lat 35.51 gives 15.51 / 0.016667 ≈ 930.58, so row 930; lon
                // 139.71 gives 19.71 / 0.025 = 788.4, so column 788.
                double i = (latitude - 20) / latStepDeg;
                double j = (longitude - 120) / lonStepDeg;

                int iKey = (int)Math.Floor(i);
                int jKey = (int)Math.Floor(j);

                // キャッシュチェック
                double v00, v10, v01, v11;
                if (_cache2011Cell is var cached && cached.HasValue && cached.Value.iKey == iKey && cached.Value.jKey == jKey)
                {
                    v00 = cached.Value.v00;
                    v10 = cached.Value.v10;
                    v01 = cached.Value.v01;
                    v11 = cached.Value.v11;
                }
                else
                {
                    // 近傍の4点を取得
                    v00 = GetGeoid2011Value(iKey, jKey);
                    v10 = GetGeoid2011Value(iKey+1, jKey);
                    v01 = GetGeoid2011Value(iKey, jKey+1);
                    v11 = GetGeoid2011Value(iKey+1, jKey+1);
                    _cache2011Cell = (iKey, jKey, v00, v10, v01, v11);
                }

                // 補間に使う値がエラー（未定義セル=999）なら超過値を返す
                if (v00 > 998.99 || v10 > 998.99 || v01 > 998.99 || v11 > 998.99)
                {
                    Log.Error($"ジオイド2011補正：無効データ at ({iKey}, {jKey})");
                    return 999;
                }

                // 線形補間計算
                double localI = i - iKey;
                double localJ = j - jKey;

                return MeshCodeUtility.BilinearInterpolation(v00, v10, v01, v11, localI, localJ);
            }
            catch (Exception ex)
            {
                Log.Error($"ジオイド2011補正エラー: {ex.Message}");
                return 999;
            }
        }

        // ジオイド2024データの取得（データベースから）
        private static double GetGeoid2024Value(int latIndex, int lonIndex)
        {
            // A provider miss and a SQL null both map to 999, the marker the Calculate methods
            // test for.
            if (grid2024 != null)
            {
                return grid2024.TryGet(latIndex, lonIndex, out var v) ? v : 999;
            }
            try
            {
                // The int indices go straight into the SQL text; geoid_data is addressed by
                // row_idx and col_idx, which match the cell indices computed by the caller.
                string query = $"SELECT geoid_height FROM geoid_data WHERE row_idx = {latIndex} AND col_idx = {lonIndex}";
                // db2024 is non-null here because no provider is set and CalculateGeoid2024 has
                // already checked that a provider or a connection exists.
                var result = db2024!.ExecuteScalar<double?>(query);
                return result ?? 999;
            }
            catch
            {
                // Query failures are swallowed and read as missing data.
                return 999;
            }
        }

        // ジオイド2011データの取得（データベースから）
        private static double GetGeoid2011Value(int latIndex, int lonIndex)
        {
            // Mirror of GetGeoid2024Value over the 2011 provider or connection.
            if (grid2011 != null)
            {
                return grid2011.TryGet(latIndex, lonIndex, out var v) ? v : 999;
            }
            try
            {
                string query = $"SELECT geoid_height FROM geoid_data WHERE row_idx = {latIndex} AND col_idx = {lonIndex}";
                var result = db2011!.ExecuteScalar<double?>(query);
                return result ?? 999;
            }
            catch
            {
                return 999;
            }
        }
    }
}
