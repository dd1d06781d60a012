/*
 * Gives each MapFeatureKind a Japanese display label. AllCases fixes the kind order that
 * MapThinning uses when it assigns draw quotas; any other value throws in Label.
 */
using System.Collections.Generic;

namespace GeoConverterJP.Formats;

/// <summary>表示名・全ケース</summary>
public static class MapFeatureKindExtensions
{
    public static string Label(this MapFeatureKind k) => k switch
    {
        MapFeatureKind.Point => "点",
        MapFeatureKind.Line => "線",
        MapFeatureKind.Polygon => "面",
        _ => throw new ArgumentOutOfRangeException(nameof(k)),
    };

    public static readonly IReadOnlyList<MapFeatureKind> AllCases = [MapFeatureKind.Point, MapFeatureKind.Line, MapFeatureKind.Polygon];
}
