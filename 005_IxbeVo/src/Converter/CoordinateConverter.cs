/*
 * Converts geographic coordinates between the global datum and several national datums and
 * projects them onto the numbered plane rectangular zones, then checks how well each conversion
 * survives a round trip. Datum conversions are thin wrappers over correction classes and geoid
 * routines. Each validates latitude and longitude first and returns four NaNs on bad input rather
 * than throwing. The forward projection is a truncated power series, and the inverse projection
 * gets its result by running that forward series inside a Newton iteration. The test driver
 * initialises the correction tables before any conversion, then writes one CSV row per sample
 * point through the log, followed by detailed round-trip logs for one point.
 */
using System;
using IxbeVo.Logging;
using IxbeVo.Projection;
using NetTopologySuite.Geometries;
using static IxbeVo.Projection.RtkProj4Class;
namespace IxbeVo.Converter;

/// <summary>
/// 座標変換クラス
/// </summary>
public static class CoordinateConverter
{
    // 楕円体パラメータ構造体
    public struct EllipsoidParam
    {
        /// <summary>
        /// A is the semi-major axis in metres and E2 is the squared first eccentricity, stored as
        /// 2F − F² (about 0.00669438 for GRS80 and 0.00667437 for Bessel); the formulas in this
        /// class read only A and E2, so changing F alone does not move any projected coordinate
        /// unless E2 is recomputed with it.
        /// </summary>
        public double A;    // 長半径
        public double F;    // 扁平率
        public double E2;   // 離心率の二乗
        
        // GRS80楕円体のパラメータ
        public static readonly EllipsoidParam GRS80 = new EllipsoidParam
        {
            A = 6378137.0,                                // 長半径（m）
            F = 1.0 / 298.257222101,                     // 扁平率
            E2 = 2 * (1.0 / 298.257222101) - (1.0 / 298.257222101) * (1.0 / 298.257222101)  // 離心率の二乗
        };
        
        // ベッセル楕円体（Tokyoデータム用）のパラメータ
        public static readonly EllipsoidParam Bessel = new EllipsoidParam
        {
            A = 6377397.155,                             // 長半径（m）
            F = 1.0 / 299.152813,                        // 扁平率
            E2 = 2 * (1.0 / 299.152813) - (1.0 / 299.152813) * (1.0 / 299.152813)  // 離心率の二乗
        };
    }
    
    // 平面直角座標系の原点
    private static readonly System.Collections.Generic.Dictionary<int, (double OriginLat, double OriginLon)> PlaneRectangularOrigins = new()
    {
        { 1, (33.0, 129.5) },
        { 2, (33.0, 131 + 0.0 / 60.0) },
        { 3, (36.0, 132 + 10.0 / 60.0) },
        { 4, (33.0, 133.5) },
        { 5, (36.0, 134 + 20.0 / 60.0) },
        { 6, (36.0, 136 + 0.0 / 60.0) },
        { 7, (36.0, 137 + 10.0 / 60.0) },
        { 8, (36.0, 138 + 30.0 / 60.0) },
        { 9, (36.0, 139 + 50.0 / 60.0) },
        { 10, (40.0, 140 + 50.0 / 60.0) },
        { 11, (44.0, 140 + 15.0 / 60.0) },
        { 12, (44.0, 142 + 15.0 / 60.0) },
        { 13, (44.0, 144 + 15.0 / 60.0) },
        { 14, (26.0, 142 + 0.0 / 60.0) },
        { 15, (26.0, 127 + 30.0 / 60.0) },
        { 16, (26.0, 124 + 0.0 / 60.0) },
        { 17, (26.0, 131 + 0.0 / 60.0) },
        { 18, (20.0, 136 + 0.0 / 60.0) },
        { 19, (26.0, 154 + 0.0 / 60.0) }
    };

    /// <summary>
    /// Scale factor applied to both plane coordinates as the last step of the forward projection;
    /// at a zone origin the result is (0, 0), and a point one metre of arc away along the central
    /// meridian maps to 0.9999 m.
    /// </summary>
    private const double K_0 = 0.9999;  // 投影スケール係数
    
    // GeometryFactoryのインスタンス
    private static readonly NetTopologySuite.Geometries.GeometryFactory _geometryFactory = 
        new NetTopologySuite.Geometries.GeometryFactory();
    
