/*
 * Converts coordinates between the current epoch and the reference epoch in both directions. Every
 * call is delegated to a shared generic helper that is bound to the SemiDyna2026.db parameter file
 * and the "jgd2024c" key. The database must be initialized before converting. Height is a required
 * argument here, while geoid height defaults to -9999.
 */
using System;
using System.Threading.Tasks;
using SQLite;

namespace IxbeVo.Converter;

/// <summary>
/// セミ・ダイナミック補正 (今期 ⇔ 元期) の変換。
/// 補正パラメータは SemiDyna2026.db から読み込む。
/// </summary>
public static class JGD2024CCorrection
{
    private const string SemiDynaDbFileName = "SemiDyna2026.db";

    /// <summary>
    /// One helper instance serves both directions and owns the database connection state.
    /// </summary>
    private static readonly JGD2024CDCorrectionHelper<SemiDynaPar> helper = new(SemiDynaDbFileName, "jgd2024c");

    public static bool InitializeDatabase()
    {
        return helper.InitializeDatabase();
    }

    public static async Task<bool> InitializeDatabaseAsync()
    {
        // ConfigureAwait(false) lets the continuation run without returning to the caller's
        // synchronization context.
        return await helper.InitializeDatabaseAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the JGD2024B conversions, height has no default and must always be passed.
    /// </summary>
    public static (double latitude, double longitude, double height, double geoidHeight)
        KonkiToGenkiWithCorrection(double latitude, double longitude, double height,
                                   double geoidHeight = -9999)
    {
        return helper.KonkiToGenkiWithCorrection(latitude, longitude, height, geoidHeight);
    }

    public static (double latitude, double longitude, double height, double geoidHeight)
        GenkiToKonkiWithCorrection(double latitude, double longitude, double height,
                                   double geoidHeight = -9999)
    {
        return helper.GenkiToKonkiWithCorrection(latitude, longitude, height, geoidHeight);
    }

    // ==========================================
    // 内部モデル (SemiDyna2026.db)
    // ==========================================

    [Table("semidyna_corrections")]
    public class SemiDynaPar : JGD2024CDCorrectionHelper<SemiDynaPar>.ICorrectionParameter
    {
        [Column("db_sec")] public double DbSec { get; set; }
        [Column("dl_sec")] public double DlSec { get; set; }
        /// <summary>
        /// Unlike the JGD2024B rows, these have no year column and carry a third value from dh_m
        /// beside the two horizontal ones.
        /// </summary>
        [Column("dh_m")] public double DhM { get; set; }
        [Column("mesh_code")] public string MeshCode { get; set; } = string.Empty;
    }
}
