namespace GeoConverterJP.Formats;

/// <summary>幾何学的計算。</summary>
public static class GeoMath
{
    /// <summary>緯度・経度が有効な地理座標（緯度 ±90°・経度 ±180°）か。</summary>
    public static bool IsValidGeographic(double lat, double lon) =>
        double.IsFinite(lat) && double.IsFinite(lon) && Math.Abs(lat) <= 90.0 && Math.Abs(lon) <= 180.0;
}
