/*
 * Lists the geometry shapes a feature can take, with single and multi forms of points, lines and
 * polygons.
 */
namespace GeoConverterJP.Formats;

public enum GeometryKind
{
    Point,
    MultiPoint,
    Line,
    MultiLine,
    Polygon,
    MultiPolygon
}