    /// <summary>
    /// 座標変換テスト実行
    /// </summary>
    public static void RunCoordinateTransformationTests()
    {
        // Outer guard: any exception that escapes the per-point handling, including one from table
        // initialisation, ends the whole run with a single logged error instead of propagating.
        try
        {
            // まずデータベースを初期化
            Log.Info("=== データベース初期化開始 ===");
            // The three correction tables are initialised before the first conversion in this run,
            // because the datum conversions below call into these correction classes.
            JGD2011Correction.InitializeDatabase();       // JGD2011テーブル初期化
            TokyoJGDCorrection.InitializeDatabase();      // Tokyo-JGDテーブル初期化
            JGD2024BCorrection.InitializeDatabase();      // JGD2024Bテーブル初期化
            Log.Info("=== データベース初期化完了 ===\n");
            // Every sample point uses the same fixed ellipsoidal height of 100 m and geoid height
            // of 20 m, so height and geoid columns differ only by what each datum's correction
            // does.
            Log.Info("=== 座標変換テスト開始（ジオイド影響確認：高さ100m, ジオイド高20m）===\n");
            
            // 標準テスト座標リストの定義
            var testCoordinates = new (string Name, double Lat, double Lon, int ZoneNumber)[]
            {
                ("十勝B（佐呂間町）", 44.038921, 143.770120, 13),
                ("十勝（帯広）",  42.923800, 143.196100, 13),
                ("仙台", 38.260247, 140.740000, 10),
                ("岩手県平泉", 38.9844492, 141.073920, 10),
                ("能登（石川県かほく市）", 36.7198, 136.7067, 7),
                ("能登（湯沢町）", 36.9265208, 138.810414, 8),
                ("東京", 35.681, 139.767, 9),
                ("福岡", 33.58670984, 130.40432927, 2),
                ("熊本（宇土市）", 32.654159, 130.680237, 2),
                ("宮崎", 31.908, 131.424, 2),  // 宮崎県庁付近（平面直角座標系第II系）
                ("宮古島", 24.805, 125.281, 16),
                ("富山県・JGD2024重複メッシュ地点（メッシュ55372002）", 36.8375, 137.03125, 7),
                ("仙台市沖・東日本大震災最大変異地点（メッシュ57417390）", 38.6625, 141.38125, 10),
                ("台湾北東部沖・SemiDyna最大変位地点（メッシュ36225755、約2.6m）", 24.4625, 122.94375, 16)
            };
            
            // Log.Direct writes the CSV lines verbatim, so the header and each row must keep the
            // same column count and order.
            Log.Direct("=== 各座標系変換テスト ===");
            // Seven input columns are followed by eight columns for each of the seven datums (lat,
            // lon, height, geoid, geodetic error, X, Y, plane error), 63 in total; any datum block
            // added to the row builder needs matching names here.
            Log.Direct("no,name,inLat,inLot,inH,inGeoid,zoneNumber,tokyoLat,tokyoLon,tokyoH,tokyoGeoid,tokyoGeodeticErr_mm,tokyoX,tokyoY,tokyoPlaneErr_mm,jgd2000Lat,jgd2000Lon,jgd2000H,jgd2000Geoid,jgd2000GeodeticErr_mm,jgd2000X,jgd2000Y,jgd2000PlaneErr_mm,jgd2011Lat,jgd2011Lon,jgd2011H,jgd2011Geoid,jgd2011GeodeticErr_mm,jgd2011X,jgd2011Y,jgd2011PlaneErr_mm,jgd2024Lat,jgd2024Lon,jgd2024H,jgd2024Geoid,jgd2024GeodeticErr_mm,jgd2024X,jgd2024Y,jgd2024PlaneErr_mm,jgd2024bLat,jgd2024bLon,jgd2024bH,jgd2024bGeoid,jgd2024bGeodeticErr_mm,jgd2024bX,jgd2024bY,jgd2024bPlaneErr_mm,jgd2024cLat,jgd2024cLon,jgd2024cH,jgd2024cGeoid,jgd2024cGeodeticErr_mm,jgd2024cX,jgd2024cY,jgd2024cPlaneErr_mm,jgd2024dLat,jgd2024dLon,jgd2024dH,jgd2024dGeoid,jgd2024dGeodeticErr_mm,jgd2024dX,jgd2024dY,jgd2024dPlaneErr_mm");
            
            // Numbering starts at 1 because the counter is incremented before it is first used in
            // the row prefix.
            int testNo = 0;
            foreach (var coord in testCoordinates)
            {
                testNo++;
                // The height and geoid written here are the same literals passed to every
                // conversion below, so editing one without the other makes the CSV misreport the
                // input.
                string baseResult = $"{testNo}Ex,{coord.Name},{coord.Lat:F8},{coord.Lon:F8},{100.0:F3},{20.0:F3},{coord.ZoneNumber}";
                
                // A failure for one point is caught here; since the row is only written after all
                // seven blocks succeed, that point produces no CSV line at all, only an error
                // message.
                try
                {
                    // Tokyo系変換
                    var (tokyoLat, tokyoLon, tokyoHeight, tokyoGeoidHeight) = WGS84ToTokyo(coord.Lat, coord.Lon, 100.0, 20.0);
                    
                    // Tokyo往復テスト
                    var (wgs84Lat1, wgs84Lon1, wgs84Height1, wgs84Geoid1) = TokyoToWGS84(tokyoLat, tokyoLon, tokyoHeight, tokyoGeoidHeight);
                    // Degrees are turned into millimetres with a flat 111 km per degree, so a
                    // latitude difference of 1e-8° gives 1e-8 × 111000 × 1000 = 1.11 mm.
                    double tokyoLatErr = (coord.Lat - wgs84Lat1) * 111000.0 * 1000.0;
                    // The longitude difference is shrunk by cos(latitude) of the input point; at
                    // 35.68° the factor is about 0.812, so 1e-8° of longitude counts as roughly
                    // 0.90 mm.
                    double tokyoLonErr = (coord.Lon - wgs84Lon1) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    // The two components are combined as a horizontal distance; the sign of each
                    // component is lost here.
                    double tokyoGeodeticError = Math.Sqrt(tokyoLatErr * tokyoLatErr + tokyoLonErr * tokyoLonErr);
                    
                    // Values go into the row in the same order as the header: lat and lon with
                    // eight decimals, height and geoid with three, then the error.
                    baseResult += $",{tokyoLat:F8},{tokyoLon:F8},{tokyoHeight:F3},{tokyoGeoidHeight:F3},{tokyoGeodeticError:F3}";
                    
                    // Tokyo平面直角
                    var (tokyoX, tokyoY) = ToPlaneRectangular(tokyoLat, tokyoLon, coord.ZoneNumber, CoordinateSystemType.TOKYO);
                    
                    // Tokyo往復テスト
                    var (tokyoLat2, tokyoLon2) = PlaneRectangularToGeographic(tokyoX, tokyoY, coord.ZoneNumber, EllipsoidParam.Bessel);
                    // The height and geoid from the forward conversion are reused because the
                    // plane round trip carries only latitude and longitude, and the back
                    // conversion still needs four values.
                    var (wgs84Lat1_1, wgs84Lon1_1, _, _) = TokyoToWGS84(tokyoLat2, tokyoLon2, tokyoHeight, tokyoGeoidHeight);
                    double tokyoPlaneErrLat = (coord.Lat - wgs84Lat1_1) * 111000.0 * 1000.0;
                    double tokyoPlaneErrLon = (coord.Lon - wgs84Lon1_1) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    // This error mixes two round trips: the Bessel projection and its iterative
                    // inverse, and the Tokyo-to-global datum conversion, both measured against the
                    // original input point.
                    double tokyoPlaneError = Math.Sqrt(tokyoPlaneErrLat * tokyoPlaneErrLat + tokyoPlaneErrLon * tokyoPlaneErrLon);
                    
                    // X and Y are in metres with three decimals, X being the northing measured
                    // from the zone origin latitude and Y the easting from the origin meridian.
                    baseResult += $",{tokyoX:F3},{tokyoY:F3},{tokyoPlaneError:F3}";
                    
                    // JGD2000変換
                    var (jgd2000Lat, jgd2000Lon, jgd2000Height, jgd2000GeoidHeight) = WGS84ToJGD2000(coord.Lat, coord.Lon, 100.0, 20.0);

                    // JGD2000往復テスト
                    var (wgs84Lat2, wgs84Lon2, wgs84Height2, wgs84Geoid2) = JGD2000ToWGS84(jgd2000Lat, jgd2000Lon, jgd2000Height, jgd2000GeoidHeight);
                    // Same flat millimetre metric as for Tokyo, measured against the untouched
                    // input rather than against the intermediate result.
                    double jgd2000LatErr = (coord.Lat - wgs84Lat2) * 111000.0 * 1000.0;
                    double jgd2000LonErr = (coord.Lon - wgs84Lon2) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    double jgd2000GeodeticError = Math.Sqrt(jgd2000LatErr * jgd2000LatErr + jgd2000LonErr * jgd2000LonErr);

                    // A non-finite result from any conversion is formatted as text here rather
                    // than raising, so NaN in a row marks a point that was rejected inside a
                    // conversion.
                    baseResult += $",{jgd2000Lat:F8},{jgd2000Lon:F8},{jgd2000Height:F3},{jgd2000GeoidHeight:F3},{jgd2000GeodeticError:F3}";

                    // JGD2000平面直角
                    // JGD2000→GRS80平面直角の往復検証
                    var (jgd2000X, jgd2000Y) = ToPlaneRectangular(jgd2000Lat, jgd2000Lon, coord.ZoneNumber, CoordinateSystemType.JGD2011);
                    // ToPlaneRectangular picks Bessel only for TOKYO and GRS80 for every other
                    // type, so passing JGD2011 above means this inverse must use GRS80 for the
                    // pair to match.
                    var (jgd2000Lat2, jgd2000Lon2) = PlaneRectangularToGeographic(jgd2000X, jgd2000Y, coord.ZoneNumber, EllipsoidParam.GRS80);
                    // Back conversion starts from the projected and unprojected latitude and
                    // longitude, so any projection drift is carried into the datum round trip.
                    var (wgs84Lat2_2, wgs84Lon2_2, _, _) = JGD2000ToWGS84(jgd2000Lat2, jgd2000Lon2, jgd2000Height, jgd2000GeoidHeight);
                    double jgd2000PlaneErrLat = (coord.Lat - wgs84Lat2_2) * 111000.0 * 1000.0;
                    double jgd2000PlaneErrLon = (coord.Lon - wgs84Lon2_2) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    double jgd2000PlaneError = Math.Sqrt(jgd2000PlaneErrLat * jgd2000PlaneErrLat + jgd2000PlaneErrLon * jgd2000PlaneErrLon);

                    baseResult += $",{jgd2000X:F3},{jgd2000Y:F3},{jgd2000PlaneError:F3}";
                    
                    // JGD2011変換
                    var (jgd2011Lat, jgd2011Lon, jgd2011Height, jgd2011GeoidHeight) = WGS84ToJGD2011(coord.Lat, coord.Lon, 100.0, 20.0);

                    // JGD2011往復テスト
                    var (wgs84Lat3, wgs84Lon3, wgs84Height3, wgs84Geoid3) = JGD2011ToWGS84(jgd2011Lat, jgd2011Lon, jgd2011Height, jgd2011GeoidHeight);
                    // WGS84ToJGD2011 and JGD2011ToWGS84 both return the input latitude and
                    // longitude unchanged for valid input, so this geodetic error is exactly zero.
                    double jgd2011LatErr = (coord.Lat - wgs84Lat3) * 111000.0 * 1000.0;
                    double jgd2011LonErr = (coord.Lon - wgs84Lon3) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    double jgd2011GeodeticError = Math.Sqrt(jgd2011LatErr * jgd2011LatErr + jgd2011LonErr * jgd2011LonErr);

                    // Here only the height and geoid columns can differ from the input, because
                    // the forward conversion changes only those two values.
                    baseResult += $",{jgd2011Lat:F8},{jgd2011Lon:F8},{jgd2011Height:F3},{jgd2011GeoidHeight:F3},{jgd2011GeodeticError:F3}";

                    // JGD2011平面直角
                    // GRS80往復検証
                    var (jgd2011X, jgd2011Y) = ToPlaneRectangular(jgd2011Lat, jgd2011Lon, coord.ZoneNumber, CoordinateSystemType.JGD2011);
                    // For this datum the plane error isolates the projection round trip, since the
                    // datum step back to the global frame leaves latitude and longitude as they
                    // are.
                    var (jgd2011Lat2, jgd2011Lon2) = PlaneRectangularToGeographic(jgd2011X, jgd2011Y, coord.ZoneNumber, EllipsoidParam.GRS80);
                    var (wgs84Lat3_2, wgs84Lon3_2, _, _) = JGD2011ToWGS84(jgd2011Lat2, jgd2011Lon2, jgd2011Height, jgd2011GeoidHeight);
                    double jgd2011PlaneErrLat = (coord.Lat - wgs84Lat3_2) * 111000.0 * 1000.0;
                    double jgd2011PlaneErrLon = (coord.Lon - wgs84Lon3_2) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    double jgd2011PlaneError = Math.Sqrt(jgd2011PlaneErrLat * jgd2011PlaneErrLat + jgd2011PlaneErrLon * jgd2011PlaneErrLon);

                    // Each datum block appends its eight values before the next block runs; an
                    // exception in a later block discards everything appended so far for this
                    // point.
                    baseResult += $",{jgd2011X:F3},{jgd2011Y:F3},{jgd2011PlaneError:F3}";


                    // JGD2024変換
                    var (jgd2024Lat, jgd2024Lon, jgd2024Height, jgd2024GeoidHeight) = WGS84ToJGD2024(coord.Lat, coord.Lon, 100.0, 20.0);
                    
                    // JGD2024往復テスト
                    var (wgs84Lat4, wgs84Lon4, wgs84Height4, wgs84Geoid4) = JGD2024ToWGS84(jgd2024Lat, jgd2024Lon, jgd2024Height, jgd2024GeoidHeight);
                    // As with JGD2011, the JGD2024 pair leaves latitude and longitude untouched,
                    // so this error is zero and only the geoid recomputation shows in the row.
                    double jgd2024LatErr = (coord.Lat - wgs84Lat4) * 111000.0 * 1000.0;
                    double jgd2024LonErr = (coord.Lon - wgs84Lon4) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    double jgd2024GeodeticError = Math.Sqrt(jgd2024LatErr * jgd2024LatErr + jgd2024LonErr * jgd2024LonErr);
                    
                    // The height and geoid written here come from the JGD2024 geoid model, which
                    // is applied only when neither input equals the sentinel -9999.
                    baseResult += $",{jgd2024Lat:F8},{jgd2024Lon:F8},{jgd2024Height:F3},{jgd2024GeoidHeight:F3},{jgd2024GeodeticError:F3}";
                    
                    // JGD2024平面直角
                    // JGD2024→GRS80往復
                    var (jgd2024X, jgd2024Y) = ToPlaneRectangular(jgd2024Lat, jgd2024Lon, coord.ZoneNumber, CoordinateSystemType.JGD2011);
                    // Same GRS80 inverse as the other non-Tokyo datums, because the projection
                    // above was made with the JGD2011 type.
                    var (jgd2024Lat2, jgd2024Lon2) = PlaneRectangularToGeographic(jgd2024X, jgd2024Y, coord.ZoneNumber, EllipsoidParam.GRS80);
                    var (wgs84Lat4_2, wgs84Lon4_2, _, _) = JGD2024ToWGS84(jgd2024Lat2, jgd2024Lon2, jgd2024Height, jgd2024GeoidHeight);
                    double jgd2024PlaneErrLat = (coord.Lat - wgs84Lat4_2) * 111000.0 * 1000.0;
                    double jgd2024PlaneErrLon = (coord.Lon - wgs84Lon4_2) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    double jgd2024PlaneError = Math.Sqrt(jgd2024PlaneErrLat * jgd2024PlaneErrLat + jgd2024PlaneErrLon * jgd2024PlaneErrLon);
                    
                    // Completes the JGD2024 block; the three grid-correction datums follow in a
                    // compact form with the same eight columns each.
                    baseResult += $",{jgd2024X:F3},{jgd2024Y:F3},{jgd2024PlaneError:F3}";

                    // JGD2024B変換
                    var (jgd2024bLat, jgd2024bLon, jgd2024bHeight, jgd2024bGeoidHeight) = WGS84ToJGD2024B(coord.Lat, coord.Lon, 100.0, 20.0);
                    // The round trip uses the B correction in both directions, so this error shows
                    // how closely its forward and inverse corrections cancel at this point.
                    var (jgd2024bWgs84Lat, jgd2024bWgs84Lon, jgd2024bWgs84Height, jgd2024bWgs84Geoid) = JGD2024BToWGS84(jgd2024bLat, jgd2024bLon, jgd2024bHeight, jgd2024bGeoidHeight);
                    double jgd2024bLatErr = (coord.Lat - jgd2024bWgs84Lat) * 111000.0 * 1000.0;
                    double jgd2024bLonErr = (coord.Lon - jgd2024bWgs84Lon) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    double jgd2024bGeodeticError = Math.Sqrt(jgd2024bLatErr * jgd2024bLatErr + jgd2024bLonErr * jgd2024bLonErr);
                    baseResult += $",{jgd2024bLat:F8},{jgd2024bLon:F8},{jgd2024bHeight:F3},{jgd2024bGeoidHeight:F3},{jgd2024bGeodeticError:F3}";
                    // The corrected B coordinates are projected on GRS80 like the other modern
                    // datums.
                    var (jgd2024bX, jgd2024bY) = ToPlaneRectangular(jgd2024bLat, jgd2024bLon, coord.ZoneNumber, CoordinateSystemType.JGD2011);
                    var (jgd2024bPlaneLat, jgd2024bPlaneLon) = PlaneRectangularToGeographic(jgd2024bX, jgd2024bY, coord.ZoneNumber, EllipsoidParam.GRS80);
                    // The forward height and geoid are passed in, but JGD2024BToWGS84 returns
                    // those two values unchanged, so they do not affect the error.
                    var (jgd2024bPlaneWgsLat, jgd2024bPlaneWgsLon, _, _) = JGD2024BToWGS84(jgd2024bPlaneLat, jgd2024bPlaneLon, jgd2024bHeight, jgd2024bGeoidHeight);
                    double jgd2024bPlaneLatErr = (coord.Lat - jgd2024bPlaneWgsLat) * 111000.0 * 1000.0;
                    double jgd2024bPlaneLonErr = (coord.Lon - jgd2024bPlaneWgsLon) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    double jgd2024bPlaneError = Math.Sqrt(jgd2024bPlaneLatErr * jgd2024bPlaneLatErr + jgd2024bPlaneLonErr * jgd2024bPlaneLonErr);
                    // The B block is appended only after both its errors are computed, keeping its
                    // eight columns together.
                    baseResult += $",{jgd2024bX:F3},{jgd2024bY:F3},{jgd2024bPlaneError:F3}";

                    // JGD2024C 変換
                    var (jgd2024cLat, jgd2024cLon, jgd2024cHeight, jgd2024cGeoidHeight) = WGS84ToJGD2024C(coord.Lat, coord.Lon, 100.0, 20.0);
                    // The C forward path runs the JGD2024 geoid step and then the C correction,
                    // while the reverse path shown applies only the inverse C correction.
                    var (jgd2024cWgs84Lat, jgd2024cWgs84Lon, jgd2024cWgs84Height, jgd2024cWgs84Geoid) = JGD2024CToWGS84(jgd2024cLat, jgd2024cLon, jgd2024cHeight, jgd2024cGeoidHeight);
                    double jgd2024cLatErr = (coord.Lat - jgd2024cWgs84Lat) * 111000.0 * 1000.0;
                    double jgd2024cLonErr = (coord.Lon - jgd2024cWgs84Lon) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    double jgd2024cGeodeticError = Math.Sqrt(jgd2024cLatErr * jgd2024cLatErr + jgd2024cLonErr * jgd2024cLonErr);
                    baseResult += $",{jgd2024cLat:F8},{jgd2024cLon:F8},{jgd2024cHeight:F3},{jgd2024cGeoidHeight:F3},{jgd2024cGeodeticError:F3}";
                    // Projection of the C result uses GRS80, matching the inverse call on the next
                    // line.
                    var (jgd2024cX, jgd2024cY) = ToPlaneRectangular(jgd2024cLat, jgd2024cLon, coord.ZoneNumber, CoordinateSystemType.JGD2011);
                    var (jgd2024cPlaneLat, jgd2024cPlaneLon) = PlaneRectangularToGeographic(jgd2024cX, jgd2024cY, coord.ZoneNumber, EllipsoidParam.GRS80);
                    var (jgd2024cPlaneWgsLat, jgd2024cPlaneWgsLon, _, _) = JGD2024CToWGS84(jgd2024cPlaneLat, jgd2024cPlaneLon, jgd2024cHeight, jgd2024cGeoidHeight);
                    double jgd2024cPlaneLatErr = (coord.Lat - jgd2024cPlaneWgsLat) * 111000.0 * 1000.0;
                    double jgd2024cPlaneLonErr = (coord.Lon - jgd2024cPlaneWgsLon) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    double jgd2024cPlaneError = Math.Sqrt(jgd2024cPlaneLatErr * jgd2024cPlaneLatErr + jgd2024cPlaneLonErr * jgd2024cPlaneLonErr);
                    // Closes the C block in the same column order as the header.
                    baseResult += $",{jgd2024cX:F3},{jgd2024cY:F3},{jgd2024cPlaneError:F3}";

                    // JGD2024D 変換
                    var (jgd2024dLat, jgd2024dLon, jgd2024dHeight, jgd2024dGeoidHeight) = WGS84ToJGD2024D(coord.Lat, coord.Lon, 100.0, 20.0);
                    // No version string is passed, so both D directions run with a null version.
                    var (jgd2024dWgs84Lat, jgd2024dWgs84Lon, jgd2024dWgs84Height, jgd2024dWgs84Geoid) = JGD2024DToWGS84(jgd2024dLat, jgd2024dLon, jgd2024dHeight, jgd2024dGeoidHeight);
                    double jgd2024dLatErr = (coord.Lat - jgd2024dWgs84Lat) * 111000.0 * 1000.0;
                    double jgd2024dLonErr = (coord.Lon - jgd2024dWgs84Lon) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    double jgd2024dGeodeticError = Math.Sqrt(jgd2024dLatErr * jgd2024dLatErr + jgd2024dLonErr * jgd2024dLonErr);
                    baseResult += $",{jgd2024dLat:F8},{jgd2024dLon:F8},{jgd2024dHeight:F3},{jgd2024dGeoidHeight:F3},{jgd2024dGeodeticError:F3}";
                    // D coordinates are projected and unprojected on GRS80 like the B and C
                    // blocks.
                    var (jgd2024dX, jgd2024dY) = ToPlaneRectangular(jgd2024dLat, jgd2024dLon, coord.ZoneNumber, CoordinateSystemType.JGD2011);
                    var (jgd2024dPlaneLat, jgd2024dPlaneLon) = PlaneRectangularToGeographic(jgd2024dX, jgd2024dY, coord.ZoneNumber, EllipsoidParam.GRS80);
                    var (jgd2024dPlaneWgsLat, jgd2024dPlaneWgsLon, _, _) = JGD2024DToWGS84(jgd2024dPlaneLat, jgd2024dPlaneLon, jgd2024dHeight, jgd2024dGeoidHeight);
                    double jgd2024dPlaneLatErr = (coord.Lat - jgd2024dPlaneWgsLat) * 111000.0 * 1000.0;
                    double jgd2024dPlaneLonErr = (coord.Lon - jgd2024dPlaneWgsLon) * 111000.0 * Math.Cos(coord.Lat * Math.PI / 180.0) * 1000.0;
                    double jgd2024dPlaneError = Math.Sqrt(jgd2024dPlaneLatErr * jgd2024dPlaneLatErr + jgd2024dPlaneLonErr * jgd2024dPlaneLonErr);
                    // Last datum block; after this the row has all 63 columns.
                    baseResult += $",{jgd2024dX:F3},{jgd2024dY:F3},{jgd2024dPlaneError:F3}";

                    // The row is emitted only here, so a point either appears with every column or
                    // not at all.
                    Log.Direct(baseResult);
                }
                catch (Exception ex)
                {
                    // Only the message is logged, not the point name or number, so a skipped point
                    // shows up as a missing row number in the CSV.
                    Log.Error($"  座標変換エラー: {ex.Message}");
                }
            }
            
            
            // 往復精度テスト
            Log.Info($"\n=== 座標変換往復精度テスト ===");
            
            // 熊本の座標で詳細なテスト
            double testLat = 32.806389;
            // Single fixed point used for the detailed round-trip logs, separate from the CSV
            // sample list.
            double testLon = 130.706111;
            // Zone 2 has its origin at 33° N, 131° E, so this point lies about 21 km south and
            // about 27 km west of the origin.
            int testZone = 2;
            
            // The detailed tests below log each error component separately instead of writing CSV.
            Log.Info($"テスト座標: 緯度={testLat:F6}, 経度={testLon:F6}");
            
            // 測地系変換の往復テスト
            TestGeodeticTransformAccuracy(testLat, testLon, 100.0, 20.0);

            // 平面直角座標系変換の往復テスト
            TestPlaneRectangularAccuracy(testLat, testLon, testZone);

            // Reached only when no exception escaped the per-point loop or the two detailed tests.
            Log.Info($"\n=== 座標変換テスト完了 ===");
        }
        catch (Exception ex)
        {
            Log.Error("座標変換テストでエラーが発生しました: " + ex.Message);
        }
    }

