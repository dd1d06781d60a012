/*
 * Exposes the pos2jgd correction data as static conversions, with one JGD2024CDCorrectionHelper
 * per dataset version from Pos2JgdCatalog. Helpers are created lazily and cached in a
 * copy-on-write dictionary, so each version keeps its own connection, cache and initialization
 * state. Every conversion first makes sure the chosen version is initialized (the default when
 * version is null) and then delegates to its helper.
 */
using SQLite;

namespace IxbeVo.Converter;

/// <summary>
/// JGD2024-D Correction補正DB用ヘルパークラス
/// pos2jgd補正DBを利用して補正処理をおこなう
/// </summary>
public static class JGD2024DCorrection
{
    private static readonly object helpersLock = new();
    /// <summary>
    /// This reference is replaced, never mutated, so an unlocked read always sees a complete
    /// dictionary. Volatile makes each newly published dictionary visible to readers on other
    /// threads.
    /// </summary>
    private static volatile Dictionary<string, JGD2024CDCorrectionHelper<Pos2JgdPar>> helpers = new();

    /// <summary>
    /// 補正DBファイル名（既定バージョン。後方互換）。
    /// 複数バージョンの同時利用は Pos2JgdCatalog 経由で行う。
    /// </summary>
    public static string Pos2JgdDbFileName => Pos2JgdCatalog.Default.DbFileName;

    /// <summary>
    /// バージョンごとのヘルパー（初期化状態を含めて独立に保持）。
    /// </summary>
    private static JGD2024CDCorrectionHelper<Pos2JgdPar> HelperFor(Pos2JgdVersion v)
    {
        // The lock-free lookup serves every version after its first use.
        if (helpers.TryGetValue(v.Id, out var h))
        {
            return h;
        }

        lock (helpersLock)
        {
            // A second check under the lock makes sure two threads racing on a new version end up
            // sharing one helper.
            if (helpers.TryGetValue(v.Id, out h))
            {
                return h;
            }

            h = new JGD2024CDCorrectionHelper<Pos2JgdPar>(v.DbFileName, "jgd2024d");
            // A new dictionary is built from the old one plus the new entry and then published.
            // Readers of the previous dictionary are not affected.
            helpers = new Dictionary<string, JGD2024CDCorrectionHelper<Pos2JgdPar>>(helpers)
            {
                [v.Id] = h,
            };
            return h;
        }
    }

    /// <summary>
    /// 指定バージョンのヘルパー取得と同期初期化（変換メソッド共通の前処理）。
    /// </summary>
    private static JGD2024CDCorrectionHelper<Pos2JgdPar> ReadyHelper(string? version)
    {
        // The initialization result is ignored here. If it failed, the helper's conversion throws
        // InvalidOperationException.
        var helper = HelperFor(Pos2JgdCatalog.Require(version));
        helper.InitializeDatabase();
        return helper;
    }

    /// <summary>
    /// 既定バージョンの補正DBを初期化する（同期）
    /// </summary>
    /// <returns>初期化成功時はtrue</returns>
    public static bool InitializeDatabase()
        => HelperFor(Pos2JgdCatalog.Default).InitializeDatabase();

    /// <summary>
    /// 指定バージョンの補正DBを初期化する（同期）
    /// </summary>
    /// <param name="version">バージョン</param>
    /// <returns>バージョンが存在し初期化に成功した場合はtrue</returns>
    public static bool InitializeDatabase(string version)
    {
        var v = Pos2JgdCatalog.Find(version);
        // An unknown version gives false without creating a helper.
        return v != null && HelperFor(v).InitializeDatabase();
    }

    /// <summary>
    /// 初期化できたバージョンの一覧を返す
    /// </summary>
    public static IReadOnlyList<Pos2JgdVersion> AvailableVersions()
        => Pos2JgdCatalog.All.Where(v => HelperFor(v).InitializeDatabase()).ToList();

    /// <summary>
    /// 既定バージョンの補正DBを初期化する（非同期）
    /// </summary>
    /// <returns>初期化成功時はtrue</returns>
    public static async Task<bool> InitializeDatabaseAsync()
        => await HelperFor(Pos2JgdCatalog.Default).InitializeDatabaseAsync().ConfigureAwait(false);

    /// <summary>
    /// JGD2024-CorrectionDBを利用してC→D測地系宛補正する
    /// </summary>
    /// <param name="latitude">測地成果2011緯度(度)</param>
    /// <param name="longitude">測地成果2011経度(度)</param>
    /// <param name="geoidHeight">測地成果2011ジオイド高(m)</param>
    /// <returns>JGD2024に対応する緯度[degree]・経度[degree]・楕円体高・ジオイド高</returns>
    /// <exception cref="InvalidOperationException">補正データベースが初期化できていない場合</exception>
    public static (double Latitude, double Longitude, double Height, double GeoidHeight)
        KonkiToGenkiWithCorrection(double latitude, double longitude, double height, double geoidHeight = -9999,
                                   string? version = null)
        => ReadyHelper(version).KonkiToGenkiWithCorrection(latitude, longitude, height, geoidHeight);

    /// <summary>
    /// 高精度の変換 (新座標リンク用　経緯度(GRS80))
    /// </summary>
    /// <param name="latitude">測地成果2024緯度</param>
    /// <param name="longitude">測地成果2024経度</param>
    /// <returns>測地成果2011緯度</returns>
    /// <exception cref="InvalidOperationException">補正データベースが初期化できていない場合</exception>
    public static (double Latitude, double Longitude, double Height, double GeoidHeight)
        GenkiToKonkiWithCorrection(double latitude, double longitude, double height, double geoidHeight = -9999,
                                   string? version = null)
        => ReadyHelper(version).GenkiToKonkiWithCorrection(latitude, longitude, height, geoidHeight);

    /// <summary>
    /// JGD2024Correctonテーブルのパラメータ定義
    ///　補正値テーブルの定義
    /// </summary>
    [Table("pos2jgd_corrections")]
    public class Pos2JgdPar : JGD2024CDCorrectionHelper<Pos2JgdPar>.ICorrectionParameter
    {
        /// <summary>
        /// メッシュコード
        /// </summary>
        [Column("mesh_code")]
        public string MeshCode { get; set; } = string.Empty;

        /// <summary>
        /// 緯度補正値【秒】(dbSec)
        /// </summary>
        [Column("db_sec")]
        public double DbSec { get; set; }

        /// <summary>
        /// 経度補正値【秒】(dlSec)
        /// </summary>
        [Column("dl_sec")]
        public double DlSec { get; set; }

        /// <summary>
        /// 標高補正値【m】(dhM)
        /// </summary>
        [Column("dh_m")]
        public double DhM { get; set; }
    }
}
