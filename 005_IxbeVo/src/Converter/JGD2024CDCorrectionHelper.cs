/*
 * Converts a latitude, longitude and ellipsoidal height between the two datum editions using
 * per-cell shift values. The shift values come either from an external mesh data provider or from
 * a SQLite file copied out of the app package. The forward direction finds the 5x5 cell around a
 * point and fetches the cell's four corner rows. It bilinearly interpolates the three shifts and
 * subtracts them. The reverse direction repeats the forward shift and corrects the estimate until
 * it converges. Before either conversion, InitializeDatabase or InitializeDatabaseAsync must have
 * succeeded, and a volatile last-cell cache spares repeated lookups of the same cell.
 */
using Microsoft.Maui.Storage;
using SQLite;

namespace IxbeVo.Converter;

/// <summary>
/// JGD2024-C Correction DB用ヘルパークラス
/// 補正DBを利用して、C<->D測地系間の座標変換を行う
/// </summary>
public class JGD2024CDCorrectionHelper<TParam> where TParam : JGD2024CDCorrectionHelper<TParam>.ICorrectionParameter, new()
{
    /// <summary>
    /// 収束判定に使用する最大反復回数
    /// </summary>
    private const int MaxIterations = 6;

    /// <summary>
    /// データベースファイル名
    /// </summary>
    private readonly string dbName;

    /// <summary>
    /// ログプレフィックス
    /// </summary>
    private readonly string logPrefix;

    /// <summary>
    /// SQLiteデータベース接続オブジェクト
    /// </summary>
    private SQLiteConnection? db;

    /// <summary>
    /// データベース参照オブジェクトのロック用オブジェクト
    /// </summary>
    private readonly object dbLock = new();

    /// <summary>
    /// 初期化済みフラグ
    /// </summary>
    private bool isInitialized;

    /// <summary>
    /// 外部データプロバイダから取得した補正データ（DBファイル名 = モデル名で解決できた場合にセットされる）
    /// </summary>
    private IMeshCorrectionData? meshData;

    /// <summary>
    /// 直近に問い合わせた5次メッシュ・4隅補正値のキャッシュ（Corrections が null は「問い合わせ済みだが不在」）。
    /// 不変の (meshCode, Corrections) 値を1参照で差し替えるため、ロック無しでも不整合な組は見えない。
    /// </summary>
    private volatile LastCell? _last;

    /// <summary>
    /// 直近問い合わせキャッシュの不変値
    /// </summary>
    private sealed record LastCell(string MeshCode, FourCornerCorrections? Corrections);

    /// <summary>
    /// JGD2024CDCorrectionHelperのインスタンスを初期化
    /// </summary>
    /// <param name="dbName">データベースファイル名</param>
    /// <param name="logPrefix">ログプレフィックス</param>
    public JGD2024CDCorrectionHelper(string dbName, string logPrefix)
    {
        this.dbName = dbName;
        this.logPrefix = logPrefix;
    }

    /// <summary>
    /// 補正DBを開く（同期）
    /// </summary>
    /// <returns>初期化成功時はtrue、ファイル不在・エラー時はfalse</returns>
    public bool InitializeDatabase()
    {
        // This unlocked fast path lets repeated calls return at once. A provider-backed instance
        // also returns true here.
        if (isInitialized)
        {
            return true;
        }
        try
        {
            // A provider registered under the database file name takes precedence, so no package
            // file is copied or opened when one exists.
            if (TryInitializeFromProvider())
            {
                return true;
            }
            // A null result means the package copy failed. The method reports false and leaves the
            // instance uninitialized.
            var dbPath = GetDatabasePathSync(dbName);
            if (string.IsNullOrEmpty(dbPath))
            {
                return false;
            }
            // Another thread may have finished initializing between the fast-path check and this
            // lock. The inner check keeps the first connection or provider and discards this
            // attempt.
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
            // Every exception is caught and turned into a false return, so callers only see
            // success or failure. The reason appears only in the log.
            global::IxbeVo.Logging.Log.Error($"[{logPrefix}] InitializeDatabase エラー: {ex.Message}");
            isInitialized = false;
            return false;
        }
    }