    #region 元クラス互換（偶数/奇数統一API）
    
    /// <summary>
    /// 測地系変換の往復テスト
    /// </summary>
    private static void TestGeodeticTransformAccuracy(double lat, double lon, double height, double geoidHeight)
    {
        // Logs signed latitude and longitude errors in millimetres for three datum round trips,
        // using the same flat metric as the CSV run.
        Log.Info($"\n--- 測地系変換往復精度テスト ---");
        
        // JGD2000往復テスト
        var (jgd2000Lat, jgd2000Lon, jgd2000Height, jgd2000GeoidHeight) = WGS84ToJGD2000(lat, lon, height, geoidHeight);
        // Only latitude and longitude from the return trip are compared; height and geoid are
        // discarded.
        var (wgsJgd2000Lat, wgsJgd2000Lon, _, _) = JGD2000ToWGS84(jgd2000Lat, jgd2000Lon, jgd2000Height, jgd2000GeoidHeight);
        
        // Signed error: a positive value means the returned latitude is south of the input.
        double jgd2000LatError = (lat - wgsJgd2000Lat) * 111000.0 * 1000.0;
        double jgd2000LonError = (lon - wgsJgd2000Lon) * 111000.0 * Math.Cos(lat * Math.PI / 180.0) * 1000.0;
        Log.Info($"JGD2000往復: 緯度誤差={jgd2000LatError:F3}mm, 経度誤差={jgd2000LonError:F3}mm");
        
        // Tokyo往復テスト
        var (tokyoLat, tokyoLon, tokyoHeight, tokyoGeoidHeight) = WGS84ToTokyo(lat, lon, height, geoidHeight);
        // The Tokyo trip passes through JGD2000 in both directions, so this error includes the
        // JGD2000 correction as well as the Tokyo one.
        var (wgsTokyoLat, wgsTokyoLon, _, _) = TokyoToWGS84(tokyoLat, tokyoLon, tokyoHeight, tokyoGeoidHeight);
        
        double tokyoLatError = (lat - wgsTokyoLat) * 111000.0 * 1000.0;
        double tokyoLonError = (lon - wgsTokyoLon) * 111000.0 * Math.Cos(lat * Math.PI / 180.0) * 1000.0;
        Log.Info($"Tokyo往復: 緯度誤差={tokyoLatError:F3}mm, 経度誤差={tokyoLonError:F3}mm");
        
        // jgd2024b往復テスト
        var (jgd2024bLat, jgd2024bLon, jgd2024bHeight, jgd2024bGeoidHeight) = WGS84ToJGD2024B(lat, lon, height, geoidHeight);
        // The B round trip uses the same pair of correction calls as the CSV run, so both report
        // the same behaviour.
        var (wgsJgd2024bLat, wgsJgd2024bLon, _, _) = JGD2024BToWGS84(jgd2024bLat, jgd2024bLon, jgd2024bHeight, jgd2024bGeoidHeight);
        
        // Same conversion from degrees to millimetres as the two tests above.
        double jgd2024bLatError = (lat - wgsJgd2024bLat) * 111000.0 * 1000.0;
        double jgd2024bLonError = (lon - wgsJgd2024bLon) * 111000.0 * Math.Cos(lat * Math.PI / 180.0) * 1000.0;
        Log.Info($"jgd2024b往復: 緯度誤差={jgd2024bLatError:F3}mm, 経度誤差={jgd2024bLonError:F3}mm");
    }
    
