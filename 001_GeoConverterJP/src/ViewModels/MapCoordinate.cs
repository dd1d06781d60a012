using System.Diagnostics.CodeAnalysis;
using GeoConverterJP.Formats;

namespace GeoConverterJP.ViewModels;

/// <summary>
/// 座標値と出力参照系。値が null の場合は未入力を表す。
/// </summary>
/// <param name="ZoneNumber">平面直角座標系の場合は系番号（1-19）。そうでなければ 0。</param>
public sealed record MapCoordinate(
    CoordRef Ref,
    double? Latitude,
    double? Longitude,
    double? X,
    double? Y,
    double? Height,
    double? GeoidHeight,
    int ZoneNumber = 0)
{
    /// <summary>緯度・経度が有限な値を持つか。</summary>
    [MemberNotNullWhen(true, nameof(Latitude), nameof(Longitude))]
    public bool HasPosition => Latitude is { } lat && Longitude is { } lon && double.IsFinite(lat) && double.IsFinite(lon);
}
