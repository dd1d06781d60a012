/*
 * Mesh-code helpers for the national grid: they turn latitude and longitude into 8-digit codes,
 * find the southwest corner of a code, find neighbouring codes, compute a point's fractional
 * position in a cell, and bilinearly interpolate. The first two digits index 40-minute latitude
 * bands and the next two index whole degrees east of 100 degrees. The 5th and 6th digits split
 * each block 8 ways, and the last two split each of those 10 ways. All methods are pure and
 * stateless.
 */
namespace IxbeVo.Converter;

/// <summary>
/// 5次メッシュコード計算ユーティリティクラス
/// </summary>
public static class MeshCodeUtility
{
    /// <summary>
    /// メッシュ情報
    /// </summary>
    public class MeshInfo
    {
        /// <summary>メッシュコード（8桁）</summary>
        public required string PrimaryMeshCode { get; set; }
        /// <summary>セル内の経度方向の相対位置（0-1）</summary>
        public double U { get; set; }
        /// <summary>セル内の緯度方向の相対位置（0-1）</summary>
        public double V { get; set; }
    }
    /// <summary>
    /// 緯度経度から8桁メッシュコードを計算
    /// </summary>
    public static string LatLonToMeshCode(double lat, double lon)
    {
        // 緯度経度から8桁の3次メッシュコードを計算
        var first2 = (int)(lat * 1.5);           // 最初の2桁：緯度 × 1.5
        // Casting to int truncates toward zero. For the longitudes 100 to 180 that the digits
        // assume, this is the floor.
        var second2 = (int)lon - 100;            // 次の2桁：lon - 100
        var remainingLat = lat * 1.5 - first2;   // 残り緯度
        var remainingLon = lon - 100 - second2;  // 残り経度
        // Each of the 8 latitude steps is one eighth of a 40-minute band, or 5 minutes. Each of
        // the 8 longitude steps is one eighth of a degree, or 7.5 minutes.
        var fifth = (int)(remainingLat * 8);     // 5桁目：8等分
        var sixth = (int)(remainingLon * 8);     // 6桁目：8等分
        var remainingLat2 = (remainingLat * 8) - fifth;
        var remainingLon2 = (remainingLon * 8) - sixth;
        // The last split is into tenths: 30 seconds of latitude and 45 seconds of longitude.
        var seventh = (int)(remainingLat2 * 10);  // 7桁目：10等分
        var eighth = (int)(remainingLon2 * 10);   // 8桁目：10等分

        // For example, lat 35.75 and lon 139.8125 give 53, 39, 5, 6, 0 and 5, so the code is
        // "53395605". Single digits are not padded, so the format assumes each digit stays below
        // 10.
        return $"{first2:D2}{second2:D2}{fifth}{sixth}{seventh}{eighth}";
    }

    /// <summary>
    /// メッシュコードから緯度経度を計算（メッシュの南西角）
    /// </summary>
    public static (double lat, double lon) MeshCodeToLatLon(string meshCode)
    {
        if (meshCode.Length < 8) return (0, 0);

        var first2 = int.Parse(meshCode.Substring(0, 2));
        var second2 = int.Parse(meshCode.Substring(2, 2));
        var fifth = int.Parse(meshCode.Substring(4, 1));
        var sixth = int.Parse(meshCode.Substring(5, 1));
        var seventh = int.Parse(meshCode.Substring(6, 1));
        var eighth = int.Parse(meshCode.Substring(7, 1));

        // This is the inverse of LatLonToMeshCode, down to the cell corner. "53395605" maps back
        // to 35.75 and 139.8125.
        var lat = first2 * 2.0 / 3.0 + fifth * 5.0 / 60.0 + seventh * 30.0 / 3600.0;
        var lon = 100 + second2 + sixth * 7.5 / 60.0 + eighth * 45.0 / 3600.0;

        return (lat, lon);
    }