    /// <summary>
    /// 平面直角座標系変換の往復テスト
    /// </summary>
    private static void TestPlaneRectangularAccuracy(double lat, double lon, int zoneNumber)
    {
        // Projects the input point directly on each ellipsoid and back, with no datum change, so
        // only projection accuracy is measured.
        Log.Info($"\n--- 平面直角座標系変換往復精度テスト ---");
        Log.Info($"元の座標: 緯度={lat:F8}, 経度={lon:F8}, 系={zoneNumber}");

        // JGD2011 (GRS80) 平面直角座標への順変換
        var (jgd2011X, jgd2011Y) = ToPlaneRectangular(lat, lon, zoneNumber, CoordinateSystemType.JGD2011);
        // X is the northing and Y the easting, both in metres after the 0.9999 scale factor.
        Log.Info($"JGD2011/GRS80 順変換: X={jgd2011X:F3}m, Y={jgd2011Y:F3}m");

        // GRS80平面直角座標系から緯度経度への逆変換
        var (grs80LatBack, grs80LonBack) = PlaneRectangularToGeographic(jgd2011X, jgd2011Y, zoneNumber, EllipsoidParam.GRS80);
        // The inverse iterates until the projected position is within 1e-6 m of the target, so the
        // logged error should be far below a millimetre unless iteration stopped early.
        Log.Info($"JGD2011/GRS80 逆変換: 緯度={grs80LatBack:F8}, 経度={grs80LonBack:F8}");

        // 往復誤差計算
        double grs80LatError = (lat - grs80LatBack) * 111000.0 * 1000.0;
        // The longitude component is scaled by cos of the input latitude, not of the returned one;
        // for a sub-millimetre difference the two are the same to many digits.
        double grs80LonError = (lon - grs80LonBack) * 111000.0 * Math.Cos(lat * Math.PI / 180.0) * 1000.0;
        double grs80Error = Math.Sqrt(grs80LatError * grs80LatError + grs80LonError * grs80LonError);
        // The distance combines both components, like the per-datum errors in the CSV run.
        Log.Info($"  往復誤差: 緯度={grs80LatError:F3}mm, 経度={grs80LonError:F3}mm, 距離={grs80Error:F3}mm");

        // Tokyo (Bessel) 平面直角座標への順変換
        var (tokyoX, tokyoY) = ToPlaneRectangular(lat, lon, zoneNumber, CoordinateSystemType.TOKYO);
        // The same geographic input is projected on Bessel here without any datum conversion, so
        // the X and Y differ from the GRS80 pair only through the ellipsoid constants.
        Log.Info($"Tokyo/Bessel 順変換: X={tokyoX:F3}m, Y={tokyoY:F3}m");

        // Bessel平面直角座標系から緯度経度への逆変換
        var (besselLatBack, besselLonBack) = PlaneRectangularToGeographic(tokyoX, tokyoY, zoneNumber, EllipsoidParam.Bessel);
        // The inverse must use Bessel to match the TOKYO projection; mixing ellipsoids would show
        // a round-trip error of metres instead of millimetres.
        Log.Info($"Tokyo/Bessel 逆変換: 緯度={besselLatBack:F8}, 経度={besselLonBack:F8}");

        // 往復誤差計算
        double besselLatError = (lat - besselLatBack) * 111000.0 * 1000.0;
        double besselLonError = (lon - besselLonBack) * 111000.0 * Math.Cos(lat * Math.PI / 180.0) * 1000.0;
        double besselError = Math.Sqrt(besselLatError * besselLatError + besselLonError * besselLonError);
        // Both ellipsoids use the same series and iteration, so their errors are expected to be of
        // the same order.
        Log.Info($"  往復誤差: 緯度={besselLatError:F3}mm, 経度={besselLonError:F3}mm, 距離={besselError:F3}mm");
    }

