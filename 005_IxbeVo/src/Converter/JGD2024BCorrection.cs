/*
 * Shifts latitude and longitude by adding up grid corrections for each year recorded around the
 * point's mesh. When both height values are supplied, it also adjusts them with a geoid value
 * computed at the shifted position. A private manager owns the correction database, and it must be
 * initialized (sync or async) before any conversion, or the conversion throws. The forward
 * direction applies each year's bilinear correction in ascending year order, feeding each result
 * into the next, while the reverse hands a geoid function to the inherited inverse routine. The
 * year list for the last mesh looked up is kept in a single volatile cache slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace IxbeVo.Converter;

public static class JGD2024BCorrection
{
    // JGD2024B 補正用のマネージャーインスタンス。
    // データベースの管理・初期化・検索ロジックをカプセル化します。
    private static readonly Jgd2024BManager _manager = new();

    /// <summary>
    /// Returns the manager's success flag; while it is false, every conversion below throws.
    /// </summary>
    public static bool InitializeDatabase()
    {
        return _manager.Initialize();
    }

    public static Task<bool> InitializeDatabaseAsync()
    {
        return _manager.InitializeAsync();
    }

    /// <summary>
    /// -9999 is the "not supplied" value for both heights; those left at it are returned unchanged.
    /// </summary>
    public static (double latitude, double longitude, double height, double geoidHeight) JGD2024ToJGD2024BWithCorrection(
        double latitude, double longitude, double height = -9999, double geoidHeight = -9999)
    {
        if (!_manager.IsInitialized) throw new InvalidOperationException("Uninitialized");

        // The manager returns only the net offset, so the caller adds it to the original point,
        // e.g. (35.0, 139.0) plus (0.00001, -0.00002) gives (35.00001, 138.99998).
        var (corrLat, corrLon) = _manager.GetTotalCorrection(latitude, longitude);

        // 補正後の緯度経度
        double newLat = latitude + corrLat;
        double newLon = longitude + corrLon;

        // 高さの補正
        double newH = height;
        double newN = geoidHeight;
        // Both heights must be present; if only one is given, both come back exactly as passed.
        if (height != -9999 && geoidHeight != -9999)
        {
            // The geoid is evaluated at the corrected position, not the input one.
            double gCorr = GeoidCorrection.CalculateGeoid2024(newLat, newLon);
            (newH, newN) = GeoidCorrection.ApplyGeoid(height, geoidHeight, gCorr);
        }

        return (newLat, newLon, newH, newN);
    }

    public static (double latitude, double longitude, double height, double geoidHeight) JGD2024BToJGD2024WithCorrection(
        double latitude, double longitude, double height = -9999, double geoidHeight = -9999)
    {
        if (!_manager.IsInitialized) throw new InvalidOperationException("Uninitialized");

        // ジオイド高を取得する汎用ラムダ
        Func<double, double, double> getGeoidFunc = (lat, lon) => GeoidCorrection.CalculateGeoid2024(lat, lon);

        // BaseCorrectionManager の ConvertInverse を使用
        return _manager.ConvertInverse(latitude, longitude, height, geoidHeight, getGeoidFunc, false);
    }

    // 後方との互換性を維持
    public static (double latitude, double longitude, double height, double geoidHeight) JGD2011ToJGD2024WithCorrection(
        double latitude, double longitude, double height = -9999, double geoidHeight = -9999)
        => JGD2024ToJGD2024BWithCorrection(latitude, longitude, height, geoidHeight);

    /// <summary>
    /// Routes the older name to the JGD2024B-to-JGD2024 inverse, so both names give identical
    /// results.
    /// </summary>
    public static (double latitude, double longitude, double height, double geoidHeight) JGD2024ToJGD2011WithCorrection(
        double latitude, double longitude, double height = -9999, double geoidHeight = -9999)
        => JGD2024BToJGD2024WithCorrection(latitude, longitude, height, geoidHeight);

    private class Jgd2024BManager : BaseCorrectionManager<JgdMerge2024Par>
    {
        protected override string DbFileName => "jgdMerge2024.db";
        /// <summary>
        /// One record replaced as a whole keeps the mesh code and its year list paired; volatile
        /// makes readers see the latest reference.
        /// </summary>
        private volatile YearsCell? _cachedYears;

        protected override JgdMerge2024Par? QueryCorrection(string meshCode, int? yearNo)
        {
            // With a year, this returns that year's row for the mesh; without one, it returns the
            // first matching row of any year.
            if (yearNo.HasValue)
            {
                return db.Table<JgdMerge2024Par>().Where(p => p.MeshCode == meshCode && p.YearNo == yearNo.Value).FirstOrDefault();
            }
            else
            {
                return db.Table<JgdMerge2024Par>().Where(p => p.MeshCode == meshCode).FirstOrDefault();
            }
        }

        public override (double DLatitude, double DLongitude) GetTotalCorrection(double lat, double lon)
        {
            string baseMesh = MeshCodeUtility.LatLonToMeshCode(lat, lon);
            var years = GetYearNosForMesh(baseMesh);

            // With no years found, the shift is zero and the point is returned unchanged by the
            // caller.
            if (years.Count == 0) return (0.0, 0.0);

            double currentLat = lat;
            double currentLon = lon;

            // Corrections chain: with years 1 and 2, year 2 is interpolated at the point already
            // moved by year 1's offset.
            foreach (int year in years)
            {
                var (corrLat, corrLon) = CalculateBilinearCorrection(currentLat, currentLon, year);
                currentLat += corrLat;
                currentLon += corrLon;
            }

            // The accumulated position minus the start gives the total offset, not the final
            // coordinates.
            return (currentLat - lat, currentLon - lon);
        }

        private List<int> GetYearNosForMesh(string meshCode)
        {
            var cached = _cachedYears;
            // A hit only occurs when the same mesh as the previous lookup is requested.
            if (cached is not null && meshCode == cached.MeshCode) return cached.YearNos;

            // A non-null provider result takes priority and skips the database query.
            var fromProvider = YearNosFromProvider(meshCode);
            if (fromProvider != null)
            {
                _cachedYears = new(meshCode, fromProvider);
                return fromProvider;
            }

            try
            {
                // The year set is the union across the four codes returned for this mesh.
                var adjacentCodes = MeshCodeUtility.GetAdjacentMeshCodes(meshCode);
                var rows = db.Table<JgdMerge2024Par>()
                             .Where(p => p.MeshCode == adjacentCodes.Item1 ||
                                           p.MeshCode == adjacentCodes.Item2 ||
                                           p.MeshCode == adjacentCodes.Item3 ||
                                           p.MeshCode == adjacentCodes.Item4)
                             .ToList()
                             .Select(d => d.YearNo)
                             .Distinct()
                             .OrderBy(y => y)
                             .ToList();
                _cachedYears = new(meshCode, rows);
                return rows;
            }
            catch
            {
                // Failures give an empty list, so the correction is zero; nothing is cached, so
                // the next call queries again.
                return new List<int>();
            }
        }

        private sealed record YearsCell(string MeshCode, List<int> YearNos);
    }

    /// <summary>
    /// Each row holds one year's correction values for one mesh code.
    /// </summary>
    [Table("mesh_corrections_new")]
    public class JgdMerge2024Par : ICorrectionModel
    {
        [Column("year_no")] public int YearNo { get; set; }
        [Column("db_sec")] public double DbSec { get; set; }
        [Column("dl_sec")] public double DlSec { get; set; }
        [Column("mesh_code")] public string MeshCode { get; set; } = string.Empty;
    }
}
