/*
 * Holds one point's conversion result: the source record, WGS84 values, per-output results aligned
 * with OutputRefs, and its CCQ.
 */
using System.Linq;

namespace GeoConverterJP.Formats;

/// <summary>
/// 1点分の変換結果。
/// </summary>
public sealed class ConvertedPoint
{
    public GeoPointRecord Source { get; set; }

    public double? Wgs84Lat { get; set; }
    public double? Wgs84Lon { get; set; }
    public double? Wgs84Height { get; set; }
    public double? Wgs84GeoidHeight { get; set; }

    /// <summary>出力座標系ごとの変換結果（<see cref="ConversionResultSet.OutputRefs"/> と同じ並び）。</summary>
    public List<CoordinateValue> Results { get; set; } = new();

    public Ccq Ccq { get; set; } = Ccq.Zero;

    public ConvertedPoint(GeoPointRecord source)
    {
        Source = source;
    }

    /// <summary>
    /// The new Results list holds the same CoordinateValue records, which are immutable. Source is
    /// shared, not copied.
    /// </summary>
    public ConvertedPoint Clone() => new ConvertedPoint(Source)
    {
        Wgs84Lat = Wgs84Lat,
        Wgs84Lon = Wgs84Lon,
        Wgs84Height = Wgs84Height,
        Wgs84GeoidHeight = Wgs84GeoidHeight,
        Results = Results.ToList(),
        Ccq = Ccq,
    };
}