    /// <summary>
    /// 平面直角座標系変換（指定楕円体）
    /// </summary>
    public static (double X, double Y) ToPlaneRectangular19(double latitude, double longitude, int zoneNumber, EllipsoidParam ellipsoid)
    {
        // Public entry point for projecting with an explicit ellipsoid; despite its name it
        // accepts any zone in the origin table.
        try
        {
            // Unlike ToPlaneRectangular, no latitude and longitude range check is made here; an
            // unknown zone throws ArgumentException from the projection.
            var (x, y) = GeographicToPlaneRectangular(latitude, longitude, zoneNumber, ellipsoid);
            Log.Debug($"ToPlaneRectangular19: ({latitude}, {longitude}) → ({x}, {y})");
            return (x, y);
        }
        catch (Exception ex)
        {
            Log.Error($"ToPlaneRectangular19 エラー: {ex.Message}");
            // The exception is logged and rethrown, so callers must handle failure themselves
            // rather than receiving NaN.
            throw;
        }
    }
    
    /// <summary>
    /// 平面直角座標系逆変換（指定楕円体）
    /// </summary>
    public static (double Lat, double Lon) FromPlaneRectangular19(double x, double y, int zoneNumber, EllipsoidParam ellipsoid)
    {
        try
        {
            // The inverse iteration returns NaN for a singular Jacobian and may return an
            // unconverged value after 20 iterations; the range check below covers only the first
            // case and out-of-range results.
            var (lat, lon) = PlaneRectangularToGeographic(x, y, zoneNumber, ellipsoid);

            // NaN fails IsValidGeographic, so a singular-Jacobian result is also reported here as
            // out of range.
            if (!IsValidGeographic(lat, lon))
            {
                Log.Error($"FromPlaneRectangular19: 逆投影の結果が範囲外 ({x}, {y}) → ({lat}, {lon})");
                // Out-of-range results are turned into NaN instead of an exception, while an
                // unknown zone still throws and is rethrown below.
                return (double.NaN, double.NaN);
            }
            Log.Debug($"FromPlaneRectangular19: ({x}, {y}) → ({lat}, {lon})");
            return (lat, lon);
        }
        catch (Exception ex)
        {
            Log.Error($"FromPlaneRectangular19 エラー: {ex.Message}");
            // Rethrowing keeps the original stack trace, which a new throw of ex would reset.
            throw;
        }
    }
    
    /// <summary>
    /// 平面直角座標へ変換
    /// </summary>
    private static (double X, double Y) GeographicToPlaneRectangular(double latitude, double longitude, int zoneNumber, EllipsoidParam ellipsoid)
    {
        // The origin table holds 19 zones keyed 1 to 19, with latitudes and longitudes in decimal
        // degrees written as degrees plus minutes/60, e.g. zone 9 at 36°, 139 + 50/60 = 139.8333°;
        // any other number throws here.
        if (!PlaneRectangularOrigins.TryGetValue(zoneNumber, out var origin))
            throw new ArgumentException($"サポートされていない平面直角座標系: {zoneNumber}");
        
        // 原点座標を度からラジアンに変換
        double originLat = origin.OriginLat * Math.PI / 180.0;  // 度→ラジアン変換
        // Origin and input are converted to radians because the series and CalculateMeridionalArc
        // work in radians, while callers pass degrees.
        double originLon = origin.OriginLon * Math.PI / 180.0;  // 度→ラジアン変換
        
        // 入力座標をラジアンに変換
        double lat = latitude * Math.PI / 180.0;
        // No range check is made here; callers such as ToPlaneRectangular validate before calling,
        // but the inverse iteration calls this directly with its own estimates.
        double lon = longitude * Math.PI / 180.0;
        
        // 楕円体パラメータ
        double e2 = ellipsoid.E2;         // 離心率の二乗
        
        // 卯酉線曲率半径 (radius of curvature in the prime vertical)
        double sinLat = Math.Sin(lat);
        double cosLat = Math.Cos(lat);
        double sqrt1_esinLat = Math.Sqrt(1.0 - e2 * sinLat * sinLat);
        // N is the prime-vertical radius of curvature, A / sqrt(1 − e² sin²φ); at the equator it
        // equals A and it grows toward the poles.
        double N = ellipsoid.A / sqrt1_esinLat;  // 卯酉線曲率半径
        
        // 経度差
        double deltaLon = lon - originLon;
        
        // The series below keeps terms up to ΔΛ⁴ for X and ΔΛ⁵ for Y, so accuracy drops as the
        // point moves east or west of the zone meridian; nu2 serves as η², and η⁴ is taken as
        // nu2².
        double tanLat = Math.Tan(lat);
        
        // η²（第二離心率の二乗×cos²Φ）
        double nu2 = e2 / (1.0 - e2) * cosLat * cosLat;
        
        // 子午線弧長（原点緯度からの差）
        double meridionalArcLength = CalculateMeridionalArc(lat, ellipsoid) - CalculateMeridionalArc(originLat, ellipsoid);
        
        // X = G + N*sinΦ*cosΦ*ΔΛ²/2 + N*sinΦ*cos³Φ*(5-tan²Φ+9η²+4η⁴)*ΔΛ⁴/24
        double x = meridionalArcLength + N * sinLat * cosLat * Math.Pow(deltaLon, 2) / 2.0
              + N * sinLat * Math.Pow(cosLat, 3) * (5.0 - tanLat * tanLat + 9.0 * nu2 + 4.0 * nu2 * nu2) * Math.Pow(deltaLon, 4) / 24.0;
        
        // Y = N*ΔΛ*cos(Φ) + N*cos³Φ*(1-tan²Φ+η²)*ΔΛ³/6 + N*cos⁵Φ*(5-18tan²Φ+tan⁴Φ)*ΔΛ⁵/120
        double y = N * deltaLon * cosLat + N * Math.Pow(cosLat, 3) * (1.0 - tanLat * tanLat + nu2) * Math.Pow(deltaLon, 3) / 6.0
              + N * Math.Pow(cosLat, 5) * (5.0 - 18.0 * tanLat * tanLat + Math.Pow(tanLat, 4)) * Math.Pow(deltaLon, 5) / 120.0;
        
        // The scale factor is applied to the whole series at once, so both the arc length and the
        // longitude terms are reduced by 0.01 %.
        return (x * K_0, y * K_0);  // 投影スケール係数を適用
    }
    