    /// <summary>
    /// 補正DBを開く（非同期）
    /// </summary>
    /// <returns>初期化成功時はtrue、ファイル不在・エラー時はfalse</returns>
    public async Task<bool> InitializeDatabaseAsync()
    {
        global::IxbeVo.Logging.Log.Info($"[{logPrefix}] InitializeDatabaseAsync: 開始");
        // This mirrors InitializeDatabase. The only difference is that the package file is read
        // with awaited I/O instead of blocking.
        if (isInitialized)
        {
            global::IxbeVo.Logging.Log.Info($"[{logPrefix}] InitializeDatabaseAsync: 既に初期化済み");
            return true;
        }
        try
        {
            if (TryInitializeFromProvider())
            {
                return true;
            }
            global::IxbeVo.Logging.Log.Info($"[{logPrefix}] InitializeDatabaseAsync: GetDatabasePathAsync呼び出し開始");
            // ConfigureAwait(false) lets the continuation run off the caller's synchronization
            // context. The later lock does not depend on which thread runs it.
            var dbPath = await GetDatabasePathAsync(dbName).ConfigureAwait(false);
            global::IxbeVo.Logging.Log.Info($"[{logPrefix}] InitializeDatabaseAsync: GetDatabasePathAsync完了 dbPath={dbPath}");
            if (string.IsNullOrEmpty(dbPath))
            {
                global::IxbeVo.Logging.Log.Info($"[{logPrefix}] InitializeDatabaseAsync: dbPathが空、falseを返す");
                return false;
            }
            global::IxbeVo.Logging.Log.Info($"[{logPrefix}] InitializeDatabaseAsync: lock取得開始");
            lock (dbLock)
            {
                if (!isInitialized)
                {
                    global::IxbeVo.Logging.Log.Info($"[{logPrefix}] InitializeDatabaseAsync: SQLiteAsyncConnection作成開始 dbPath={dbPath}");
                    // This opens a synchronous SQLiteConnection even on the async path. Query uses
                    // it synchronously later.
                    db = new SQLiteConnection(dbPath);
                    global::IxbeVo.Logging.Log.Info($"[{logPrefix}] InitializeDatabaseAsync: SQLiteAsyncConnection作成完了");
                    isInitialized = true;
                }
            }
            global::IxbeVo.Logging.Log.Info($"[{logPrefix}] InitializeDatabaseAsync: lock解放完了");
            global::IxbeVo.Logging.Log.Info($"[{logPrefix}] InitializeDatabaseAsync: 正常完了");
            return true;
        }
        catch (Exception ex)
        {
            global::IxbeVo.Logging.Log.Info($"[{logPrefix}] InitializeDatabaseAsync: 例外発生 {ex.Message}");
            global::IxbeVo.Logging.Log.Info($"[{logPrefix}] InitializeDatabaseAsync: スタックトレース {ex.StackTrace}");
            // This path logs at Info level, not Error, and then reports false.
            isInitialized = false;
            return false;
        }
    }

    /// <summary>
    /// 外部データプロバイダから補正データを用いて初期化を試みる
    /// </summary>
    /// <returns>このDB用の補正データを取得できた場合はtrue</returns>
    private bool TryInitializeFromProvider()
    {
        // The provider is looked up by the same database file name, so each dataset version can be
        // served by its own provider.
        var provider = IxbeVoContext.MeshDataFor(dbName);
        if (provider == null) return false;
        lock (dbLock)
        {
            if (!isInitialized)
            {
                meshData = provider;
                // Setting meshData makes Query read from the provider, and db stays null for the
                // life of the instance.
                isInitialized = true;
            }
        }
        // This returns true whenever a provider exists, even if another thread had already
        // initialized the instance from the database.
        return true;
    }

    /// <summary>
    /// 高精度の変換 (経緯度(GRS80)→経緯度(GRS80))
    /// </summary>
    /// <param name="latitude">測地成果2011緯度</param>
    /// <param name="longitude">測地成果2011経度</param>
    /// <param name="height">測地成果2011楕円体高</param>
    /// <returns>測地成果2024緯度</returns>
	public (double Latitude, double Longitude, double Height, double GeoidHeight) KonkiToGenkiWithCorrection(
        double latitude, double longitude, double height, double geoidHeight = -9999)
    {
        // Both conversions need initialization and at least one data source. Otherwise they throw
        // instead of returning unshifted coordinates.
        if (!isInitialized || (db == null && meshData == null))
        {
            throw new InvalidOperationException("データベースが初期化されていません。");
        }

        // These values are in degrees and metres. If no corner of the cell has data, all three are
        // zero and the point comes back unchanged.
        var (dphiDeg, dlambdaDeg, dh) = GetCorrectionValues(latitude, longitude);
        // The shift is subtracted. GenkiToKonkiWithCorrection relies on this sign: it adds back
        // whatever difference remains.
        double latitude1 = latitude - dphiDeg;
        double longitude1 = longitude - dlambdaDeg;
        // A height of -9999 marks a missing height and is passed through unshifted. The geoid
        // height is always returned as given.
        double height1 = height == -9999 ? height : height - dh;
        return (latitude1, longitude1, height1, geoidHeight);
    }

