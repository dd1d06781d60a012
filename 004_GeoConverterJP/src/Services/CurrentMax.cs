namespace GeoConverterJP.Services;

/// <summary>
/// 今期座標の補正（jgd2024c・jgd2024d）の格子点の中の最大。水平（東・北・大きさ・上下）と、
/// 上下の絶対値の最大（VMesh 以降）を別々の格子点で持つ。位置は度、補正量はメートル。
/// </summary>
public sealed record CurrentMax(string Id, string Label, DataVersion? Version,
    string Mesh, double Lat, double Lon, double East, double North, double Horizontal, double Up,
    string VMesh, double VLat, double VLon, double VUp, int Points)
{
    /// <summary>水平の補正の向き（真北から右回りの度、0 以上 360 未満）。</summary>
    public double Azimuth => (Math.Atan2(East, North) * 180.0 / Math.PI + 360.0) % 360.0;
}