    /// <summary>
    /// 経緯度へ逆変換 - 反復計算により求める
    /// </summary>
    private static (double Lat, double Lon) PlaneRectangularToGeographic(double x, double y, int zoneNumber, EllipsoidParam ellipsoid)
    {
        // Needs the origin here only for the starting estimate; the iteration itself projects
        // through GeographicToPlaneRectangular with the same zone.
        if (!PlaneRectangularOrigins.TryGetValue(zoneNumber, out var origin))
            throw new ArgumentException($"サポートされていない平面直角座標系: {zoneNumber}");
        
        // 原点からの距離により初期推定値を設定
        double lat = origin.OriginLat + (x / 111000.0); // 緯度の初期推定値
        // Starting estimate treats X as metres north at 111 km per degree and Y as metres east at
        // 111 km × cos(origin latitude) per degree; e.g. in zone 9, Y = 90000 m gives about 0.9 /
        // cos 36° ≈ 1.0011° east of 139.8333°.
        double metresPerDegLon = 111000.0 * Math.Cos(origin.OriginLat * Math.PI / 180.0);
        double lon = origin.OriginLon + (y / metresPerDegLon); // 経度の初期推定値
        
        // Newton法の反復計算
        for (int iteration = 0; iteration < 20; iteration++)
        {
            // 現在の緯度経度から平面直角座標を計算
            var (currentX, currentY) = GeographicToPlaneRectangular(lat, lon, zoneNumber, ellipsoid);
            
            // 誤差を計算
            double errorX = x - currentX;
            // Residuals are in metres: the target plane coordinates minus those of the current
            // estimate.
            double errorY = y - currentY;
            // The loop tests the Euclidean norm of both residuals together, so a small X error
            // cannot hide a large Y error.
            double error = Math.Sqrt(errorX * errorX + errorY * errorY);
            
            // Convergence at 1e-6 m means the result reproduces the forward series to a
            // micrometre; it does not measure how far that series is from an exact projection.
            if (error < 0.000001) // 1e-6 m未満で収束
            {
                // Returned in degrees, the same unit as the input to GeographicToPlaneRectangular.
                return (lat, lon);
            }
            
            // ヤコビアン行列を計算（数値微分）
            double deltaLatStep = 0.0001; // 10m相当
            // The steps are in degrees because the forward projection takes degrees, so the
            // Jacobian entries are metres per degree and the corrections below come out in
            // degrees.
            double deltaLonStep = 0.0001; // 約8.5m相当
            
            // Forward differences cost two extra projections per iteration, three in total, and
            // carry a first-order error that the Newton loop corrects over later iterations.
            var (xLatStep, yLatStep) = GeographicToPlaneRectangular(lat + deltaLatStep, lon, zoneNumber, ellipsoid);
            var (xLonStep, yLonStep) = GeographicToPlaneRectangular(lat, lon + deltaLonStep, zoneNumber, ellipsoid);
            
            // XLat is roughly 111 km per degree and YLon roughly 111 km × cos(latitude) per
            // degree, while the cross terms grow with distance from the zone meridian.
            double jacobianXLat = (xLatStep - currentX) / deltaLatStep;
            double jacobianXLon = (xLonStep - currentX) / deltaLonStep;
            double jacobianYLat = (yLatStep - currentY) / deltaLatStep;
            double jacobianYLon = (yLonStep - currentY) / deltaLonStep;
            
            // ヤコビアンの行列式（正則性を確認）
            double det = jacobianXLat * jacobianYLon - jacobianXLon * jacobianYLat;

            // A determinant near zero means the two step directions map to nearly parallel plane
            // moves, so the 2×2 system cannot be solved and the loop gives up.
            if (Math.Abs(det) < 1e-20)
            {
                Log.Error($"PlaneRectangularToGeographic: ヤコビアンが特異 ({x}, {y}) 第{zoneNumber}系");
                // NaN is returned rather than the current estimate so that callers with a range
                // check can detect the failure.
                return (double.NaN, double.NaN);
            }
            
            // 補正量
            double deltaLatCorr = (jacobianYLon * errorX - jacobianXLon * errorY) / det;
            // The two corrections come from solving J·Δ = error with the explicit 2×2 inverse:
            // swap the diagonal, negate the off-diagonal, divide by det.
            double deltaLonCorr = (-jacobianYLat * errorX + jacobianXLat * errorY) / det;
            
            // 安定性向上のため、補正量を制限
            double scale = Math.Min(1.0, 1000.0 / Math.Max(Math.Max(Math.Abs(errorX), Math.Abs(errorY)), 1.0));
            // The scale limits each step when the residual is large: if the larger residual is
            // 5000 m the scale is 1000 / 5000 = 0.2, while residuals up to 1000 m get the full
            // Newton step.
            lat += deltaLatCorr * scale;
            lon += deltaLonCorr * scale;
        }
        
        // 最大反復回数に達した場合は現在の値を返す
        Log.Debug($"PlaneRectangularToGeographic: 最大反復回数({20})に達しました");
        // After 20 iterations the last estimate is returned without NaN, so a caller cannot tell
        // an unconverged result from a converged one except through this debug message.
        return (lat, lon);
    }

    /// <summary>
    /// 子午線弧長計算
    /// </summary>
    private static double CalculateMeridionalArc(double phi, EllipsoidParam ellipsoid)
    {
        // Meridian arc length from the equator in metres, for phi in radians; the projection
        // subtracts the arc at the origin latitude to get distance from the zone origin.
        double e2 = ellipsoid.E2;
        double A = ellipsoid.A;

        // The series coefficients are truncated after e2³; A0 multiplies phi directly, so at phi =
        // 0 every term is zero and the arc is 0 m.
        double A0 = A * (1.0 - e2/4.0 - 3.0*e2*e2/64.0 - 5.0*Math.Pow(e2, 3)/256.0);
        double A2 = A * (3.0*e2/8.0 + 3.0*e2*e2/32.0 + 45.0*Math.Pow(e2, 3)/1024.0);
        double A4 = A * (15.0*e2*e2/256.0 + 45.0*Math.Pow(e2, 3)/1024.0);
        double A6 = A * (35.0*Math.Pow(e2, 3)/3072.0);
        
        // Signs alternate across the sin 2φ, 4φ and 6φ terms; each coefficient is much smaller
        // than the last, so dropping later terms changes the result little.
        return A0 * phi - A2 * Math.Sin(2.0*phi) + A4 * Math.Sin(4.0*phi) - A6 * Math.Sin(6.0*phi);
    }
    
    /// <summary>
    /// 簡易的な平面直角座標系変換（第19系原点）
    /// </summary>
    private static (double X, double Y) FallbackToPlaneRectangular19(double latitude, double longitude, EllipsoidParam ellipsoid)
    {
        // 第19系の原点（26°N, 154°E）
        double originLon = 154.0;  // 154° E
        // Flat approximation about the zone 19 origin with no series terms; here x is the easting
        // and y the northing, the reverse of the main projection, where X is north.
        double originLat = 26.0;   // 26° N
        
        double lat = latitude * Math.PI / 180.0;
        // Longitude is taken relative to the 154° meridian in radians, so points west of it give a
        // negative x.
        double lon = longitude * Math.PI / 180.0 - originLon * Math.PI / 180.0;
        double latOrigin = originLat * Math.PI / 180.0;
        
        // 簡易計算（投影スケール係数を適用）
        double x = K_0 * ellipsoid.A * lon * Math.Cos(lat);    // 精度向上のためcos(lat)を乗じる
        // Northing is scaled arc on a sphere of radius A; e.g. one degree north of 26° gives y =
        // 0.9999 × 6378137 × 0.0174533 ≈ 111,308 m.
        double y = K_0 * ellipsoid.A * (lat - latOrigin);
        
        // For one degree east at 26° N, x ≈ 111,308 × cos 26° ≈ 100,043 m.
        return (x, y);
    }
    
    /// <summary>
    /// 簡易的な平面直角座標系逆変換（第19系原点）
    /// </summary>
    private static (double Lat, double Lon) FallbackFromPlaneRectangular19(double x, double y, EllipsoidParam ellipsoid)
    {
        // 第19系の原点
        double originLon = 154.0;  // 154° E
        // Inverse of the flat approximation above, solved in closed form with no iteration.
        double originLat = 26.0;   // 26° N
        
        double latOrigin = originLat * Math.PI / 180.0;
        double lonOrigin = originLon * Math.PI / 180.0;
        
        // Latitude is recovered first because the longitude step needs its cosine.
        double latRad = latOrigin + y / (K_0 * ellipsoid.A);
        // The cosine is taken at the recovered latitude, matching the forward formula, which used
        // the cosine of the input latitude.
        double lonRad = lonOrigin + x / (K_0 * ellipsoid.A * Math.Cos(latRad));
        
        double lat = latRad * 180.0 / Math.PI;
        double lon = lonRad * 180.0 / Math.PI;
        
        return (lat, lon);
    }
    #endregion 元クラス互換（偶数/奇数統一API）

    /// <summary>
    /// 緯度経度が有限値かつWGS84範囲内か検証
    /// </summary>
    public static bool IsValidGeographic(double lat, double lon)
        => double.IsFinite(lat) && double.IsFinite(lon) && Math.Abs(lat) <= 90.0 && Math.Abs(lon) <= 180.0;

    /// <summary>
    /// Shared rejection path for the datum conversions: IsValidGeographic accepts only finite
    /// values with |lat| ≤ 90 and |lon| ≤ 180, and anything else yields four NaNs plus an error log
    /// instead of an exception.
    /// </summary>
    private static (double Lat, double Lon, double Height, double GeoidHeight) InvalidResult(string name, double lat, double lon)
    {
        Log.Error($"{name}: 緯度経度が範囲外 lat={lat} lon={lon}");
        // Because NaN fails the range check, a rejected result passed into a chained conversion is
        // rejected again there and logged a second time.
        return (double.NaN, double.NaN, double.NaN, double.NaN);
    }

    /// <summary>
    /// 平面直角座標系に変換
    /// </summary>
    /// <param name="latitude">緯度</param>
    /// <param name="longitude">経度</param>
    /// <param name="zoneNumber">平面直角座標系番号</param>
    /// <param name="datum">変換するデータム</param>
    /// <returns>平面直角座標</returns>
    public static (double X, double Y) ToPlaneRectangular(
        double latitude, 
        double longitude, 
        int zoneNumber, 
        CoordinateSystemType datum = CoordinateSystemType.JGD2011)
    {
        // Boundaries are inclusive, so exactly ±90 and ±180 pass this check and reach the
        // projection.
        if (!IsValidGeographic(latitude, longitude))
        {
            Log.Error($"ToPlaneRectangular: 緯度経度が範囲外 lat={latitude} lon={longitude}");
            // Invalid input gives NaN coordinates rather than an exception, unlike
            // ToPlaneRectangular19, which has no range check.
            return (double.NaN, double.NaN);
        }
        
        // データムに対応する楕円体を取得
        EllipsoidParam ellipsoid = datum == CoordinateSystemType.TOKYO ? EllipsoidParam.Bessel : EllipsoidParam.GRS80;
        
        // An unknown zone number throws ArgumentException inside the projection; it is caught
        // below and also turned into NaN.
        try
        {
            return GeographicToPlaneRectangular(latitude, longitude, zoneNumber, ellipsoid);
        }
        catch (Exception ex)
        {
            Log.Error($"ToPlaneRectangular({zoneNumber}, {datum}) エラー: {ex.Message}");
            // Callers must check for NaN, since neither failure path throws.
            return (double.NaN, double.NaN);
        }
    }
    