    /// <summary>
    /// 高精度の変換 (新座標リンク用・経緯度(GRS80, 東経))
    /// </summary>
    /// <param name="latitude">測地成果2024緯度</param>
    /// <param name="longitude">測地成果2024経度</param>
    /// <param name="height">測地成果2024楕円体高</param>
    /// <returns>測地成果2011緯度</returns>
    public (double Latitude, double Longitude, double Height, double GeoidHeight) GenkiToKonkiWithCorrection(
        double latitude, double longitude, double height, double geoidHeight = -9999)
    {
        if (!isInitialized || (db == null && meshData == null))
        {
            throw new InvalidOperationException("データベースが初期化されていません。");
        }

        // The first estimate is the target point itself, because the shift is small compared with
        // a cell.
        double lat = latitude;
        double lon = longitude;
        double h = height;

        // 逆補正の進捗記録をスナップショット起点で紡ぎ、各反復の Truncate で
        // 最終反復分だけが残るようにする
        int cornerSnapshot = CornerStepRecorder.Mark();

        // 反復計算に最大回数を設定し、無限ループを防止する
        for (int i = 0; i < MaxIterations; i++)
        {
            CornerStepRecorder.Truncate(cornerSnapshot);
            var (currentConvertedLat, currentConvertedLon, currentConvertedH, _) =
                KonkiToGenkiWithCorrection(lat, lon, h, geoidHeight);

            // This is a fixed-point step. If the forward shift at the estimate is d, the next
            // estimate is target + d, so shifting it forward lands near the target. Near-constant
            // shifts make later steps tiny.
            var deltaLat = latitude - currentConvertedLat;
            var deltaLon = longitude - currentConvertedLon;
            // When height is -9999, the forward call returns -9999, so deltaH is 0 and the
            // sentinel survives every iteration.
            var deltaH = height - currentConvertedH;
            lat += deltaLat;
            lon += deltaLon;
            h += deltaH;

            // Degrees are multiplied by 3600 so the latitude and longitude test is in arc-seconds.
            // For example, a delta of 0.0000002 degrees is 0.00072 seconds, which is below the
            // limit.
            var latSecDiff = Math.Abs(deltaLat * 3600);
            var lonSecDiff = Math.Abs(deltaLon * 3600);
            var hDiff = Math.Abs(deltaH);

            // All three residuals must be below 0.001 (arc-seconds, or metres for height) at once
            // to stop early.
            if (latSecDiff < 0.001 && lonSecDiff < 0.001 && hDiff < 0.001)
            {
                break;
            }
        }

        // After MaxIterations, the last estimate is returned even if it has not met the tolerance.
        // No error is raised.
        return (lat, lon, h, geoidHeight);
    }

