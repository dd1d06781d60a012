/*
 * Converts coordinates by reading grid corrections, stored in seconds, for the four corners of a
 * mesh cell and interpolating them into a shift in degrees. It also inverts that shift by Newton
 * iteration and can correct height. A manager must first be initialized, either from an
 * IMeshCorrectionData that IxbeVoContext supplies or from a packaged SQLite file copied into app
 * storage. Subclasses supply the database file name, the per-mesh query and GetTotalCorrection,
 * which ConvertInverse calls repeatedly. Corner lookups are served by a one-entry cache shared
 * across threads. CornerStepRecorder can count non-zero corners per lookup on the current thread
 * without changing any result.
 */
using SQLite;
using IxbeVo.Logging;
using Microsoft.Maui.Storage;
using System.IO;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxbeVo.Converter
{
    /// <summary>
    /// 双線形補正で参照した4隅のうち、非ゼロの補正値を持つ Corner 数を記録する。
    /// 算出結果そのものは一切変えない診断用の記録。
    ///
    /// 記録は ThreadStatic。Start と Stop の間に同一スレッドで行われた呼び出しだけが記録される。
    /// 記録していないときの呼び出しは `_steps != null` 判定の分岐コストのみ (計算・変換は不変)。
    /// </summary>
    public static class CornerStepRecorder
    {
        /// <summary>
        /// Each thread has its own list, and null means not recording, so recording on one thread
        /// never mixes in lookups made on another.
        /// </summary>
        [ThreadStatic]
        private static List<int>? _steps;

        public static bool IsRecording => _steps != null;

        public static void Start() => _steps = new List<int>();

        /// <summary>
        /// Returns 0 when not recording, so a later Truncate with that mark does nothing.
        /// </summary>
        public static int Mark() => _steps?.Count ?? 0;

        /// <summary>記録を指定位置まで巻き戻す</summary>
        public static void Truncate(int mark)
        {
            // Does nothing when the mark is at or past the end, so marks taken before entries were
            // added stay valid.
            if (_steps != null && _steps.Count > mark)
                _steps.RemoveRange(mark, _steps.Count - mark);
        }

        /// <summary>
        /// Does nothing when not recording, because the null-conditional call skips the Add.
        /// </summary>
        public static void Add(int nonZeroCorners) => _steps?.Add(nonZeroCorners);

        public static List<int> Stop()
        {
            // When Start was never called, this returns an empty list instead of null; clearing
            // the field ends recording, so later Add calls are dropped.
            var s = _steps ?? new List<int>();
            _steps = null;
            return s;
        }
    }

    /// <summary>
    /// LocalMeshCorrectionの補正値(秒単位)を保持するクラス
    /// </summary>
    public class MeshCorrection
    {
        /// <summary>
        /// 緯度方向の補正値(秒)
        /// </summary>
        public double DeltaLat { get; set; }

        /// <summary>
        /// 経度方向の補正値(秒)
        /// </summary>
        public double DeltaLon { get; set; }
    }

    /// <summary>
    /// 4隅の補正値を保持するクラス
    /// </summary>
    public class FourCornerCorrections
    {
        /// <summary>
        /// 左下(SW)の補正値
        /// </summary>
        public MeshCorrection BottomLeft { get; set; } = new MeshCorrection();

        /// <summary>
        /// 右下(SE)の補正値
        /// </summary>
        public MeshCorrection BottomRight { get; set; } = new MeshCorrection();

        /// <summary>
        /// 左上(NW)の補正値
        /// </summary>
        public MeshCorrection TopLeft { get; set; } = new MeshCorrection();

        /// <summary>
        /// 右上(NE)の補正値
        /// </summary>
        public MeshCorrection TopRight { get; set; } = new MeshCorrection();
    }

    /// <summary>
    /// 補正マネージャーの共通基底クラス
    /// コードの重複を削減し、保守性を向上
    /// </summary>
    /// <typeparam name="T">補正データのモデル型</typeparam>
    public abstract class BaseCorrectionManager<T> where T : class, ICorrectionModel, new()
    {
        /// <summary>
        /// データベース接続
        /// </summary>
        protected SQLiteConnection? db;

        /// <summary>
        /// データプロバイダーが提供する補正参照元 (設定時は DB ファイルの代わりに使用)
        /// </summary>
        protected IMeshCorrectionData? meshData;

        /// <summary>
        /// 初期化済みフラグ
        /// </summary>
        protected bool isInitialized = false;

        /// <summary>
        /// DBファイル名
        /// </summary>
        protected abstract string DbFileName { get; }

        /// <summary>
        /// 指定座標の合計補正値(度単位)を取得
        /// </summary>
        public abstract (double DLatitude, double DLongitude) GetTotalCorrection(double lat, double lon);

        /// <summary>
        /// DBからの補正値取得処理
        /// </summary>
        /// <param name="meshCode">メッシュコード</param>
        /// <param name="yearNo">年号</param>
        /// <returns>該当する補正値、見つからない場合はnull</returns>
        protected abstract T? QueryCorrection(string meshCode, int? yearNo);

        /// <summary>
        /// 4隅補正値の最後の取得キャッシュ
        /// 同一メッシュ・同一年号の連続取得時に結果を再利用する。null も取得済みとして保持する。
        /// </summary>
        private sealed record LastCorrCell(string MeshCode, int? YearNo, FourCornerCorrections? Result);

        /// <summary>
        /// Holds mesh, year and result in one immutable record that is swapped as a whole, so a
        /// reader never pairs one mesh code with another mesh's result; volatile makes the latest
        /// record visible to other threads.
        /// </summary>
        private volatile LastCorrCell? _lastCorr;

        /// <summary>
        /// 初期化済みか
        /// </summary>
        public bool IsInitialized => isInitialized;

        /// <summary>
        /// データベースを初期化（同期版）
        /// </summary>
        /// <returns>成功時はtrue、失敗時はfalse</returns>
        public bool Initialize()
        {
            // This fast check sits outside the lock; the lock below ensures only one connection or
            // provider is installed when threads race.
            if (isInitialized) return true;
            try
            {
                // A provider from IxbeVoContext takes priority, and when one exists the database
                // file is never copied or opened.
                if (TryInitializeFromProvider()) return true;
                string? dbPath = PrepareDatabaseSync(DbFileName);
                // A null path means copying failed and was already logged; isInitialized stays
                // false, so a later call tries again.
                if (string.IsNullOrEmpty(dbPath)) return false;
                // Double-checked: a thread that loses the race skips creating a second connection
                // but still returns true and uses the first one.
                lock (dbLock)
                {
                    if (!isInitialized)
                    {
                        db = new SQLiteConnection(dbPath);
                        isInitialized = true;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception leaves the manager uninitialized and is reported as false, never
                // rethrown.
                Log.Error($"[{GetType().Name}] Initialize エラー: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// データベース初期化（非同期版）
        /// </summary>
        /// <returns>成功時はtrue、失敗時はfalse</returns>
        public async Task<bool> InitializeAsync()
        {
            if (isInitialized) return true;
            try
            {
                if (TryInitializeFromProvider()) return true;
                // ConfigureAwait(false) lets the rest of the method run off the calling context;
                // the state it then changes is guarded by dbLock.
                string? dbPath = await PrepareDatabaseAsync(DbFileName).ConfigureAwait(false);
                if (string.IsNullOrEmpty(dbPath)) return false;
                lock (dbLock)
                {
                    if (!isInitialized)
                    {
                        db = new SQLiteConnection(dbPath);
                        isInitialized = true;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"[{GetType().Name}] InitializeAsync エラー: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// DB ファイルを開く前に、IxbeVoContext が提供する補正参照元 (IMeshCorrectionData)
        /// による初期化を試す。提供されない場合は false を返し、DB ファイルから初期化する。
        /// </summary>
        private bool TryInitializeFromProvider()
        {
            // A null result means no provider is registered for this file name, and the caller
            // falls back to the database file.
            var md = IxbeVoContext.MeshDataFor(DbFileName);
            if (md == null) return false;
            // Shares dbLock with database initialization, so only one of meshData or db is
            // installed by whichever path wins.
            lock (dbLock)
            {
                if (!isInitialized)
                {
                    meshData = md;
                    isInitialized = true;
                }
            }
            return true;
        }

        /// <summary>
        /// DBファイルを内部ストレージにコピー
        /// </summary>
        protected string? PrepareDatabaseSync(string dbName)
        {
            // The directory is created outside the try, so a failure here reaches the caller's
            // catch instead of returning null.
            string targetDir = Path.Combine(FileSystem.AppDataDirectory, "Databases");
            Directory.CreateDirectory(targetDir);
            string dbPath = Path.Combine(targetDir, dbName);

            try
            {
                // Blocks the calling thread until the packaged file is open.
                var stream = FileSystem.OpenAppPackageFileAsync(dbName).GetAwaiter().GetResult();
                try
                {
                    // Copies only when no copy exists yet or its length differs from the packaged
                    // file; a packaged file of the same length leaves the existing copy in place.
                    if (ShouldUpdateDatabase(dbPath, stream.Length))
                    {
                        Log.Info($"[{GetType().Name}] DB更新: {dbName}");
                        using (var memoryStream = new MemoryStream())
                        {
                            // Buffers the whole file in memory before writing it, and
                            // WriteAllBytes replaces any older copy.
                            stream.CopyTo(memoryStream);
                            File.WriteAllBytes(dbPath, memoryStream.ToArray());
                        }
                    }
                }
                finally
                {
                    stream?.Dispose();
                }
                // The path is returned whether or not a copy was made, because an existing copy is
                // reused.
                return dbPath;
            }
            catch (Exception ex)
            {
                Log.Error($"[{GetType().Name}] DB準備失敗(Sync): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// DBファイルを内部ストレージにコピー（非同期版）
        /// </summary>
        protected async Task<string?> PrepareDatabaseAsync(string dbName)
        {
            string targetDir = Path.Combine(FileSystem.AppDataDirectory, "Databases");
            Directory.CreateDirectory(targetDir);
            string dbPath = Path.Combine(targetDir, dbName);

            try
            {
                // OpenAppPackageFileAsync を使用して非同期で開く
                using (var stream = await FileSystem.OpenAppPackageFileAsync(dbName).ConfigureAwait(false))
                {
                    // Uses the same length rule as the synchronous path; File.Create truncates an
                    // older copy before it is streamed over.
                    if (ShouldUpdateDatabase(dbPath, stream.Length))
                    {
                        Log.Info($"[{GetType().Name}] DB更新(Async): {dbName}");
                        using (var fileStream = File.Create(dbPath))
                        {
                            // 非同期でストリームをコピー
                            await stream.CopyToAsync(fileStream).ConfigureAwait(false);
                        }
                    }
                }
                return dbPath;
            }
            catch (Exception ex)
            {
                Log.Error($"[{GetType().Name}] DB準備失敗(Async): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// DB更新が必要かチェック
        /// </summary>
        private bool ShouldUpdateDatabase(string path, long packageLength)
        {
            if (!File.Exists(path)) return true;
            var info = new FileInfo(path);
            // Example: a copy of 1,048,576 bytes against a packaged length of 1,048,580 is
            // recopied; equal lengths are not.
            return info.Length != packageLength;
        }

        /// <summary>
        /// Serializes the one-time installation of db or meshData together with isInitialized.
        /// </summary>
        protected readonly object dbLock = new object();

        /// <summary>
        /// 逆変換 Newton 反復で元の座標を推定する
        /// </summary>
        public (double latitude, double longitude, double targetHeight, double targetGeoid) ConvertInverse(
                    double lat, double lon, double height, double geoid,
                    Func<double, double, double> getGeoidFunc, bool debugFlg = false)
        {
            // Initialize or InitializeAsync must have succeeded first, whether from a provider or
            // from a file.
            if (!isInitialized)
                throw new InvalidOperationException("Uninitialized");

            double currentLat = lat;
            double currentLon = lon;
            // The mark taken before the loop lets each iteration discard recorder entries from
            // earlier iterations, so only the last iteration's lookups remain.
            int _stepMark = CornerStepRecorder.Mark();

            // Stops after 20 iterations even without convergence and returns the last estimate
            // with no error signal.
            for (int i = 0; i < 20; i++)
            {
                CornerStepRecorder.Truncate(_stepMark);

                // 現在の推定座標での補正値を計算する
                var (dLat, dLon) = GetTotalCorrection(currentLat, currentLon);
                double appliedLat = currentLat + dLat;
                double appliedLon = currentLon + dLon;

                double diffLat = lat - appliedLat;
                double diffLon = lon - appliedLon;

                // Converts degree residuals to approximate metres at about 111 km per degree, with
                // longitude shortened by cos(latitude).
                double distDiffLat = Math.Abs(diffLat) * 111000;
                double distDiffLon = Math.Abs(diffLon) * 111000 * Math.Cos(lat * Math.PI / 180);

                // Converges when both residuals are under 0.1 mm; for example, a latitude residual
                // of 1e-9° is about 0.000111 m, which is not yet enough.
                if (distDiffLat < 0.0001 && distDiffLon < 0.0001) break;

                // ヤコビアン近似
                double delta = 0.0001;
                // Forward differences of 0.0001° build the Jacobian of the forward mapping, so
                // each unconverged iteration calls GetTotalCorrection three times.
                var (dLatA, dLonA) = GetTotalCorrection(currentLat + delta, currentLon);
                double latA = (currentLat + delta) + dLatA;
                double lonA = currentLon + dLonA;

                var (dLatB, dLonB) = GetTotalCorrection(currentLat, currentLon + delta);
                double latB = currentLat + dLatB;
                double lonB = (currentLon + delta) + dLonB;

                // Columns are the derivatives with respect to latitude (A) and longitude (B); rows
                // are the output latitude and longitude.
                double ja11 = (latA - appliedLat) / delta;
                double ja21 = (lonA - appliedLon) / delta;
                double ja12 = (latB - appliedLat) / delta;
                double ja22 = (lonB - appliedLon) / delta;

                // 逆行列解法
                double det = ja11 * ja22 - ja12 * ja21;
                // Uses the 2x2 inverse only when the determinant is not near zero; otherwise the
                // residual is added directly.
                if (!(Math.Abs(det) <= 1e-15))
                {
                    // Solves J·(delX, delY) = (diffLat, diffLon) with the closed-form inverse of
                    // the 2x2 matrix.
                    double delX = (ja22 * diffLat - ja12 * diffLon) / det;
                    double delY = (-ja21 * diffLat + ja11 * diffLon) / det;

                    // ステップ制限
                    double maxStep = Math.Max(Math.Abs(diffLat), Math.Abs(diffLon));
                    // A residual of 0.01° or less gives a full step; a larger one scales the step
                    // down, for example 0.02° gives 0.01/0.02 = 0.5.
                    double stepLimit = Math.Min(1.0, 0.01 / Math.Max(maxStep, 0.0001));

                    currentLat += delX * stepLimit;
                    currentLon += delY * stepLimit;

                    // Logs only late iterations, which occur when convergence is slow.
                    if (i > 10)
                    {
                        Log.Debug($"🔄 JGD逆変換[{i}]: 誤差 Lat={distDiffLat:F6}m, Lon={distDiffLon:F6}m");
                    }
                }
                else
                {
                    // 行列が特異な場合は単純な引き算
                    currentLat += diffLat;
                    currentLon += diffLon;
                }
            }

            // ジオイド補正
            double targetHeight = height;
            double targetGeoid = geoid;
            // -9999.0 marks a missing height or geoid, and either one being missing skips the
            // geoid step so both input values are returned unchanged.
            if (height != -9999.0 && geoid != -9999.0)
            {
                // The geoid is sampled at the final estimated position, not at the input
                // coordinate.
                double geoidVal = getGeoidFunc(currentLat, currentLon);
                (targetHeight, targetGeoid) = GeoidCorrection.ApplyGeoid(height, geoid, geoidVal);
            }

            return (currentLat, currentLon, targetHeight, targetGeoid);
        }

        /// <summary>
        /// メッシュ内座標に対する4隅補間補正値を計算
        /// </summary>
        /// <param name="lat">緯度</param>
        /// <param name="lon">経度</param>
        /// <param name="yearNo">年号</param>
        /// <returns>(deltaLat, deltaLon) 度単位 補正値。データなしの場合は (0, 0)</returns>
        protected (double DLatitude, double DLongitude) CalculateBilinearCorrection(double lat, double lon, int? yearNo = null)
        {
            // The mesh code is computed once and reused both for the corner lookup and for the
            // relative position inside the cell.
            var meshCode = MeshCodeUtility.LatLonToMeshCode(lat, lon);
            var corrections = GetFourCornerCorrections(meshCode, yearNo);
            // Null means no data source, no data at any of the four corners, or a failed lookup;
            // all of these give no shift.
            if (corrections == null)
            {
                return (0.0, 0.0);
            }

            // 記録中のときだけ非ゼロ Corner 数を数えて記録する (結果は不変)
            if (CornerStepRecorder.IsRecording)
            {
                // Corners with no data were filled with zeros, so they count as zero corners here.
                int nonZero = 0;
                foreach (var c in new[] { corrections.BottomLeft, corrections.BottomRight,
                                          corrections.TopLeft, corrections.TopRight })
                {
                    // A corner counts when either component is non-zero.
                    if (c.DeltaLat != 0.0 || c.DeltaLon != 0.0) nonZero++;
                }
                CornerStepRecorder.Add(nonZero);
            }

            // 相対位置(0.0～1.0)を計算
            var (latRatio, lonRatio) = MeshCodeUtility.GetRelativePosition(lat, lon, meshCode);

            // 双線形補間
            double interpolatedLat = MeshCodeUtility.BilinearInterpolation(
                corrections.BottomLeft.DeltaLat,
                corrections.TopLeft.DeltaLat,
                corrections.BottomRight.DeltaLat,
                corrections.TopRight.DeltaLat,
                latRatio,
                lonRatio
            );

            // Passes the corners in the order bottom-left, top-left, bottom-right, top-right, the
            // same order as the latitude call above.
            double interpolatedLon = MeshCodeUtility.BilinearInterpolation(
                corrections.BottomLeft.DeltaLon,
                corrections.TopLeft.DeltaLon,
                corrections.BottomRight.DeltaLon,
                corrections.TopRight.DeltaLon,
                latRatio,
                lonRatio
            );

            // 秒から度に変換して返す
            return (interpolatedLat / 3600.0, interpolatedLon / 3600.0);
        }

        /// <summary>
        /// 4隅の補正値を取得
        /// </summary>
        /// <param name="meshCode">メッシュコード（呼び出し側で計算済み）</param>
        /// <param name="yearNo">年号</param>
        /// <returns>4隅の補正値、データベースが初期化されていない場合はnull</returns>
        private FourCornerCorrections? GetFourCornerCorrections(string meshCode, int? yearNo)
        {
            // Without a provider or a connection there is nothing to read, and this result is not
            // cached.
            if (db == null && meshData == null) return null;

            // The field is read once into a local, so the checks and the returned result all come
            // from the same snapshot.
            var lastCorr = _lastCorr;
            // A cached null is returned as well, so repeated points in a mesh without data skip
            // all four queries.
            if (lastCorr != null && meshCode == lastCorr.MeshCode && yearNo == lastCorr.YearNo)
                return lastCorr.Result;

            try
            {
                // 自身と隣接メッシュのメッシュコード4つを取得する
                var (currentMesh, currentMeshR, currentMeshUp, currentMeshUpR) =
                    MeshCodeUtility.GetAdjacentMeshCodes(meshCode);

                // 4隅のデータを取得
                FourCornerCorrections? result = null;
                // The provider is checked first, so when meshData is set the database is not
                // queried.
                if (meshData != null)
                {
                    // IMeshCorrectionData 経路
                    var bl0 = QueryProvider(currentMesh, yearNo);
                    var br0 = QueryProvider(currentMeshR, yearNo);
                    var tl0 = QueryProvider(currentMeshUp, yearNo);
                    var tr0 = QueryProvider(currentMeshUpR, yearNo);
                    // A result is built if any corner has data; missing corners become zero
                    // corrections in seconds.
                    if (bl0 != null || br0 != null || tl0 != null || tr0 != null)
                    {
                        result = new FourCornerCorrections
                        {
                            BottomLeft = bl0 ?? new MeshCorrection(),
                            BottomRight = br0 ?? new MeshCorrection(),
                            TopLeft = tl0 ?? new MeshCorrection(),
                            TopRight = tr0 ?? new MeshCorrection(),
                        };
                    }
                }
                else
                {
                    // The lookups follow the bottom-left, right, up and up-right mesh codes from
                    // GetAdjacentMeshCodes, so each cell corner comes from its own mesh entry.
                    var bottomLeftData = QueryCorrection(currentMesh, yearNo);     // 左下 (BL)
                    var bottomRightData = QueryCorrection(currentMeshR, yearNo);   // 右下 (BR)
                    var topLeftData = QueryCorrection(currentMeshUp, yearNo);      // 左上 (TL)
                    var topRightData = QueryCorrection(currentMeshUpR, yearNo);    // 右上 (TR)

                    // いずれかのデータが存在すれば結果を作成
                    if (bottomLeftData != null || bottomRightData != null ||
                        topLeftData != null || topRightData != null)
                    {
                        // CreateCorrection turns a missing row into a zero correction, as the
                        // provider path does.
                        result = new FourCornerCorrections
                        {
                            BottomLeft = CreateCorrection(bottomLeftData),
                            BottomRight = CreateCorrection(bottomRightData),
                            TopLeft = CreateCorrection(topLeftData),
                            TopRight = CreateCorrection(topRightData)
                        };
                    }
                }

                // Both found and not-found results replace the cache; results from exceptions are
                // never cached.
                _lastCorr = new LastCorrCell(meshCode, yearNo, result);
                return result;
            }
            catch (Exception ex)
            {
                // Failures are logged only at debug level and are treated like missing data,
                // giving no shift.
                Log.Debug($"[{GetType().Name}] 4隅取得エラー: {ex.Message}");
                return null;
            }
        }

        private MeshCorrection? QueryProvider(string meshCode, int? yearNo)
        {
            // The third output of TryGet is discarded; only the two seconds values are used.
            if (meshData != null &&
                 meshData.TryGet(meshCode, yearNo, out var dbSec, out var dlSec, out _))
                 return new MeshCorrection { DeltaLat = dbSec, DeltaLon = dlSec };
            return null;
        }

        /// <summary>
        /// IMeshCorrectionData を使うときの、4隅のメッシュに存在する年号の一覧。
        /// IMeshCorrectionData が無い場合は null
        /// </summary>
        protected List<int>? YearNosFromProvider(string meshCode)
        {
            if (meshData == null) return null;
            // Uses the same four adjacent mesh codes as the corner lookup, in the same order.
            var (cur, curR, curUp, curUpR) = MeshCodeUtility.GetAdjacentMeshCodes(meshCode);
            return meshData.YearNosForMesh(cur, curR, curUp, curUpR);
        }

        /// <summary>
        /// 補正データからMeshCorrectionを作成
        /// </summary>
        private MeshCorrection CreateCorrection(T? data)
        {
            // Null data yields zero DbSec and DlSec, so a missing corner adds no shift to the
            // interpolation.
            return new MeshCorrection
            {
                DeltaLat = data?.DbSec ?? 0.0,
                DeltaLon = data?.DlSec ?? 0.0
            };
        }
    }

}
