/*
 * Turns conversion results or plain feature sets into one record per feature for a before/after
 * map, placing every shape in latitude/longitude and giving each vertex a label. The constructors
 * differ only in where the output shapes come from: one shape per output reference, a single WGS84
 * shape, or a second feature set matched by position. All of them go through Shape, which walks a
 * geometry with a converter that returns null for points to skip. KindOf sorts each feature into
 * point, line or polygon.
 */
using System.Globalization;

namespace GeoConverterJP.Formats;

/// <summary>
/// Vertices and VertexTexts are parallel lists that Shape fills in the same order, so the text at
/// index i labels the vertex at index i.
/// </summary>
public sealed class MapShape
{
    public List<(double X, double Y)> Points { get; set; } = new();   // 点・多点
    public List<List<(double X, double Y)>> Lines { get; set; } = new(); // 線
    /// <summary>
    /// Shape keeps only polygons whose converted outer ring has at least three points; holes are
    /// kept whatever their size.
    /// </summary>
    public List<(List<(double, double)> Outer, List<List<(double, double)>> Holes)> Polygons { get; set; } = new();
    /// <summary>
    /// Shape sets this from every vertex it accepted, via GeoBox.From.
    /// </summary>
    public GeoBox? Box { get; set; }
    /// <summary>図に描いた頂点（緯度経度）。</summary>
    public List<(double X, double Y)> Vertices { get; } = [];
    /// <summary>頂点ラベル（座標の表記）。</summary>
    public List<string> VertexTexts { get; } = [];
}

public sealed class ConversionMapRecord
{
    /// <summary>
    /// 1-based position in the source feature list; every feature gets a record, even one whose
    /// points were all skipped.
    /// </summary>
    public int Number { get; init; }
    public MapFeatureKind Kind { get; init; }
    public string Name { get; init; } = "";
    public MapShape Input { get; init; } = new();
    /// <summary>
    /// Holds one shape per entry of OutputRefs, in the same order; it stays empty for input-only
    /// maps.
    /// </summary>
    public List<MapShape> Outputs { get; init; } = new();
}

public sealed class ConversionMapData
{
    public CoordRef InputRef { get; private set; } = CoordRef.Wgs84;
    public List<CoordRef> OutputRefs { get; private set; } = new();
    public List<ConversionMapRecord> Records { get; } = new();
    public int OutputIndex { get; set; }
    public bool IsEmpty => Records.Count == 0;

    public int Count(MapFeatureKind kind) =>
        Records.Count(r => r.Kind == kind);

    /// <summary>変換結果から、変換前（入力）と変換後（各出力基準、または WGS84）の図を作る。</summary>
    public ConversionMapData(ConversionResultSet rs, bool wgs84Output = false)
    {
        InputRef = rs.InputRef;
        // With wgs84Output, OutputRefs becomes one WGS84 entry, so each record also gets exactly
        // one output shape and the two stay aligned.
        OutputRefs = wgs84Output ? [CoordRef.Wgs84] : [.. rs.OutputRefs];
        var inRef = rs.InputRef;
        for (int i = 0; i < rs.Features.Count; i++)
        {
            var f = rs.Features[i];
            var kind = KindOf(f.Geometry.Kind);
            // An empty own name falls back to the representative's source name, and to "" when
            // there is no representative.
            string name = f.Source.Name.Length == 0 ? (f.Representative?.Source.Name ?? "") : f.Source.Name;
            // The input shape is built from v.Source read in the input reference, so it shows the
            // coordinates before conversion.
            var inShape = Shape(f.Geometry, v => InputLatLon(v.Source, inRef));
            var outShapes = new List<MapShape>();
            if (wgs84Output)
            {
                outShapes.Add(Shape(f.Geometry, Wgs84LatLon));
            }
            else
            {
                for (int k = 0; k < rs.OutputRefs.Count; k++)
                {
                    // A for-loop variable is shared across iterations, so kk gives each lambda its
                    // own copy of the output index.
                    int kk = k;
                    outShapes.Add(Shape(f.Geometry, v => OutputLatLon(v, kk)));
                }
            }
            Records.Add(new ConversionMapRecord { Number = i + 1, Name = name, Kind = kind, Input = inShape, Outputs = outShapes });
        }
    }

    /// <summary>入力図に、別の出力図（同じ構造を別基準で表したもの）を重ねる。
    /// 要素数が同じときだけ、番号順に対応付けて出力図として加える。</summary>
    public ConversionMapData(GeoFeatureSet input, CoordRef inRef, GeoFeatureSet output, CoordRef outRef) : this(input, inRef)
    {
        // When the feature counts differ, the output set is ignored, OutputRefs stays empty and
        // every record keeps an empty Outputs list.
        if (output.Features.Count != input.Features.Count) return;
        OutputRefs = [outRef];
        for (int i = 0; i < Records.Count; i++)
        {
            // Features are paired by index; the output points are read as raw coordinates in
            // outRef, the same way input points are read.
            Records[i].Outputs.Add(Shape(output.Features[i].Geometry, p => InputLatLon(p, outRef)));
        }
    }

    public ConversionMapData(GeoFeatureSet featureSet, CoordRef inRef)
    {
        InputRef = inRef;
        for (int i = 0; i < featureSet.Features.Count; i++)
        {
            var f = featureSet.Features[i];
            MapFeatureKind kind = KindOf(f.Geometry.Kind);
            var inShape = Shape(f.Geometry, p => InputLatLon(p, inRef));
            Records.Add(new ConversionMapRecord { Number = i + 1, Name = f.Name, Kind = kind, Input = inShape, Outputs = new List<MapShape>() });
        }
    }