    /// <summary>
    /// WGS84座標をJGD2011座標に変換
    /// ※経緯度は変更せず、高さ・ジオイド高のみ補正
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) WGS84ToJGD2011(
        double lat, double lon, double h, double gh)
    {
        // Latitude and longitude are passed through unchanged; only height and geoid height may
        // change below.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("WGS84ToJGD2011", lat, lon);
        // ジオイド補正のみ実施
        double h_jgd2011 = h;
        // These defaults are returned when the geoid step is skipped or its inputs are invalid, so
        // the output equals the input in those cases.
        double gh_jgd2011 = gh;

        // 高さ・ジオイド補正（補正対象外は除外）
        if (h != -9999.000 && gh != -9999.000)
        {
            // Either value equal to the sentinel -9999 skips the whole geoid step;
            // TransformWgs84To passes the sentinel for both to convert latitude and longitude
            // only.
            double targetGeoid2011 = GeoidCorrection.CalculateGeoid2011(lat, lon);

            // The base geoid is resolved from the given geoid height and position, and must be
            // finite for the correction to be applied.
            double baseGh = GeoidCorrection.ResolveBaseGeoid(lat, lon, gh);
            // Both the model value and the base geoid must be usable; if either fails, the input
            // height and geoid are kept rather than NaN.
            if (GeoidCorrection.IsValidGeoid(targetGeoid2011) && double.IsFinite(baseGh))
            {
                (h_jgd2011, gh_jgd2011) = GeoidCorrection.ApplyGeoid(h, baseGh, targetGeoid2011);
            }
        }
        
        // JGD2011では経緯度は変更しない
        return (lat, lon, h_jgd2011, gh_jgd2011);
    }
    
    /// <summary>
    /// JGD2011座標をWGS84座標に変換
    /// ※経緯度・高さは変更しない
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) JGD2011ToWGS84(
        double lat, double lon, double h, double gh)
    {
        // After the range check the input is returned as it is, so this is the identity for valid
        // coordinates.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("JGD2011ToWGS84", lat, lon);
        
        // Nothing here reverses the geoid step made by WGS84ToJGD2011, so a round trip returns the
        // corrected height and geoid, not the originals.
        return (lat, lon, h, gh);
    }
    
    /// <summary>
    /// WGS84座標をJGD2024座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) WGS84ToJGD2024(
        double lat, double lon, double h, double gh)
    {
        // Same structure as WGS84ToJGD2011 but with the JGD2024 geoid model; latitude and
        // longitude are never changed.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("WGS84ToJGD2024", lat, lon);
        // JGD2024ではWGS84/JGD2011と同様に経緯度を変更しない
        // ジオイド高のみ JGD2024用に再計算
        double h_jgd2024 = h;
        double gh_jgd2024 = gh;
        
        // The -9999 sentinel on either height value skips the geoid step, leaving height and geoid
        // as given.
        if (h != -9999.000 && gh != -9999.000)
        {
            // The model value is checked with IsValidGeoid before use, so an area outside the
            // model leaves height and geoid unchanged.
            double targetGeoid2024 = GeoidCorrection.CalculateGeoid2024(lat, lon);

            double baseGh = GeoidCorrection.ResolveBaseGeoid(lat, lon, gh);
            if (GeoidCorrection.IsValidGeoid(targetGeoid2024) && double.IsFinite(baseGh))
            {
                (h_jgd2024, gh_jgd2024) = GeoidCorrection.ApplyGeoid(h, baseGh, targetGeoid2024);
            }
        }

        // Serves as the first step of the C and D forward chains, so any change here also changes
        // those datums.
        return (lat, lon, h_jgd2024, gh_jgd2024);
    }
    
    /// <summary>
    /// JGD2024座標をWGS84座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) JGD2024ToWGS84(
        double lat, double lon, double h, double gh)
    {
        // Identity after the range check, mirroring JGD2011ToWGS84.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("JGD2024ToWGS84", lat, lon);
        // JGD2024ではWGS84/JGD2011と同様に経緯度・高さを変更しない逆変換
        return (lat, lon, h, gh);
    }

    /// <summary>
    /// WGS84座標をJGD2024B座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) WGS84ToJGD2024B(
        double lat, double lon, double h, double gh)
    {
        // Latitude, longitude, height and geoid all come from the B correction, applied directly
        // to the global-frame input with no geoid step first.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("WGS84ToJGD2024B", lat, lon);
        // Apply jgd2024 → jgd2024b correction
        // Whatever the correction returns, including any NaN, is passed back unchanged.
        return JGD2024BCorrection.JGD2024ToJGD2024BWithCorrection(lat, lon, h, gh);
    }
    
    /// <summary>
    /// JGD2024B座標をWGS84座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) JGD2024BToWGS84(
        double lat, double lon, double h, double gh)
    {
        // Only latitude and longitude are taken from the inverse B correction; its height and
        // geoid results are discarded.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("JGD2024BToWGS84", lat, lon);
        // Step 1: Apply jgd2024b → jgd2024 inverse correction
        var (jgd2024Lat, jgd2024Lon, _, _) = JGD2024BCorrection.JGD2024BToJGD2024WithCorrection(lat, lon, h, gh);

        // Step 2: 高さ・ジオイド高は無変更
        return (jgd2024Lat, jgd2024Lon, h, gh);
    }

    /// <summary>
    /// WGS84座標をJGD2024C座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) WGS84ToJGD2024C(
        double lat, double lon, double h, double gh)
    {
        // The C forward chain first applies the JGD2024 geoid recomputation and then the C
        // correction to all four values.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("WGS84ToJGD2024C", lat, lon);
        // Step 1: WGS84 → JGD2024
        var (jgd2024Lat, jgd2024Lon, jgd2024Height, jgd2024Geoid) = WGS84ToJGD2024(lat, lon, h, gh);

        // Step 2: Apply jgd2024 → jgd2024c correction
        // All four values come from the C correction, including height and geoid.
        return JGD2024CCorrection.GenkiToKonkiWithCorrection(jgd2024Lat, jgd2024Lon, jgd2024Height, jgd2024Geoid);
    }

    /// <summary>
    /// JGD2024C座標をWGS84座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) JGD2024CToWGS84(
        double lat, double lon, double h, double gh)
    {
        // Reverses only the C correction; the height and geoid it returns are passed back as they
        // are.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("JGD2024CToWGS84", lat, lon);
        // Step 1: Apply jgd2024c → jgd2024 inverse correction
        // Step 2: Return as JGD2024
        return JGD2024CCorrection.KonkiToGenkiWithCorrection(lat, lon, h, gh);
    }

    /// <summary>
    /// WGS84座標をJGD2024D座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) WGS84ToJGD2024D(
        double lat, double lon, double h, double gh, string? pos2jgdVersion = null)
    {
        // Same chain as C but with the D correction and an optional version string, which is
        // passed through unchanged.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("WGS84ToJGD2024D", lat, lon);
        // The JGD2024 step is identity for latitude and longitude, so the D correction sees the
        // original position with recomputed height and geoid.
        var (jgd2024Lat, jgd2024Lon, jgd2024Height, jgd2024Geoid) = WGS84ToJGD2024(lat, lon, h, gh);

        // A null version leaves the choice to the D correction; TransformWgs84To never supplies
        // one.
        return JGD2024DCorrection.GenkiToKonkiWithCorrection(jgd2024Lat, jgd2024Lon, jgd2024Height, jgd2024Geoid, pos2jgdVersion);
    }

    /// <summary>
    /// JGD2024D座標をWGS84座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) JGD2024DToWGS84(
        double lat, double lon, double h, double gh, string? pos2jgdVersion = null)
    {
        // The inverse D correction receives the same version string, so forward and back must be
        // called with the same value to match.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("JGD2024DToWGS84", lat, lon);
        return JGD2024DCorrection.KonkiToGenkiWithCorrection(lat, lon, h, gh, pos2jgdVersion);
    }

    /// <summary>
    /// WGS84座標をJGD2024BC座標に変換（JGD2024B→JGD2024C順）
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) WGS84ToJGD2024BC(
        double lat, double lon, double h, double gh)
    {
        // Applies B first, then feeds the B result into the full C chain, so the JGD2024 geoid
        // step runs on the B output before the C correction.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("WGS84ToJGD2024BC", lat, lon);
        // Step 1: WGS84 → JGD2024B
        var (jgd2024bLat, jgd2024bLon, jgd2024bHeight, jgd2024bGeoid) = WGS84ToJGD2024B(lat, lon, h, gh);

        // Step 2: JGD2024B → JGD2024C
        return WGS84ToJGD2024C(jgd2024bLat, jgd2024bLon, jgd2024bHeight, jgd2024bGeoid);
    }

    /// <summary>
    /// JGD2024BC座標をWGS84座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) JGD2024BCToWGS84(
        double lat, double lon, double h, double gh)
    {
        // Undoes the forward order in reverse: C first, then B.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("JGD2024BCToWGS84", lat, lon);
        // Step 1: JGD2024C → JGD2024
        var (jgd2024Lat, jgd2024Lon, jgd2024Height, jgd2024Geoid) = JGD2024CToWGS84(lat, lon, h, gh);

        // Step 2: JGD2024 → JGD2024B → WGS84
        return JGD2024BToWGS84(jgd2024Lat, jgd2024Lon, jgd2024Height, jgd2024Geoid);
    }

    /// <summary>
    /// WGS84座標をJGD2024BD座標に変換（JGD2024B→JGD2024D順）
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) WGS84ToJGD2024BD(
        double lat, double lon, double h, double gh, string? pos2jgdVersion = null)
    {
        // Same ordering as the BC chain: B first, then the full D chain with the given version.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("WGS84ToJGD2024BD", lat, lon);
        // Step 1: WGS84 → JGD2024B
        var (jgd2024bLat, jgd2024bLon, jgd2024bHeight, jgd2024bGeoid) = WGS84ToJGD2024B(lat, lon, h, gh);

        // Step 2: JGD2024B → JGD2024D
        return WGS84ToJGD2024D(jgd2024bLat, jgd2024bLon, jgd2024bHeight, jgd2024bGeoid, pos2jgdVersion);
    }

    /// <summary>
    /// JGD2024BD座標をWGS84座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) JGD2024BDToWGS84(
        double lat, double lon, double h, double gh, string? pos2jgdVersion = null)
    {
        // Undoes D before B, and the version string reaches only the D step.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("JGD2024BDToWGS84", lat, lon);
        // Step 1: JGD2024D → JGD2024
        var (jgd2024Lat, jgd2024Lon, jgd2024Height, jgd2024Geoid) = JGD2024DToWGS84(lat, lon, h, gh, pos2jgdVersion);

        // Step 2: JGD2024 → JGD2024B → WGS84
        return JGD2024BToWGS84(jgd2024Lat, jgd2024Lon, jgd2024Height, jgd2024Geoid);
    }

    /// <summary>
    /// WGS84座標をJGD2000座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) WGS84ToJGD2000(
        double lat, double lon, double h, double gh)
    {
        // The global-frame input is passed to the JGD2011-to-JGD2000 correction as it is, so WGS84
        // and JGD2011 coordinates are treated as the same for this step.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("WGS84ToJGD2000", lat, lon);
        // Use database correction
        return JGD2011Correction.JGD2011ToJGD2000WithCorrection(lat, lon, h, gh);
    }

    /// <summary>
    /// JGD2000座標をWGS84座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) JGD2000ToWGS84(
        double lat, double lon, double h, double gh)
    {
        // Applies the JGD2000-to-JGD2011 correction and returns its result as global-frame
        // coordinates, the reverse of WGS84ToJGD2000.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("JGD2000ToWGS84", lat, lon);
        // Use database correction
        return JGD2011Correction.JGD2000ToJGD2011WithCorrection(lat, lon, h, gh);
    }
    
    /// <summary>
    /// WGS84座標をTokyo座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) WGS84ToTokyo(
        double lat, double lon, double h, double gh)
    {
        // Tokyo is reached through JGD2000, so both correction tables are needed and any error in
        // the first step carries into the second.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("WGS84ToTokyo", lat, lon);
        // Apply WGS84 → JGD2000 → Tokyo full conversion chain
        var (jgd2000Lat, jgd2000Lon, jgd2000Height, jgd2000Geoid) = WGS84ToJGD2000(lat, lon, h, gh);

        // Apply JGD2000 → Tokyo correction using database
        return TokyoJGDCorrection.JGD2000ToTokyo(jgd2000Lat, jgd2000Lon, jgd2000Height, jgd2000Geoid);
    }
    
    /// <summary>
    /// Tokyo座標をWGS84座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) TokyoToWGS84(
        double lat, double lon, double h, double gh)
    {
        // Reverse order of WGS84ToTokyo: the Tokyo correction is undone first, then the JGD2000
        // one.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("TokyoToWGS84", lat, lon);
        // Apply Tokyo → JGD2000 correction first
        var (jgd2000Lat, jgd2000Lon, jgd2000Height, jgd2000Geoid) =
            TokyoJGDCorrection.TokyoToJGD2000(lat, lon, h, gh);

        // Then apply JGD2000 → JGD2011 correction
        // The JGD2011 result is returned directly as global-frame coordinates, matching how
        // WGS84ToJGD2000 treats its input.
        return JGD2011Correction.JGD2000ToJGD2011WithCorrection(jgd2000Lat, jgd2000Lon, jgd2000Height, jgd2000Geoid);
    }

    /// <summary>
    /// JGD2011座標をJGD2000座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) JGD2011ToJGD2000(
        double lat, double lon, double h, double gh)
    {
        // Makes the same correction call as WGS84ToJGD2000, so both give identical results for the
        // same input.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("JGD2011ToJGD2000", lat, lon);
        return JGD2011Correction.JGD2011ToJGD2000WithCorrection(lat, lon, h, gh);
    }

    /// <summary>
    /// JGD2000座標をJGD2011座標に変換
    /// </summary>
    public static (double Lat, double Lon, double Height, double GeoidHeight) JGD2000ToJGD2011(
        double lat, double lon, double h, double gh)
    {
        // Makes the same correction call as JGD2000ToWGS84, so the two are interchangeable.
        if (!IsValidGeographic(lat, lon))
            return InvalidResult("JGD2000ToJGD2011", lat, lon);
        return JGD2011Correction.JGD2000ToJGD2011WithCorrection(lat, lon, h, gh);
    }

    /// <summary>
    /// WGS84一括Convert従来互換 - 指定座標系への直接変換
    /// </summary>
    /// <param name="toType">変換先座標系</param>
    /// <param name="lat">緯度</param>
    /// <param name="lon">経度</param>
    /// <returns>経度、緯度の順</returns>
    public static (double Lon, double Lat) TransformWgs84To(
        CoordinateSystemType toType, double lat, double lon)
    {
        // 高さ・ジオイド高は考慮外のため-9999で通す
        double h = -9999.0, gh = -9999.0;
        // These hold the input position, so the default branch and an exception before any
        // assignment both return the input unchanged.
        double toLat = lat, toLon = lon;

        // A failure is logged and the last assigned values are returned; the datum methods
        // themselves return NaN for out-of-range input, which also lands here as a normal result.
        try
        {
            switch (toType)
            {
                case CoordinateSystemType.JGD2024:
                    {
                        var (rLat, rLon, _, _) = WGS84ToJGD2024(lat, lon, h, gh);
                        toLat = rLat; toLon = rLon;
                        break;
                    }
                case CoordinateSystemType.JGD2024B:
                    {
                        var (rLat, rLon, _, _) = WGS84ToJGD2024B(lat, lon, h, gh);
                        toLat = rLat; toLon = rLon;
                        break;
                    }
                // This case calls the reverse B conversion, treating the input as B coordinates
                // and returning global-frame ones.
                case CoordinateSystemType.JGD2024BIV:
                    {
                        var (rLat, rLon, _, _) = JGD2024BToWGS84(lat, lon, h, gh);
                        toLat = rLat; toLon = rLon;
                        break;
                    }
                case CoordinateSystemType.JGD2024C:
                    {
                        var (rLat, rLon, _, _) = WGS84ToJGD2024C(lat, lon, h, gh);
                        toLat = rLat; toLon = rLon;
                        break;
                    }
                case CoordinateSystemType.JGD2024D:
                    {
                        var (rLat, rLon, _, _) = WGS84ToJGD2024D(lat, lon, h, gh);
                        toLat = rLat; toLon = rLon;
                        break;
                    }
                case CoordinateSystemType.JGD2024BC:
                    {
                        var (rLat, rLon, _, _) = WGS84ToJGD2024BC(lat, lon, h, gh);
                        toLat = rLat; toLon = rLon;
                        break;
                    }
                case CoordinateSystemType.JGD2024BD:
                    {
                        var (rLat, rLon, _, _) = WGS84ToJGD2024BD(lat, lon, h, gh);
                        toLat = rLat; toLon = rLon;
                        break;
                    }
                case CoordinateSystemType.JGD2011:
                    {
                        var (rLat, rLon, _, _) = WGS84ToJGD2011(lat, lon, h, gh);
                        toLat = rLat; toLon = rLon;
                        break;
                    }
                case CoordinateSystemType.JGD2000:
                    {
                        var (rLat, rLon, _, _) = WGS84ToJGD2000(lat, lon, h, gh);
                        toLat = rLat; toLon = rLon;
                        break;
                    }
                case CoordinateSystemType.TOKYO:
                    {
                        var (rLat, rLon, _, _) = WGS84ToTokyo(lat, lon, h, gh);
                        toLat = rLat; toLon = rLon;
                        break;
                    }
                // Any type without its own case, including the global datum itself, leaves the
                // coordinates as given.
                default: // WGS84 など変換不要
                    break;
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged; the caller still receives a tuple and cannot see that an
            // error occurred.
            Log.Error("CoordinateConverter.TransformWgs84To エラー: " + ex.Message);
        }
        // The tuple is built as (toLon, toLat), longitude first, e.g. an input of (35.681,
        // 139.767) comes back as (139.767, 35.681) under the default case.
        return (toLon, toLat);
    }

}