    /// <summary>
    /// 指定位置の補正値を取得し、度単位（標高はメートル）で返す
    /// </summary>
    private (double DeltaLatDeg, double DeltaLonDeg, double DeltaHeight) GetCorrectionValues(double lat, double lon)
    {
        // This is reached only through the conversions, which already check the same condition, so
        // here it only guards against a missing source.
        if (db == null && meshData == null)
        {
            return (0, 0, 0);
        }

        // The 8-digit code is snapped down to the 5x5 cell whose southwest corner holds the point.
        var meshCode = LatLonToMeshCode5x(lat, lon);
        // Calls for points in the same cell hit the _last cache. This is typical in the reverse
        // iteration.
        var corrections = GetFourCornerCorrections(meshCode);
        if (corrections == null)
        {
            return (0, 0, 0);
        }

        // The fractions are relative to the cell's southwest corner and run from 0 to 1 across one
        // 150 by 225 second cell.
        var (dlat, dlon) = GetRelativePosition5x(lat, lon, meshCode);

        // 双一次補間
        var interpolatedDeltaLat = MeshCodeUtility.BilinearInterpolation(
            corrections.BottomLeft.DeltaLat,
            corrections.TopLeft.DeltaLat,
            corrections.BottomRight.DeltaLat,
            corrections.TopRight.DeltaLat,
            dlat, dlon);

        // Each component uses the same corner order and fractions, with dlat along the north
        // direction and dlon along the east direction.
        var interpolatedDeltaLon = MeshCodeUtility.BilinearInterpolation(
            corrections.BottomLeft.DeltaLon,
            corrections.TopLeft.DeltaLon,
            corrections.BottomRight.DeltaLon,
            corrections.TopRight.DeltaLon,
            dlat, dlon);

        var interpolatedDeltaHeight = MeshCodeUtility.BilinearInterpolation(
            corrections.BottomLeft.DeltaHeight,
            corrections.TopLeft.DeltaHeight,
            corrections.BottomRight.DeltaHeight,
            corrections.TopRight.DeltaHeight,
            dlat, dlon);

        // 秒から度へ変換（3,600で除算）
        var deltaLatDeg = interpolatedDeltaLat / 3600.0;
        // The stored shifts are arc-seconds, so dividing by 3600 gives degrees. For example, 1.8
        // seconds becomes 0.0005 degrees.
        var deltaLonDeg = interpolatedDeltaLon / 3600.0;

        // The height shift is used as stored, in metres.
        return (deltaLatDeg, deltaLonDeg, interpolatedDeltaHeight);
    }

    /// <summary>
    /// 補正値格納用クラス
    /// デバッグ用にプロパティで実装
    /// </summary>
    private class MeshCorrection
    {
        /// <summary>
        /// 緯度方向の補正値（秒）
        /// </summary>
        public double DeltaLat { get; set; }
        /// <summary>
        /// 経度方向の補正値（秒）
        /// </summary>
        public double DeltaLon { get; set; }
        /// <summary>
        /// 標高方向の補正値（メートル）
        /// </summary>
        public double DeltaHeight { get; set; }
    }

    /// <summary>
    /// 5次メッシュの4隅の補正値を格納するクラス（内挿用）
    /// </summary>
    private class FourCornerCorrections
    {
        /// <summary>左下角の補正値</summary>
        public MeshCorrection BottomLeft { get; set; } = new();
        /// <summary>右下角の補正値</summary>
        public MeshCorrection BottomRight { get; set; } = new();
        /// <summary>左上角の補正値</summary>
        public MeshCorrection TopLeft { get; set; } = new();
        /// <summary>右上角の補正値</summary>
        public MeshCorrection TopRight { get; set; } = new();
    }

