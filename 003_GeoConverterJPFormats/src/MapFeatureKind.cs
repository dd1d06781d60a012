/*
 * Lists the three basic shapes a map feature can take: point, line and polygon.
 */
namespace GeoConverterJP.Formats;

public enum MapFeatureKind
{
    Point,
    Line,
    Polygon
}
