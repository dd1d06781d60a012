/*
 * Converts a WGS84 longitude/latitude with heights into a named Japanese datum or into a plane
 * rectangular zone, and measures ellipsoidal distances. Trans dispatches on the upper-cased frame
 * name to a CoordinateConverter method and reorders its (lat, lon, alt, geoid) result into [lon,
 * lat, alt, geoid]. Any other name is parsed as "frame:zone" by TransformToPlaneRectangular, which
 * converts the datum, recomputes heights through GeoidCorrection and projects to X/Y. Conversion
 * errors are logged and the input comes back, as four values from Trans or only [lon, lat] from
 * the plane path. geoDistance and get1SecDistance stand apart from the conversion path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxbeVo.Converter;
using IxbeVo.Logging;

namespace IxbeVo.Projection
{
    /// <summary>
    /// RtkProj4Class（C#実装）
    /// Proj4に依存しないシンプルな実装
    /// </summary>
    public class RtkProj4Class
    {
        #region 列挙型・定数定義
        
        /// <summary>
        /// 座標系の種類
        /// </summary>
        public enum CoordinateSystemType
        {
            /// <summary>
            /// NONE is zero, the value of an unassigned field of this type. Geographic frames use 1
            /// to 10 with the IV inverse at 50; plane-zone variants step by 100 per base frame,
            /// from 100 for JGD2011 to 900 for JGD2024BD, with the IV inverse at 550.
            /// </summary>
            NONE = 0,
            WGS84 = 1,              // WGS84
            JGD2011 = 2,            // JGD2011準拠
            JGD2000 = 3,            // JGD2000
            TOKYO = 4,              // 東京測地系
            JGD2024 = 5,            // JGD2024準拠
            JGD2024B = 6,           // JGD2024-B 補正面
            JGD2024BIV = 50,        // JGD2024-B IV逆変換
            JGD2024C = 7,           // JGD2024-C 補正面
            JGD2024D = 8,           // JGD2024-D 三次元幾何学的
            JGD2024BC = 9,          // JGD2024-BC 合成解（B面 + 形状差補正モデル C）
            JGD2024BD = 10,         // JGD2024-BD 合成解（B面 + 形状差補正モデル D）
            
            // 平面直角座標系（JGD2011ベース）
            JGD2011_19 = 100,
            
            // 平面直角座標系（JGD2000ベース）
            JGD2000_19 = 200,
            
            // 平面直角座標系（東京測地系ベース）
            TOKYO_19 = 300,
            
            // 平面直角座標系（JGD2024ベース）
            JGD2024_19 = 400,
            
            // 平面直角座標系（JGD2024-Bベース）
            JGD2024B_19 = 500,

            // 平面直角座標系（JGD2024-B IV逆変換ベース）
            JGD2024BIV_19 = 550,

            // 平面直角座標系（JGD2024-Cベース）
            JGD2024C_19 = 600,
            
            // 平面直角座標系（JGD2024-Dベース）
            JGD2024D_19 = 700,

            // 平面直角座標系（JGD2024-BCベース）
            JGD2024BC_19 = 800,

            // 平面直角座標系（JGD2024-BDベース）
            JGD2024BD_19 = 900
        }
        
        #endregion

        #region 静的変数・定数
        
        /// <summary>
        /// 平面直角座標系原点緯度情報（1-19系）
        /// 国土地理院の平面直角座標系の原点設定
        /// </summary>
        private static readonly Dictionary<int, (double latitude, double longitude)> PlaneRectangularSystems = new()
        {
            { 1, (33.0, 129.5) },    // I系
            { 2, (33.0, 131.0) },    // II系
            { 3, (36.0, 132 + 10.0 / 60) },    // III系
            { 4, (33.0, 133.5) },    // IV系
            { 5, (36.0, 134 + 20.0 / 60) },    // V系
            { 6, (36.0, 136.0) },       // VI系
            { 7, (36.0, 137 + 10.0 / 60) },    // VII系
            { 8, (36.0, 138.5) },    // VIII系
            { 9, (36.0, 139 + 50.0 / 60) },    // IX系
            { 10, (40.0, 140 + 50.0 / 60) },  // X系
            { 11, (44.0, 140 + 15.0 / 60) },  // XI系
            { 12, (44.0, 142 + 15.0 / 60) },  // XII系
            { 13, (44.0, 144 + 15.0 / 60) },  // XIII系
            { 14, (26.0, 142.0) },    // XIV系
            { 15, (26.0, 127.5) },    // XV系
            { 16, (26.0, 124.0) },    // XVI系
            { 17, (26.0, 131.0) },    // XVII系
            { 18, (20.0, 136.0) },    // XVIII系
            { 19, (26.0, 154.0) }     // XIX系
        };
        
        /// <summary>
        /// Static, so one Setup call covers every instance and static caller; Trans checks it and
        /// runs Setup itself when nothing has yet.
        /// </summary>
        private static bool _isInitialized = false;
        
        #endregion

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RtkProj4Class()
        {
            // All members are static, so an instance carries no state; constructing one only runs
            // Setup.
            Setup();
        }

        /// <summary>
        /// 初期化（Javaのsetup相当）
        /// </summary>
        public static void Setup()
        {
            // Setup only sets the flag and writes a debug log, so calling it again repeats the log
            // and changes nothing else.
            _isInitialized = true;
            Log.Debug("RtkProj4Class: 初期化完了", 0);
        }

        #region 主要メソッド

        /// <summary>
        /// 座標変換メソッド - 座標系を指定して座標変換を行う（Javaのtrans相当）
        /// </summary>
        /// <param name="coordinateString">変換先座標系の文字列</param>
        /// <param name="lon">経度</param>
        /// <param name="lat">緯度</param>
        /// <param name="alt">楕円体高</param>
        /// <param name="geoid">ジオイド高</param>
        /// <returns>変換後の座標 [経度, 緯度, 楕円体高, ジオイド高]</returns>
        public static double[] Trans(string coordinateString, double lon, double lat, 
                                   double alt = -9999, double geoid = -9999)
        {
            if (!_isInitialized)
            {
                Setup();
            }

            // in_lonlath keeps the input in output order so the WGS84 case and the error path can
            // return it; for WGS84 the returned array is this same array.
            var in_lonlath = new double[] { lon, lat, alt, geoid };
            var out_lonlath = new double[4]; // 初期化

            // The try encloses the switch, so a null frame name (ToUpper throws) or a failing
            // converter ends in the catch and returns the input.
            try
            {
                // Matching is on the upper-cased name, so "jgd2011" equals "JGD2011"; names must
                // match exactly, and anything unlisted, including "frame:zone" strings, goes to
                // the plane path.
                switch (coordinateString.ToUpper())
                {
                    case "WGS84":
                        out_lonlath = in_lonlath;
                        break;

                    case "JGD2024D":
                        // Each converter returns (lat, lon, alt, geoid); the array swaps the first
                        // two so every result is [lon, lat, alt, geoid], the same order as the
                        // input.
                        var (lat_d, lon_d, alt_d, geoid_d) = CoordinateConverter.WGS84ToJGD2024D(lat, lon, alt, geoid);
                        out_lonlath = new double[] { lon_d, lat_d, alt_d, geoid_d };
                        break;

                    case "JGD2024C":
                        var (lat_c, lon_c, alt_c, geoid_c) = CoordinateConverter.WGS84ToJGD2024C(lat, lon, alt, geoid);
                        out_lonlath = new double[] { lon_c, lat_c, alt_c, geoid_c };
                        break;

                    case "JGD2024B":
                        var (lat_b, lon_b, alt_b, geoid_b) = CoordinateConverter.WGS84ToJGD2024B(lat, lon, alt, geoid);
                        out_lonlath = new double[] { lon_b, lat_b, alt_b, geoid_b };
                        break;
                    case "JGD2024BIV":
                        // JGD2024BIV runs JGD2024BToWGS84 on the given values, the reverse
                        // direction of the JGD2024B case above.
                        var (lat_biv, lon_biv, alt_biv, geoid_biv) = CoordinateConverter.JGD2024BToWGS84(lat, lon, alt, geoid);
                        out_lonlath = new double[] { lon_biv, lat_biv, alt_biv, geoid_biv };
                        break;

                    case "JGD2024BC":
                        var (lat_bc, lon_bc, alt_bc, geoid_bc) = CoordinateConverter.WGS84ToJGD2024BC(lat, lon, alt, geoid);
                        out_lonlath = new double[] { lon_bc, lat_bc, alt_bc, geoid_bc };
                        break;

                    case "JGD2024BD":
                        var (lat_bd, lon_bd, alt_bd, geoid_bd) = CoordinateConverter.WGS84ToJGD2024BD(lat, lon, alt, geoid);
                        out_lonlath = new double[] { lon_bd, lat_bd, alt_bd, geoid_bd };
                        break;

                    case "JGD2024":
                        var (lat_2024, lon_2024, alt_2024, geoid_2024) = CoordinateConverter.WGS84ToJGD2024(lat, lon, alt, geoid);
                        out_lonlath = new double[] { lon_2024, lat_2024, alt_2024, geoid_2024 };
                        break;

                    case "JGD2011":
                        var (lat_2011, lon_2011, alt_2011, geoid_2011) = CoordinateConverter.WGS84ToJGD2011(lat, lon, alt, geoid);
                        out_lonlath = new double[] { lon_2011, lat_2011, alt_2011, geoid_2011 };
                        break;

                    case "JGD2000":
                        var (lat_2000, lon_2000, alt_2000, geoid_2000) = CoordinateConverter.WGS84ToJGD2000(lat, lon, alt, geoid);
                        out_lonlath = new double[] { lon_2000, lat_2000, alt_2000, geoid_2000 };
                        break;

                    case "TOKYO":
                        var (lat_tokyo, lon_tokyo, alt_tokyo, geoid_tokyo) = CoordinateConverter.WGS84ToTokyo(lat, lon, alt, geoid);
                        out_lonlath = new double[] { lon_tokyo, lat_tokyo, alt_tokyo, geoid_tokyo };
                        break;

                    // 平面直角座標系
                    default:
                        // Returns four values on success but only [lon, lat] on any fallback, so
                        // callers must check the length before reading heights.
                        out_lonlath = TransformToPlaneRectangular(coordinateString, lon, lat, alt, geoid);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"RtkProj4Class.Trans エラー: {ex.Message}", 0);
                // The error result has the same four values a WGS84 call would give; only the log
                // records the failure.
                out_lonlath = in_lonlath; // エラー時は元座標を返す
            }

            return out_lonlath;
        }
        
        #endregion

        #region 内部メソッド
        
        /// <summary>
        /// 平面直角座標系への変換 - 指定座標系に従って変換を行う
        /// </summary>
        /// <param name="coordinateString">座標系文字列（"系名:系番号"形式）</param>
        /// <param name="lon">経度</param>
        /// <param name="lat">緯度</param>
        /// <param name="alt">楕円体高</param>
        /// <param name="geoid">ジオイド高</param>
        /// <returns>変換後の座標 [X, Y, 楕円体高, ジオイド高]</returns>
        private static double[] TransformToPlaneRectangular(string coordinateString, double lon, double lat, 
                                                          double alt, double geoid)
        {
            // Every fallback returns this two-element array, so a failed plane conversion differs
            // from a success ([X, Y, alt, geoid]) by its length.
            var in_lonlath = new double[] { lon, lat }; // フォールバック用
            
            // AplLevelチェック：Level 0 では平面直角座標系変換をスキップ
            if (IxbeVoContext.AplLevel is < 1)
            {
                // The pattern is < 1 is false for null, so with no level provider the conversion
                // goes ahead; a provider returning 0 or less makes every plane request return
                // [lon, lat].
                return in_lonlath; // 変換せず緯度・経度を返す
            }

            // 座標系文字列から系番号を抽出（例: "JGD2024－B:19系" -> 19）
            string[] parts = coordinateString.Split(':');
            // Exactly one colon is required: "JGD2011:9系" splits into "JGD2011" and "9系", while a
            // string with no colon or with two colons falls back.
            if (parts.Length != 2) 
            {
                return in_lonlath; // フォールバック
            }

            string baseFrameSystem = parts[0].ToUpper();
            if (!ExtractPlaneSystemNumber(parts[1], out int systemNumber))
            {
                return in_lonlath; // フォールバック
            }

            // 系番号の範囲チェック（1-19）
            if (systemNumber < 1 || systemNumber > 19)
            {
                // Zones outside 1 to 19, such as "JGD2011:20系", are logged as unsupported and fall
                // back; these bounds match the keys of PlaneRectangularSystems.
                Log.Warn($"サポートされていない平面直角座標系: {systemNumber}", 0);
                return in_lonlath; // フォールバック
            }

            try
            {
                // 基本座標系に応じて適切な変換を実行
                double targetLat = lat;
                double targetLon = lon;
                double targetAlt = alt;
                double targetGeoid = geoid;
                // Only the TOKYO branch changes baseType; every other frame, including the JGD2024
                // ones, reaches ToPlaneRectangular as JGD2011.
                var baseType = CoordinateSystemType.JGD2011; // デフォルト、実際の変換で設定

                switch (baseFrameSystem)
                {
                    // Each branch moves the WGS84 point into the base frame, then recomputes
                    // height and geoid with GeoidCorrection at the converted position from the
                    // original alt and geoid: the 2024 model for JGD2024, B and BIV, the 2011
                    // model for JGD2011, JGD2000 and TOKYO.
                    case "JGD2024B":
                        var (lat_b, lon_b, alt_b, geoid_b) = CoordinateConverter.WGS84ToJGD2024B(lat, lon, alt, geoid);
                        targetLat = lat_b;
                        targetLon = lon_b;
                        (targetAlt, targetGeoid) = GeoidCorrection.CalculateHeightGeoid2024(targetLat, targetLon, alt, geoid);
                        break;

                    case "JGD2024BIV":
                        var (lat_biv, lon_biv, alt_biv, geoid_biv) = CoordinateConverter.JGD2024BToWGS84(lat, lon, alt, geoid);
                        targetLat = lat_biv;
                        targetLon = lon_biv;
                        (targetAlt, targetGeoid) = GeoidCorrection.CalculateHeightGeoid2024(targetLat, targetLon, alt, geoid);
                        break;

                    case "JGD2024":
                        var (lat_2024, lon_2024, alt_2024, geoid_2024) = CoordinateConverter.WGS84ToJGD2024(lat, lon, alt, geoid);
                        targetLat = lat_2024;
                        targetLon = lon_2024;
                        (targetAlt, targetGeoid) = GeoidCorrection.CalculateHeightGeoid2024(targetLat, targetLon, alt, geoid);
                        break;

                    case "JGD2011":
                        var (lat_2011, lon_2011, alt_2011, geoid_2011) = CoordinateConverter.WGS84ToJGD2011(lat, lon, alt, geoid);
                        targetLat = lat_2011;
                        targetLon = lon_2011;
                        (targetAlt, targetGeoid) = GeoidCorrection.CalculateHeightGeoid2011(targetLat, targetLon, alt, geoid);
                        break;

                    case "JGD2000":
                        var (lat_2000, lon_2000, alt_2000, geoid_2000) = CoordinateConverter.WGS84ToJGD2000(lat, lon, alt, geoid);
                        targetLat = lat_2000;
                        targetLon = lon_2000;
                        (targetAlt, targetGeoid) = GeoidCorrection.CalculateHeightGeoid2011(targetLat, targetLon, alt, geoid);
                        break;

                    case "TOKYO":
                        baseType = CoordinateSystemType.TOKYO;
                        var (lat_tokyo, lon_tokyo, alt_tokyo, geoid_tokyo) = CoordinateConverter.WGS84ToTokyo(lat, lon, alt, geoid);
                        targetLat = lat_tokyo;
                        targetLon = lon_tokyo;
                        (targetAlt, targetGeoid) = GeoidCorrection.CalculateHeightGeoid2011(
                            targetLat, targetLon, alt, geoid);
                        break;

                    // Any other base name, such as JGD2024C, JGD2024D, JGD2024BC or JGD2024BD, is
                    // converted as JGD2011 with the 2011 geoid model.
                    default:
                        var (lat_default, lon_default, alt_default, geoid_default) = CoordinateConverter.WGS84ToJGD2011(lat, lon, alt, geoid);
                        targetLat = lat_default;
                        targetLon = lon_default;
                        (targetAlt, targetGeoid) = GeoidCorrection.CalculateHeightGeoid2011(targetLat, targetLon, alt, geoid);
                        break;
                }

                // 平面直角座標系変換を実行
                var (planeX, planeY) = CoordinateConverter.ToPlaneRectangular(targetLat, targetLon, systemNumber, baseType);

                // 変換結果を検証してから返す（NaN を返さない）
                if (double.IsNaN(planeX) || double.IsNaN(planeY))
                {
                    // A NaN X or Y is logged and answered with [lon, lat] instead of being passed
                    // on.
                    Log.Error($"平面直角座標系変換失敗 ({coordinateString}): 変換不能な入力座標", 0);
                    return in_lonlath;
                }

                // Result order is [X, Y, height, geoid height], with X and Y straight from
                // ToPlaneRectangular.
                return new double[] { planeX, planeY, targetAlt, targetGeoid };
            }
            catch (Exception ex)
            {
                // Exceptions from the converters, the geoid model or the projection stop here and
                // give the two-value fallback, so they never reach the catch in Trans.
                Log.Error($"平面直角座標系変換エラー ({coordinateString}): {ex.Message}", 0);
                return in_lonlath; // エラー時はフォールバック
            }
        }

        /// <summary>
        /// 平面直角座標系番号を抽出（Javaの日本語文字列処理相当）
        /// </summary>
        /// <param name="planeSystemStr">平面直角座標系文字列</param>
        /// <param name="systemNumber">抽出された系番号</param>
        /// <returns>抽出成功可否</returns>
        private static bool ExtractPlaneSystemNumber(string planeSystemStr, out int systemNumber)
        {
            // Assigned first because an out parameter must be set even on the false returns.
            systemNumber = 0;
            if (string.IsNullOrEmpty(planeSystemStr))
                return false;

            // 「系」を除去して数値を取得
            string numberStr = planeSystemStr.Replace("系", "").Trim();
            // Every 系 is removed and whitespace trimmed before parsing: "19系" gives 19 and " 9 系"
            // gives 9, while a Roman-numeral form such as "IX系" fails and the caller falls back.
            return int.TryParse(numberStr, out systemNumber);
        }

        #endregion

        #region 補助メソッド

        /// <summary>
        /// サポートされている座標系かどうかをチェック
        /// </summary>
        /// <param name="coordinateString">座標系文字列</param>
        /// <returns>サポート状況</returns>
        public static bool IsSupported(string coordinateString)
        {
            // 基本的な座標系
            var basicSystems = new[] { "WGS84", "JGD2024B", "JGD2024BIV", "JGD2024", "JGD2011", "JGD2000", "TOKYO" };
            
            // coordinateString must not be null. This is a substring match on the upper-cased
            // name, so "JGD2024C" passes because it contains "JGD2024", and "jgd2011:9系" passes
            // here too.
            if (basicSystems.Any(s => coordinateString.ToUpper().Contains(s)))
                return true;

            // 平面直角座標系形式のチェック（例: "JGD2024－B:19系"）
            if (coordinateString.Contains(":") && coordinateString.Contains("系"))
                return true;

            // Reached only when no listed name is contained and the string lacks a colon or 系;
            // strings with both pass even if their zone number would not parse.
            return false;
        }
        
        #endregion

        #region 距離計算メソッド

        /// <summary>
        /// 測地線距離計算
        /// </summary>
        /// <param name="lat1">緯度1</param>
        /// <param name="lng1">経度1</param>
        /// <param name="lat2">緯度2</param>
        /// <param name="lng2">経度2</param>
        /// <returns>距離（メートル）</returns>
        public static double geoDistance(double lat1, double lng1, double lat2, double lng2)
        {
            // Points closer than 0.00001° in both latitude and longitude (about 1.1 m of latitude)
            // return 0; identical points would otherwise give a central angle of 0 and the last
            // term would divide 0 by 0, giving NaN.
            if (Math.Abs(lat1 - lat2) < 0.00001 && Math.Abs(lng1 - lng2) < 0.00001)
            {
                return 0;
            }

            // Degrees to radians, since the formula below works only in radians.
            lat1 = lat1 * Math.PI / 180f;
            lng1 = lng1 * Math.PI / 180f;
            lat2 = lat2 * Math.PI / 180f;
            lng2 = lng2 * Math.PI / 180f;

            // a and b act as the semi-major and semi-minor axes; f = (a - b) / a is the
            // flattening, about 1/298.25 with these values.
            const double a = 6378140.0;
            const double b = 6356755.0;
            double f = (a - b) / a;

            // p1 and p2 are reduced latitudes, tan p = (b/a) tan φ, which place both points on a
            // sphere of radius a.
            double p1 = Math.Atan(b / a * Math.Tan(lat1));
            double p2 = Math.Atan(b / a * Math.Tan(lat2));
            // The variable centralAngle holds the central angle between the points on that
            // sphere, from the spherical law of cosines.
            var centralAngle = Math.Acos(Math.Sin(p1) * Math.Sin(p2) + Math.Cos(p1) * Math.Cos(p2) * Math.Cos(lng1 - lng2));
            // The variable flatteningCorrection holds a flattening correction: f/8 times a
            // difference of two terms built from the central angle and the sum and difference of
            // sin p1 and sin p2.
            var flatteningCorrection = f / 8 * ((Math.Sin(centralAngle) - centralAngle) * Math.Pow(Math.Sin(p1) + Math.Sin(p2), 2) / Math.Pow(Math.Cos(centralAngle / 2), 2) - (Math.Sin(centralAngle) + centralAngle) * Math.Pow(Math.Sin(p1) - Math.Sin(p2), 2) / Math.Pow(Math.Sin(centralAngle / 2), 2));
            // Distance in metres is a times (central angle + correction); a central angle of 0.001
            // rad gives about 6378 m before correction.
            return a * (centralAngle + flatteningCorrection);
        }

        /// <summary>
        /// 1秒距離を計算
        /// </summary>
        /// <param name="lat1">緯度</param>
        /// <param name="lng1">経度</param>
        /// <returns>(1秒の緯度距離, 1秒の経度距離)[メートル単位]</returns>
        public static (double latDistance, double lonDistance) get1SecDistance(double lat1, double lng1)
        {
            // 1/3600 degree is one arc-second, about 0.000278°, well above the 0.00001° cut-off in
            // geoDistance, so neither call returns the early zero.
            double lat2 = lat1 + (1.0 / 3600.0); // 1秒増加
            double lng2 = lng1; // 経度が変わらない
            // A one-second step north gives the north-south length, about 31 m at any latitude.
            double latDistance = geoDistance(lat1, lng1, lat2, lng2);

            lat2 = lat1;
            lng2 = lng1 + (1.0 / 3600.0); // 1秒増加
            // A one-second step east gives the east-west length, which shrinks with latitude:
            // about 25 m at 35°.
            double lonDistance = geoDistance(lat1, lng1, lat2, lng2);

            return (latDistance, lonDistance);
        }

        #endregion
    }
}