    /// <summary>
    /// Every kind other than the point and line kinds counts as a polygon.
    /// </summary>
    private static MapFeatureKind KindOf(GeometryKind k) => k switch
    {
        GeometryKind.Point or GeometryKind.MultiPoint => MapFeatureKind.Point,
        GeometryKind.Line or GeometryKind.MultiLine => MapFeatureKind.Line,
        _ => MapFeatureKind.Polygon
    };

    /// <summary>
    /// ConvertList converts one point list, drops points for which f returns null, and as a side
    /// effect appends each kept point to s.Vertices and s.VertexTexts. Vertex order therefore
    /// follows the geometry's point, line and ring order.
    /// </summary>
    private static MapShape Shape<T>(Geometry<T> g, Func<T, ((double Lat, double Lon) Pos, string Text)?> f)
    {
        var s = new MapShape();
        List<(double, double)> ConvertList(IEnumerable<T> list)
        {
            var out_ = new List<(double, double)>();
            foreach (var p in list)
            {
                var r = f(p);
                if (r == null) continue;
                s.Vertices.Add(r.Value.Pos);
                s.VertexTexts.Add(r.Value.Text);
                out_.Add(r.Value.Pos);
            }
            return out_;
        }

        switch (g.Kind)
        {
            case GeometryKind.Point or GeometryKind.MultiPoint:
                s.Points = ConvertList(g.Points);
                break;
            case GeometryKind.Line:
                s.Lines = [ConvertList(g.Points)];
                break;
            case GeometryKind.MultiLine:
                s.Lines = g.Lines.Select(ConvertList).ToList();
                break;
            default:
                s.Polygons = g.Polygons.Select(r => (ConvertList(r.Outer), r.Holes.Select(ConvertList).ToList())).ToList();
                break;
        }
        // Filtering happens after conversion: a three-point line with two skipped points keeps one
        // point and is removed here.
        s.Lines = s.Lines.Where(l => l.Count >= 2).ToList();
        s.Polygons = s.Polygons.Where(p => p.Outer.Count >= 3).ToList();
        s.Box = GeoBox.From(s.Vertices);
        return s;
    }

    /// <summary>入力側の値を図の配置用の緯度経度と表示文字列に直す。地理座標は度のまま、
    /// 平面直角・UTM は投影の逆演算で地理座標に直し、表記は投影座標にする。
    /// 有限でない値・範囲外・その他の座標系は null。</summary>
    public static ((double Lat, double Lon) Pos, string Text)? InputLatLon(GeoPointRecord p, CoordRef r)
    {
        // Returns null when the reference yields no pair or either value is NaN or infinite.
        if (p.InputPair(r) is not (var cx, var cy) || !double.IsFinite(cx) || !double.IsFinite(cy)) return null;
        switch (r.Zone.Kind)
        {
            case ZoneKind.Geographic:
                // 度のまま（緯度経度）。
                if (!GeoMath.IsValidGeographic(cx, cy)) return null;
                // For geographic references the pair is taken as (latitude, longitude) and must
                // lie within ±90° and ±180°.
                return ((cx, cy), LatLonText(cx, cy));
            // The when clause both projects and tests the result: a null from ToGeodetic falls
            // through to default and returns null. The position is geodetic, while the label keeps
            // the projected X/Y.
            case ZoneKind.Jp
                when GaussKrugerProjection.ToGeodetic(cx, cy, r.Zone.Number, r.Ellipsoid) is (var glat, var glon):
                return ((glat, glon), XyText(cx, cy));
            case ZoneKind.Utm
                when UtmProjection.ToGeodetic(cx, cy, r.Zone.Number, r.Ellipsoid) is (var ulat, var ulon):
                return ((ulat, ulon), XyText(cx, cy));
            default:
                return null;
        }
    }

    /// <summary>変換点の WGS84 緯度経度を出す。値がない・有限でないときは null。</summary>
    public static ((double Lat, double Lon) Pos, string Text)? Wgs84LatLon(ConvertedPoint v)
    {
        if (v.Wgs84Lat is not double lat || v.Wgs84Lon is not double lon || !double.IsFinite(lat) || !double.IsFinite(lon))
            return null;
        return ((lat, lon), LatLonText(lat, lon));
    }

    /// <summary>出力基準 k の結果の緯度経度を出す。投影座標（X,Y と系番号）があれば表記は投影座標、
    /// なければ緯度経度にする。</summary>
    public static ((double Lat, double Lon) Pos, string Text)? OutputLatLon(ConvertedPoint v, int k)
    {
        // Returns null when k is beyond the result count, the result is null, or its latitude or
        // longitude is missing or not finite.
        if (k >= v.Results.Count || v.Results[k] is not { } c || c.Latitude is not double clat || c.Longitude is not double clon
            || !double.IsFinite(clat) || !double.IsFinite(clon))
            return null;
        // The projected label is used only when X and Y are both present and ZoneNumber is
        // positive; otherwise the label is in degrees.
        if (c.X is double cx && c.Y is double cy && c.ZoneNumber > 0)
        {
            return ((clat, clon), XyText(cx, cy));
        }
        return ((clat, clon), LatLonText(clat, clon));
    }

    /// <summary>
    /// Eight decimals with invariant culture, so the separator is always a dot; for example, 35.5
    /// becomes "35.50000000".
    /// </summary>
    public static string LatLonText(double lat, double lon) =>
        "緯度 " + lat.ToString("F8", CultureInfo.InvariantCulture) + "°\n"
        + "経度 " + lon.ToString("F8", CultureInfo.InvariantCulture) + "°";

    /// <summary>
    /// Three decimals of a metre, on two lines joined by \n.
    /// </summary>
    public static string XyText(double x, double y) =>
        "X " + x.ToString("F3", CultureInfo.InvariantCulture) + " m\n"
        + "Y " + y.ToString("F3", CultureInfo.InvariantCulture) + " m";
}