    /// <summary>
    /// メッシュの4隅メッシュコードを取得
    /// </summary>
    public static (string LB, string RB, string LT, string RT) GetAdjacentMeshCodes(string meshCode)
    {
        var first2 = int.Parse(meshCode.Substring(0, 2));
        var second2 = int.Parse(meshCode.Substring(2, 2));
        var third1 = int.Parse(meshCode.Substring(4, 1));
        var fourth1 = int.Parse(meshCode.Substring(5, 1));
        var fifth1 = int.Parse(meshCode.Substring(6, 1));
        var sixth1 = int.Parse(meshCode.Substring(7, 1));
        var meshLB = meshCode;

        // 経度方向（東）の隣接メッシュ
        var (sixthEast, fourthEast, second2East) = CarryUp(sixth1 + 1, fourth1, second2);
        var meshRB = $"{first2:D2}{second2East:D2}{third1}{fourthEast}{fifth1}{sixthEast}";

        // 緯度方向（北）の隣接メッシュ
        var (fifthNorth, thirdNorth, first2North) = CarryUp(fifth1 + 1, third1, first2);
        var meshLT = $"{first2North:D2}{second2:D2}{thirdNorth}{fourth1}{fifthNorth}{sixth1}";
        var meshRT = $"{first2North:D2}{second2East:D2}{thirdNorth}{fourthEast}{fifthNorth}{sixthEast}";
        return (meshLB, meshRB, meshLT, meshRT);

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
    /// メッシュ内での相対位置を計算（0.0 ~ 1.0）
    /// </summary>
    public static (double dlat, double dlon) GetRelativePosition(double lat, double lon, string meshCode)
    {
        // メッシュの南西角の座標を計算
        var (meshLat, meshLon) = MeshCodeToLatLon(meshCode);

        // 正規化相対位置を計算 (0.0 ~ 1.0)
        const double MESH_SIZE_LAT = 30.0 / 3600.0;
        const double MESH_SIZE_LON = 45.0 / 3600.0;
        // This uses the 30 by 45 second sub-cell, so values run from 0 to 1 only when meshCode is
        // the cell containing the point.
        var lat_dlat = (lat - meshLat) / MESH_SIZE_LAT;
        var lon_dlon = (lon - meshLon) / MESH_SIZE_LON;

        return (lat_dlat, lon_dlon);
    }

    /// <summary>
    /// 双一次補間で補正値を計算
    /// </summary>
    /// <param name="v00">左下</param>
    /// <param name="v10">左上</param>
    /// <param name="v01">右下</param>
    /// <param name="v11">右上</param>
    /// <param name="s">北向き方向の相対位置</param>
    /// <param name="t">東向き方向の相対位置</param>
    public static double BilinearInterpolation(double v00, double v10, double v01, double v11, double s, double t)
    {
        // s blends the southwest value toward the northwest value along the west edge, and the
        // same blend runs along the east edge. t then blends west to east. With corners 0, 2, 4, 6
        // and s = t = 0.5, this gives v0 = 1, v1 = 5 and a result of 3.
        var v0 = v00 + (v10 - v00) * s;  // 左辺を補間
        var v1 = v01 + (v11 - v01) * s;  // 右辺を補間
        return v0 + (v1 - v0) * t;       // 最終的な値を補間
    }

    /// <summary>
    /// 2次メッシュの4隅メッシュコードを取得（外挿時に使用）
    /// </summary>
    public static (string LB, string RB, string LT, string RT)
        GetAdjacentSecondaryMeshCodes(string meshCode)
    {
        if (meshCode.Length < 6)
        {
            // A code shorter than six characters comes back as all four corners unchanged.
            return (meshCode, meshCode, meshCode, meshCode); // 不正な場合は元のコードを返す
        }

        var mesh6 = meshCode.Substring(0, 6);
        var first2 = int.Parse(mesh6.Substring(0, 2));
        var second2 = int.Parse(mesh6.Substring(2, 2));
        var third1 = int.Parse(mesh6.Substring(4, 1));
        var fourth1 = int.Parse(mesh6.Substring(5, 1));
        // Only the 6-digit prefix is kept, and "00" is appended so each corner names the southwest
        // sub-cell of its block.
        var meshLB = mesh6 + "00";
        var fourthDigitRT = fourth1 + 1;
        var second2RT = second2;

        // 繰り上がり
        if (fourthDigitRT >= 8)
        {
            fourthDigitRT = 0;
            second2RT = second2 + 1;
        }

        var meshRB = $"{first2:D2}{second2RT:D2}{third1}{fourthDigitRT}00";
        var thirdDigitRB = third1 + 1;
        var first2RB = first2;

        // 繰り上がり
        if (thirdDigitRB >= 8)
        {
            thirdDigitRB = 0;
            first2RB = first2 + 1;
        }

        var meshLT = $"{first2RB:D2}{second2:D2}{thirdDigitRB}{fourth1}00";
        var meshRT = $"{first2RB:D2}{second2RT:D2}{thirdDigitRB}{fourthDigitRT}00";
        return (meshLB, meshRB, meshLT, meshRT);
    }

    /// <summary>
    /// 2次メッシュ南西角からの相対位置を計算
    /// </summary>
    public static (double dlat, double dlon) GetRelativePositionForSecondaryMesh(
        double lat, double lon, string meshCode)
    {
        // 2次メッシュの南西角の座標を計算
        var mesh6 = meshCode.Length >= 6 ? meshCode.Substring(0, 6) : meshCode;
        var first2 = int.Parse(mesh6.Substring(0, 2));
        var second2 = int.Parse(mesh6.Substring(2, 2));
        var third1 = int.Parse(mesh6.Substring(4, 1));
        var fourth1 = int.Parse(mesh6.Substring(5, 1));

        // 2次メッシュは緯度5分×経度7.5分
        var meshLat = first2 * 2.0 / 3.0 + third1 * 5.0 / 60.0;
        var meshLon = 100 + second2 + fourth1 * 7.5 / 60.0;
        const double MESH_SIZE_LAT = 5.0 / 60.0;   // 5分間
        const double MESH_SIZE_LON = 7.5 / 60.0;   // 7.5分間

        // 南西角からの相対位置を計算
        var relativeLat = (lat - meshLat) / MESH_SIZE_LAT;
        var relativeLon = (lon - meshLon) / MESH_SIZE_LON;
        return (relativeLat, relativeLon);
    }

    /// <summary>
    /// 5次メッシュコードを計算
    /// </summary>
    public static MeshInfo? ComputeMeshCode(double lat, double lon)
    {
        // 範囲チェック
        if (lat < 0 || lat >= 66.66666667 || lon < 100 || lon >= 180)
            return null;

        // 第1次区画（40分×1度）- 8桁の前半4桁
        int primaryLatIndex = (int)(lat * 60 / 40);     // 40分単位
        int primaryLonIndex = (int)(lon - 100);         // 1度単位

        // 第2次区画（5分×7.5分）- セル内位置計算
        double remainingLat = lat * 60 - primaryLatIndex * 40;
        double remainingLon = lon - (100 + primaryLonIndex);

        int secondaryLatIndex = (int)(remainingLat / 5);        // 5分単位
        int secondaryLonIndex = (int)(remainingLon * 60 / 7.5);

        // さらに細分化して、セル内相対位置を計算
        double remainingLatFor5th = remainingLat - secondaryLatIndex * 5;
        double remainingLonFor5th = remainingLon * 60 - secondaryLonIndex * 7.5;

        int fifthLatIndex = (int)(remainingLatFor5th * 60 / 30);    // 30秒単位
        // For lat 35.75 and lon 139.8125, there are 0 minutes of latitude left, giving 0, and 3.75
        // minutes of longitude left (225 seconds), giving 5. The code is "53395605", as in
        // LatLonToMeshCode.
        int fifthLonIndex = (int)(remainingLonFor5th * 60 / 45);

        // メッシュコード（8桁）
        string fifthMeshCode = $"{primaryLatIndex:D2}{primaryLonIndex:D2}" +
                              $"{secondaryLatIndex}{secondaryLonIndex}" +
                              $"{fifthLatIndex}{fifthLonIndex}";

        // セル内相対位置を計算（0-1の範囲で正規化）
        double u = (remainingLonFor5th * 60 - fifthLonIndex * 45) / 45;
        double v = (remainingLatFor5th * 60 - fifthLatIndex * 30) / 30;

        return new MeshInfo { PrimaryMeshCode = fifthMeshCode, U = u, V = v };
    }
}
