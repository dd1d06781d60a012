/*
 * Converts between degrees, spherical web Mercator metres on radius R, and XYZ tile indices at
 * zoom z, where each level has 2^z tiles per side. Tile finds the tile containing a point, Bounds
 * gives the degree rectangle of a tile, TmsY flips rows to a bottom-left origin, and PixelMeters
 * gives the ground size of one pixel.
 */
namespace GeoConverterJP.Formats;

/// <summary>
/// タイル座標系の計算。参照面にする標準タイルは、世界の地図を
/// 2^z 分割したタイル列を複数の縮小レベルでつないだ正方形のタイル画像群（Web メルカトル /
/// Google Maps / OpenStreetMap 等で広く使われる XYZ 座標系）。
/// メルカトル座標の原点は赤道と本初子午線の交点、正は北・東方向。
/// </summary>
public static class TileMath
{
    /// <summary>計算の基礎になる地球の半径（メートル。WGS84 長半径）。</summary>
    public const double R = 6378137.0;

    /// <summary>地理座標（度）→ メルカトル投影した座標（メートル）。</summary>
    public static (double X, double Y) Mercator(double lat, double lon) =>
        (lon * Math.PI / 180.0 * R,
         Math.Log(Math.Tan(Math.PI / 4.0 + lat * Math.PI / 360.0)) * R);

    /// <summary>メルカトル投影した座標（メートル）→ 地理座標（緯度・経度、度）。</summary>
    public static (double Lat, double Lon) LatLon(double x, double y) =>
        (((2.0 * Math.Atan(Math.Exp(y / R)) - Math.PI / 2.0) * 180.0 / Math.PI), x / R * 180.0 / Math.PI);

    /// <summary>緯度・経度（度）を含むタイルの列番号・行番号（XYZ 方式、左上原点）。</summary>
    public static (int X, int Y) Tile(double lat, double lon, int z)
    {
        // n is the number of tiles per axis; for z = 1, n = 2 and lon 0 gives column
        // floor(180/360×2) = 1.
        double n = Math.Pow(2.0, z);
        int tx = (int)Math.Floor((lon + 180.0) / 360.0 * n);
        double latR = lat * Math.PI / 180.0;
        // At lat 0, tan 0 + 1/cos 0 = 1 and its log is 0, so for z = 1 the row is floor(1/2×2) =
        // 1. Rows count southward from the top.
        int ty = (int)Math.Floor((1.0 - Math.Log(Math.Tan(latR) + 1.0 / Math.Cos(latR)) / Math.PI) / 2.0 * n);
        return (tx, ty);
    }

    /// <summary>タイルの範囲（度）。<c>LatMin, LonMin, LatMax, LonMax</c>。
    /// 列番号から経度、行番号から緯度を計算する。</summary>
    public static (double LatMin, double LonMin, double LatMax, double LonMax) Bounds(int x, int y, int z)
    {
        double n = Math.Pow(2.0, z);
        double west = x / n * 360.0 - 180.0;                             // 経度: lon(x) = x/n*360-180
        double east = (x + 1) / n * 360.0 - 180.0;
        // The north edge comes from row y and the south edge from y+1, because row numbers grow
        // toward the south.
        double north = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * y / n))) * 180.0 / Math.PI;       // 緯度: lat(y) = atan(sinh(π(1−2y/n)))
        double south = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * (y + 1) / n))) * 180.0 / Math.PI;
        // Returned in the order south, west, north, east, matching LatMin, LonMin, LatMax, LonMax.
        return (south, west, north, east);
    }

    /// <summary>XYZ 方式の行番号を TMS 方式（左下原点）の行番号に読み替える。
    /// 列番号と縮小レベルはそのまま。</summary>
    public static int TmsY(int y, int z) => (int)Math.Pow(2.0, z) - 1 - y;

    /// <summary>あるレベルで画素 1 個分の地上距離（メートル単位の赤道上
    /// の距離を、緯度での緯線長で調整した値）。</summary>
    public static double PixelMeters(double lat, int z, int tilePx = 256)
{
        // 地球周長(赤道 40075016 m) を 2^z*tilePx で割った赤道上の距離を、緯度での緯線長で調整。
        double eq = 2 * Math.PI * R / (Math.Pow(2.0, z) * tilePx);
        // At z = 0 with 256-pixel tiles a pixel is about 156543 m at the equator, and half of that
        // at 60° because cos 60° = 0.5.
        return eq * Math.Cos(lat * Math.PI / 180.0);
    }
}
