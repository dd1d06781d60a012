/*
 * Shifts latitude and longitude between the 2000 and 2011 datums by summing per-year mesh
 * corrections, and optionally moves a height onto the 2011 geoid at the shifted point. The public
 * static methods delegate to one shared Jgd2011Manager. Its BaseCorrectionManager base supplies
 * initialization, the database connection, the inverse conversion and the per-year bilinear step,
 * and the manager adds the choice of year numbers from the surrounding meshes. Until initialized,
 * both directions return their inputs unchanged.
 */
using SQLite;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IxbeVo.Converter
{
    /// <summary>
    /// JGD2000からJGD2011への座標補正処理を提供するクラス
    /// </summary>
    public static class JGD2011Correction
    {
        /// <summary>
        /// A single instance serves all callers, so its one-mesh year cache is shared too.
        /// </summary>
        private static readonly Jgd2011Manager _manager = new();

        // テスト用のメソッド
        public static void SetTestPointName(string name)
        {
        }

        public static bool InitializeDatabase() => _manager.Initialize();
        public static Task<bool> InitializeDatabaseAsync() => _manager.InitializeAsync();

        public static (double Latitude, double Longitude, double Height, double GeoidHeight) JGD2000ToJGD2011WithCorrection(
            double latitude, double longitude, double height = -9999, double geoidHeight = -9999)
        {
            // Without the correction database nothing is shifted and no geoid is looked up.
            if (!_manager.IsInitialized) return (latitude, longitude, height, geoidHeight);

            var correction = _manager.GetTotalCorrection(latitude, longitude);
            double corrLat = latitude + correction.DLatitude;
            double corrLon = longitude + correction.DLongitude;

            double adjustedHeight = height;
            double adjustedGeoid = geoidHeight;
            // -9999 marks a value as not supplied; the height is recomputed only when both height
            // and geoid are given, otherwise both pass through unchanged.
            if (height != -9999 && geoidHeight != -9999)
            {
                // The new geoid is taken at the corrected position, and this call throws if the
                // 2011 geoid grid isn't initialized; a 999 result leaves height and geoid as given
                // through ApplyGeoid.
                double ng = GeoidCorrection.CalculateGeoid2011(corrLat, corrLon);
                (adjustedHeight, adjustedGeoid) = GeoidCorrection.ApplyGeoid(height, geoidHeight, ng);
            }

            return (corrLat, corrLon, adjustedHeight, adjustedGeoid);
        }

        public static (double Latitude, double Longitude, double Height, double GeoidHeight) JGD2011ToJGD2000WithCorrection(
            double latitude, double longitude, double height = -9999, double geoidHeight = -9999)
        {
            if (!_manager.IsInitialized) return (latitude, longitude, height, geoidHeight);

            // The inverse is delegated to ConvertInverse, with the 2011 geoid lookup passed in as
            // the height callback.
            return _manager.ConvertInverse(latitude, longitude, height, geoidHeight,
                (lat, lon) => GeoidCorrection.CalculateGeoid2011(lat, lon), true);
        }

        private class Jgd2011Manager : BaseCorrectionManager<JgdMerge2011Par>
        {
            /// <summary>
            /// Single-entry cache pairing the last mesh code with its year list; a lookup for a new
            /// mesh replaces it.
            /// </summary>
            private string? _cachedYearsMesh;
            private List<int>? _cachedYearNos;

            protected override string DbFileName => "jgdMerge2011.db";

            /// <summary>
            /// With a year it returns the first row for that mesh and year; without one, the first
            /// row for the mesh in whatever order the table yields.
            /// </summary>
            protected override JgdMerge2011Par? QueryCorrection(string meshCode, int? yearNo)
            {
                if (yearNo.HasValue)
                    return db!.Table<JgdMerge2011Par>().Where(p => p.MeshCode == meshCode && p.YearNo == yearNo.Value).FirstOrDefault();
                return db!.Table<JgdMerge2011Par>().Where(p => p.MeshCode == meshCode).FirstOrDefault();
            }

            /// <summary>
            /// Applies each year's bilinear correction in ascending year order, evaluating each at
            /// the position already shifted by the earlier years, then returns the total shift.
            /// Example: latitude shifts of +0.0001 and +0.0002 give +0.0003 in total. A mesh with
            /// no years gives (0, 0).
            /// </summary>
            public override (double DLatitude, double DLongitude) GetTotalCorrection(double lat, double lon)
            {
                var meshCode = MeshCodeUtility.LatLonToMeshCode(lat, lon);
                var yearNos = GetYearNosForMesh(meshCode);
                if (yearNos.Count == 0) return (0, 0);

                double curLat = lat;
                double curLon = lon;
                foreach (var year in yearNos)
                {
                    var result = CalculateBilinearCorrection(curLat, curLon, year);
                    curLat += result.DLatitude;
                    curLon += result.DLongitude;
                }

                return (curLat - lat, curLon - lon);
            }

            private List<int> GetYearNosForMesh(string meshCode)
            {
                if (meshCode == _cachedYearsMesh && _cachedYearNos != null) return _cachedYearNos;

                // A non-null provider list is cached and used as is; only a null falls back to the
                // database.
                var providerYears = YearNosFromProvider(meshCode);
                if (providerYears != null)
                {
                    _cachedYearsMesh = meshCode;
                    _cachedYearNos = providerYears;
                    return providerYears;
                }

                try
                {
                    // Years are collected from the four adjacent mesh codes, deduplicated and
                    // sorted ascending, so one list covers every year any of those meshes has.
                    var adj = MeshCodeUtility.GetAdjacentMeshCodes(meshCode);
                    // The first ToList runs the filtered table query; the projection, Distinct and
                    // sort then run in memory.
                    var years = db!.Table<JgdMerge2011Par>()
                        .Where(p => p.MeshCode == adj.LT || p.MeshCode == adj.RT ||
                                    p.MeshCode == adj.LB || p.MeshCode == adj.RB)
                        .ToList()
                        .Select(d => d.YearNo)
                        .Distinct()
                        .OrderBy(y => y)
                        .ToList();

                    _cachedYearsMesh = meshCode;
                    _cachedYearNos = years;
                    return years;
                }
                catch
                {
                    // A failed query returns an empty list without caching it, so the next call
                    // retries and this point gets a zero shift.
                    return new List<int>();
                }
            }
        }

        /// <summary>
        /// Row of mesh_corrections; QueryCorrection and GetYearNosForMesh filter on mesh_code and
        /// year_no.
        /// </summary>
        [Table("mesh_corrections")]
        public class JgdMerge2011Par : ICorrectionModel
        {
            [Column("mesh_code")] public string MeshCode { get; set; } = string.Empty;
            [Column("db_sec")] public double DbSec { get; set; }
            [Column("dl_sec")] public double DlSec { get; set; }
            [Column("year_no")] public int YearNo { get; set; }
        }
    }
}
