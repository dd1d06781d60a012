using GeoConverterJP.Formats;

namespace GeoConverterJP.Services;

/// <summary>変換明細に渡す 1 変換の入出力</summary>
public sealed record ConversionDetailInput(
    CoordRef InputRef, CoordRef TargetRef,
    double InputLat, double InputLon,
    double? InputX, double? InputY,
    double Wgs84Lat, double Wgs84Lon,       // WGS84基準経緯度
    double OutputLat, double OutputLon,
    double? OutputX, double? OutputY,
    int ResolvedZone,
    double? OrthometricHeight);
