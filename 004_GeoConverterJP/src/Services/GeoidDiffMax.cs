namespace GeoConverterJP.Services;

/// <summary>
/// ジオイド高の差（2024 − 2011）の最大と最小。位置は度、ジオイド高と差はメートル、
/// Points は両方のモデルに値のあった格子点の数。
/// </summary>
public sealed record GeoidDiffMax(
    double MaxLat, double MaxLon, double MaxDiff, double MaxG11, double MaxG24,
    double MinLat, double MinLon, double MinDiff, double MinG11, double MinG24,
    int Points, DataVersion? V2011, DataVersion? V2024);