    /// <summary>
    /// 補正DBから4隅のセルを取得して返す
    /// </summary>
    /// <param name="meshCode">メッシュコード (8桁)</param>
    /// <returns>補正値（DeltaLat/DeltaLon: 秒単位、DeltaHeight: メートル単位）、データがない場合はnull</returns>
    private FourCornerCorrections? GetFourCornerCorrections(string meshCode)
    {
        if (db == null && meshData == null)
        {
            return null;
        }

        // 直近と同じメッシュコードは DB を引かない（反復補正で同一メッシュを繰り返し参照するため）
        var last = _last;
        // The cache holds one immutable record. Reading it once into a local means the code and
        // corrections compared and returned always belong together. A cached null is also a hit
        // and returns null without a new query.
        if (last != null && meshCode == last.MeshCode)
        {
            return last.Corrections;
        }

        try
        {
            // 4隅のメッシュコードを取得
            var (meshLB, meshRB, meshLT, meshRT) = GetAdjacentMeshCodes5x(meshCode);

            // These four lookups run on every cache miss. Reading the record through the volatile
            // field, instead of a lock, keeps them outside any lock.
            var parBL = Query(meshLB);
            var parTL = Query(meshLT);
            var parBR = Query(meshRB);
            var parTR = Query(meshRT);

            // 4隅取得できなかったメッシュは0で補完する
            int missingCount = 0;
            // A missing corner becomes a zero shift, so interpolation still works at the edge of
            // the data and fades toward zero there. This is why TParam needs the new() constraint.
            if (parBL == null)
            {
                missingCount++;
                parBL = new TParam
                {
                    MeshCode = meshLB,
                    DbSec = 0.0,
                    DlSec = 0.0,
                    DhM = 0.0,
                };
            }
            if (parBR == null)
            {
                missingCount++;
                parBR = new TParam
                {
                    MeshCode = meshRB,
                    DbSec = 0.0,
                    DlSec = 0.0,
                    DhM = 0.0,
                };
            }
            if (parTL == null)
            {
                missingCount++;
                parTL = new TParam
                {
                    MeshCode = meshLT,
                    DbSec = 0.0,
                    DlSec = 0.0,
                    DhM = 0.0,
                };
            }
            if (parTR == null)
            {
                missingCount++;
                parTR = new TParam
                {
                    MeshCode = meshRT,
                    DbSec = 0.0,
                    DlSec = 0.0,
                    DhM = 0.0,
                };
            }

            // 4点がすべてnullの場合は補正値なし（nullを返す）
            if (missingCount == 4)
            {
                // Only when all four corners are missing is the cell treated as outside the data.
                // The caller then applies no shift. This result is cached too.
                _last = new LastCell(meshCode, null);
                return null;
            }

            // 内挿用に4隅の補正値をまとめて返す
            var result = new FourCornerCorrections
            {
                BottomLeft = new MeshCorrection
                {
                    DeltaLat = parBL.DbSec,
                    DeltaLon = parBL.DlSec,
                    DeltaHeight = parBL.DhM
                },
                BottomRight = new MeshCorrection
                {
                    DeltaLat = parBR.DbSec,
                    DeltaLon = parBR.DlSec,
                    DeltaHeight = parBR.DhM
                },
                TopLeft = new MeshCorrection
                {
                    DeltaLat = parTL.DbSec,
                    DeltaLon = parTL.DlSec,
                    DeltaHeight = parTL.DhM
                },
                TopRight = new MeshCorrection
                {
                    DeltaLat = parTR.DbSec,
                    DeltaLon = parTR.DlSec,
                    DeltaHeight = parTR.DhM
                }
            };
            // Replacing the whole record keeps readers on other threads from seeing a new code
            // with old corrections.
            _last = new LastCell(meshCode, result);
            return result;
        }
        catch (Exception ex)
        {
            // A query failure is logged and treated like missing data, so the conversion goes
            // ahead with zero shift. _last is not updated, so the next call retries.
            global::IxbeVo.Logging.Log.Debug($"4隅の補正値取得エラー: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 指定メッシュの補正値を取得してTParamモデルで返す（データがない場合はdefault）
    /// </summary>
    private TParam? Query(string meshCode)
    {
        // The provider is used whenever one was found at initialization, and it never falls back
        // to the database.
        if (meshData != null)
        {
            return meshData.TryGet(meshCode, null, out var dbSec, out var dlSec, out var dhM)
                ? new TParam
                {
                    MeshCode = meshCode,
                    DbSec = dbSec,
                    DlSec = dlSec,
                    DhM = dhM
                }
                : default;
        }
        // Reaching this line means meshData is null, so db was set during initialization.
        // sqlite-net returns the first row with a matching mesh_code, or null.
        return db!.Table<TParam>().Where(p => p.MeshCode == meshCode).FirstOrDefault();
    }

    #region メッシュコード計算メソッド

    /// <summary>
    /// 5次メッシュコードを計算
    /// </summary>
    private static string LatLonToMeshCode5x(double lat, double lon)
    {
        // まず8桁メッシュコードを計算
        var mesh8 = MeshCodeUtility.LatLonToMeshCode(lat, lon);

        // 最後の2桁を5の倍数に調整
        var mesh6 = mesh8.Substring(0, 6);
        // Only the last two digits change. The first six digits, which give the coarser blocks,
        // stay the same.
        var lastTwo = mesh8.Substring(6, 2);

        var lastDigit1 = int.Parse(lastTwo.Substring(0, 1));
        var lastDigit2 = int.Parse(lastTwo.Substring(1, 1));

        // 5の倍数に調整（切り捨て）
        var adjusted1 = (lastDigit1 / 5) * 5;
        // Integer division floors each digit to 0 or 5. For example, "53394673" becomes
        // "53394650", so each 5x5 cell is named by its southwest sub-cell.
        var adjusted2 = (lastDigit2 / 5) * 5;

        return mesh6 + adjusted1.ToString() + adjusted2.ToString();
    }

    /// <summary>
    /// 5次補正メッシュの4隅（左下・右下・左上・右上）のメッシュコードを取得
    /// </summary>
    private static (string LB, string RB, string LT, string RT) GetAdjacentMeshCodes5x(string meshCode)
    {
        // The code is assumed to have at least eight digits. A shorter code throws from Substring,
        // which GetFourCornerCorrections catches.
        var first2 = int.Parse(meshCode.Substring(0, 2));
        var second2 = int.Parse(meshCode.Substring(2, 2));
        var third1 = int.Parse(meshCode.Substring(4, 1));
        var fourth1 = int.Parse(meshCode.Substring(5, 1));
        var fifth1 = int.Parse(meshCode.Substring(6, 1));
        var sixth1 = int.Parse(meshCode.Substring(7, 1));
        var meshLB = meshCode;

        // 経度方向（東）の隣接メッシュ
        var (sixthEast, fourthEast, second2East) = CarryUp(sixth1 + 5, fourth1, second2);
        // The east neighbour is five sub-cells over. For example, "53394755" carries 5+5 into the
        // sixth digit, then 7+1 into the fourth digit, and gives "53404050".
        var meshRB = $"{first2:D2}{second2East:D2}{third1}{fourthEast}{fifth1}{sixthEast}";

        // 緯度方向（北）の隣接メッシュ
        var (fifthNorth, thirdNorth, first2North) = CarryUp(fifth1 + 5, third1, first2);
        // The north neighbour goes through the same carry on the latitude digits. For "53394755"
        // this gives "53395705".
        var meshLT = $"{first2North:D2}{second2:D2}{thirdNorth}{fourth1}{fifthNorth}{sixth1}";
        // The northeast corner takes the carried latitude digits from the north step and the
        // carried longitude digits from the east step.
        var meshRT = $"{first2North:D2}{second2East:D2}{thirdNorth}{fourthEast}{fifthNorth}{sixthEast}";
        return (meshLB, meshRB, meshLT, meshRT);

        // A digit that reaches 10 resets to 0 and adds one to the middle digit. The middle digit
        // wraps at 8 into the two-digit block number. Since the input digit is 0 or 5, the sum is
        // either 5 or 10.
        static (int Digit, int Middle, int Top) CarryUp(int digit, int middle, int top)
        {
            // 繰り上がり処理
            if (digit >= 10)
            {
                digit = 0;
                middle++;

                if (middle >= 8)
                {
                    middle = 0;
                    top++;
                }
            }
            return (digit, middle, top);
        }
    }

    /// <summary>
    /// 5次メッシュ内での相対位置を計算（0.0 ~ 1.0）
    /// </summary>
    private static (double dlat, double dlon) GetRelativePosition5x(double lat, double lon, string meshCode)
    {
        // メッシュの南西角の座標を計算
        var (meshLat, meshLon) = MeshCodeToLatLon5x(meshCode);

        // 正規化相対位置を計算 (0.0 ~ 1.0)
        const double MESH_SIZE_LAT = 150.0 / 3600.0;
        const double MESH_SIZE_LON = 225.0 / 3600.0;
        // The cell is 150 by 225 seconds, which is five 30 by 45 second sub-cells each way. A
        // point 75 seconds north and 112.5 seconds east of the corner gives (0.5, 0.5).
        var lat_dlat = (lat - meshLat) / MESH_SIZE_LAT;
        var lon_dlon = (lon - meshLon) / MESH_SIZE_LON;

        return (lat_dlat, lon_dlon);
    }

    /// <summary>
    /// 5次メッシュコードの南西角の座標を計算
    /// </summary>
    private static (double lat, double lon) MeshCodeToLatLon5x(string meshCode)
    {
        // A code shorter than eight characters yields (0, 0). Fractions computed from that corner
        // are far outside 0 to 1.
        if (meshCode.Length < 8)
        {
            return (0.0, 0.0);
        }

        var first2 = int.Parse(meshCode.Substring(0, 2));
        var second2 = int.Parse(meshCode.Substring(2, 2));
        var third1 = int.Parse(meshCode.Substring(4, 1));
        var fourth1 = int.Parse(meshCode.Substring(5, 1));
        var fifth1 = int.Parse(meshCode.Substring(6, 1));
        var sixth1 = int.Parse(meshCode.Substring(7, 1));

        // 1次・2次・3次区画の南西角座標を合算
        var lat = (first2 * 2.0 / 3.0) + (third1 * 5.0 / 60.0) +
                  (fifth1 * 30.0 / 3600.0);
        // For example, "53394650" gives latitude 35.3333 + 0.3333 + 0.0417 = 35.7083 and longitude
        // 100 + 39 + 0.75 + 0 = 139.75.
        var lon = 100 + second2 + (fourth1 * 7.5 / 60.0) +
                  (sixth1 * 45.0 / 3600.0);

        return (lat, lon);
    }

    #endregion

    #region データベースパス・コピー系メソッド

    /// <summary>
    /// データベースのファイルパスを取得(同期版)
    /// </summary>
    /// <param name="dbName">データベースファイル名</param>
    /// <returns>データベースファイルのパス</returns>
    private string? GetDatabasePathSync(string dbName)
    {
        // The database is kept under AppDataDirectory/Databases. The directory is created if it is
        // absent.
        var databaseDir = Path.Combine(FileSystem.AppDataDirectory, "Databases");
        Directory.CreateDirectory(databaseDir);

        var dbPath = Path.Combine(databaseDir, dbName);

        try
        {
            // This blocks on the async package read so the sync initializer can stay synchronous.
            using var stream = FileSystem.OpenAppPackageFileAsync(dbName).GetAwaiter().GetResult();
            // A file of a different size than the packaged one is replaced, so a newer bundled
            // file overwrites an older copy of another size. A file of the same size is kept.
            if (!File.Exists(dbPath) || new FileInfo(dbPath).Length != stream.Length)
            {
                global::IxbeVo.Logging.Log.Info($"[{logPrefix}] データベースを更新: {dbName}");
                using var memoryStream = new MemoryStream();
                stream.CopyTo(memoryStream);
                // The whole file is buffered in memory and written in one call, which overwrites
                // any existing file.
                File.WriteAllBytes(dbPath, memoryStream.ToArray());
            }
            else
            {
                global::IxbeVo.Logging.Log.Info($"[{logPrefix}] 既存のデータベースを使用: {dbName}");
            }
        }
        catch (Exception ex)
        {
            global::IxbeVo.Logging.Log.Error($"[{logPrefix}] GetDatabasePathSync エラー: {ex.Message}");
            // A null path makes InitializeDatabase return false.
            return null;
        }
        return dbPath;
    }

    /// <summary>
    /// データベースのファイルパスを取得(非同期版)
    /// </summary>
    /// <param name="dbName">データベースファイル名</param>
    /// <returns>データベースファイルのパス</returns>
    private async Task<string?> GetDatabasePathAsync(string dbName)
    {
        var databaseDir = Path.Combine(FileSystem.AppDataDirectory, "Databases");
        Directory.CreateDirectory(databaseDir);

        var dbPath = Path.Combine(databaseDir, dbName);
        // As in the sync path, a missing file or one of a different size than the packaged one
        // triggers the copy from the package. A file of the same size is kept.
        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync(dbName).ConfigureAwait(false);
            if (!File.Exists(dbPath) || new FileInfo(dbPath).Length != stream.Length)
            {
                using var memoryStream = new MemoryStream();
                await stream.CopyToAsync(memoryStream).ConfigureAwait(false);
                // The file is written only after the package stream has been fully read into
                // memory.
                File.WriteAllBytes(dbPath, memoryStream.ToArray());
            }
        }
        catch (Exception ex)
        {
            global::IxbeVo.Logging.Log.Debug($"データベース '{dbName}' のコピーに失敗しました: {ex.Message}");
            // A failed copy is logged at Debug level and reported as null, which makes
            // InitializeDatabaseAsync return false.
            return null;
        }
        return dbPath;
    }

    #endregion

    /// <summary>
    /// 補正パラメータの共通インターフェース
    /// </summary>
    public interface ICorrectionParameter
    {
        /// <summary>
        /// 5次メッシュコード
        /// </summary>
        string MeshCode { get; set; }
        /// <summary>
        /// 緯度補正値【秒】(dbSec)
        /// </summary>
        double DbSec { get; set; }
        /// <summary>
        /// 経度補正値【秒】(dlSec)
        /// </summary>
        double DlSec { get; set; }
        /// <summary>
        /// 標高補正値【m】(dhM)
        /// </summary>
        double DhM { get; set; }
    }
}
