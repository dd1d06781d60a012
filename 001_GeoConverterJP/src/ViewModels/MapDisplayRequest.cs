using GeoConverterJP.Formats;

namespace GeoConverterJP.ViewModels;

/// <summary>
/// マップ表示要求。WGS84 座標、出力座標とその参照系 (<paramref name="TargetRef"/>)、入力座標 (<paramref name="Input"/>) をまとめる。
/// </summary>
public sealed record MapDisplayRequest(MapCoordinate Wgs84, MapCoordinate Target, CoordRef TargetRef, MapCoordinate Input);
