/*
 * Converts between GPX bytes and the program's feature sets. Read streams the bytes through an
 * XmlReader into GpxParser, whose start and end handlers build point records. When a rte, trk or
 * trkseg closes, the parser turns them into line features, and Read wraps the result in a
 * GeoFeatureSet. Write walks the complete converted features and renders waypoints and tracks into
 * two separate buffers through Waypoint, Track, Closed, Elevation and Escape. It joins the buffers
 * so every wpt comes before every trk. The number of areas written as tracks is left in a
 * thread-static field for the caller to read after Write returns.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace GeoConverterJP.Formats;

/// <summary>
/// GPX の読み書き。
/// 読み込みでは wpt を点、rte を線、trk を trkseg ごとの線（複数なら多線）として扱う。
/// </summary>
public static class GpxFormat
{
    // 直前の書き出しで、面の外周を軌跡（trk）として書き出した件数。
    [ThreadStatic] public static int LastPolygonAsTrackCount;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// All three GPX point elements share one start and end path in the parser; the element kind
    /// recorded at the start decides whether the point joins a track segment, joins a route or
    /// becomes a waypoint.
    /// </summary>
    private static readonly HashSet<string> PointTags = new() { "wpt", "rtept", "trkpt" };

    public static GeoFeatureSet Read(byte[] data)
    {
        var parser = new GpxParser();
        // Malformed XML surfaces as a ParseFailed error carrying the reader's message, and any
        // features parsed so far are discarded.
        try { parser.Parse(data); }
        catch (XmlException e) { throw new GeoFileException(GeoFileErrorKind.ParseFailed, e.Message); }
        // A file that parses but yields no waypoint, route or track feature is rejected, even when
        // some points were skipped for bad coordinates.
        if (parser.Features.Count == 0) throw new GeoFileException(GeoFileErrorKind.NoPoints);
        var set = new GeoFeatureSet
        {
            Features = parser.Features,
            SkippedCount = parser.Skipped,
            EncodingName = "UTF-8",
        };
        // 摘要は幾何の摘要から組み、トラック点数の注記は後から付ける。
        set.Info = set.GeometrySummary
                 + (parser.TrackPointCount > 0 ? $"（トラック点 {parser.TrackPointCount}）" : "");
        return set;
    }

    // MARK: - 書き出し

    /// <summary>
    /// 座標値は度を 9 桁、標高は m を 3 桁。
    /// GPX の ele は標高なので、楕円体高からジオイド高を引く。
    /// 楕円体高かジオイド高が欠けているときは、誤った値を入れないよう標高を省く。
    /// </summary>
    public static byte[] Write(ConversionResultSet result, FileWriteOptions options)
    {
        // Counts features, not elements: a multipoint split into several waypoints adds one, and a
        // feature whose points all lack WGS84 coordinates adds none.
        int count = 0;
        int polygonAsTrack = 0;
        var wpts = new StringBuilder();
        var trks = new StringBuilder();
        foreach (ConvertedFeature f in result.CompleteFeatures)
        {
            string name = f.Source.Name;
            // Annotation pairs become "key: value" lines joined by newlines; an empty list gives
            // an empty desc, which Waypoint and Track then omit.
            string desc = string.Join("\n", result.Annotations(f).Select(a => a.Key + ": " + a.Value));
            switch (f.Geometry.Kind)
            {
                case GeometryKind.Point:
                    // Waypoint returns null when the point lacks WGS84 latitude or longitude, so
                    // such a point is dropped without being counted.
                    string? wp = Waypoint(f.Geometry.Points[0], name, desc);
                    if (wp != null) { wpts.Append(wp); count++; }
                    break;
                case GeometryKind.MultiPoint:
                    // 多点に割り当てる GPX 要素はない。幾何を捨てず連番を付けた wpt に分解する。
                    int part = 0;
                    for (int i = 0; i < f.Geometry.Points.Count; i++)
                    {
                        // Parts are numbered from 1 by position, so a feature "A" with three
                        // points gives A#1, A#2, A#3; a skipped point leaves a gap in the
                        // numbering rather than shifting the later names.
                        string? wpi = Waypoint(f.Geometry.Points[i], $"{name}#{i + 1}", desc);
                        if (wpi != null) { wpts.Append(wpi); part++; }
                    }
                    // The multipoint counts once if at least one of its parts was written.
                    if (part > 0) count++;
                    break;
                case GeometryKind.Line:
                    // A single line is wrapped as a one-segment list so that Line and MultiLine
                    // share Track.
                    string? ts = Track(new[] { f.Geometry.Points }, name, desc);
                    if (ts != null) { trks.Append(ts); count++; }
                    break;
                case GeometryKind.MultiLine:
                    string? tm = Track(f.Geometry.Lines, name, desc);
                    if (tm != null) { trks.Append(tm); count++; }
                    break;
                case GeometryKind.Polygon:
                {
                    // GPX に面の要素はない。外周を閉じた軌跡として書き出す（穴は書き出さない）。
                    string? ts2 = Track(new[] { Closed(f.Geometry.Polygons[0].Outer) },
                                         name, desc + "\n（面の外周を軌跡として書き出し）");
                    if (ts2 != null) { trks.Append(ts2); count++; polygonAsTrack++; }
                    break;
                }
                case GeometryKind.MultiPolygon:
                {
                    // Only each polygon's outer ring is kept, and every ring becomes one trkseg of
                    // the same trk.
                    var rings = f.Geometry.Polygons.Select(p => Closed(p.Outer)).ToList();
                    string? tm2 = Track(rings, name, desc + "\n（面の外周を軌跡として書き出し）");
                    if (tm2 != null) { trks.Append(tm2); count++; polygonAsTrack++; } // 面１件が軌跡１つに対応
                    break;
                }
            }
        }
        // Throwing here leaves LastPolygonAsTrackCount at the value from the previous Write on
        // this thread.
        if (count == 0) throw new GeoFileException(GeoFileErrorKind.NoFeatures);
        LastPolygonAsTrackCount = polygonAsTrack;
        // Waypoints always precede tracks in the output, whatever the input order.
        string body = wpts.ToString() + trks.ToString();
        // An empty source file name falls back to a fixed name for the metadata name element.
        string docName = options.SourceFileName.Length == 0 ? "LanraRo" : options.SourceFileName;
        string s = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
                 + "<gpx version=\"1.1\" creator=\"LanraRo\" xmlns=\"http://www.topografix.com/GPX/1/1\">\n"
                 + "  <metadata>\n"
                 + "    <name>" + Escape(docName) + "</name>\n"
                 + "  </metadata>\n"
                 + body
                 + "</gpx>";
        // Encoded as UTF-8 without a byte-order mark to match the declaration; a null result from
        // the encoder becomes an EncodeFailed error.
        return TextEncodings.Encode(s, TextEncodings.Utf8NoBom) ?? throw new GeoFileException(GeoFileErrorKind.EncodeFailed, "UTF-8");
    }

    // 面の外周を線へ渡す前に、最初と最後の点が離れていれば最初の点を足して閉じる。
    // すでに閉じている線には何もしない。
    private static List<ConvertedPoint> Closed(List<ConvertedPoint> vs)
    {
        // An empty ring is returned unchanged; Track then drops it because it has fewer than two
        // points.
        if (vs.Count == 0) return vs;
        ConvertedPoint a = vs[0];
        ConvertedPoint b = vs[^1];
        // Compares the nullable WGS84 values, and only an exact match counts as closed: [A,B,C]
        // becomes [A,B,C,A], while [A,B,C,A] is returned as is.
        if (a.Wgs84Lat == b.Wgs84Lat && a.Wgs84Lon == b.Wgs84Lon) return vs;
        // Builds a new list, so the feature's own ring is not modified.
        return [.. vs, a];
    }

    private static string Elevation(ConvertedPoint v)
    {
        // Needs both the ellipsoidal height and the geoid height; if either is null, no ele
        // element is written.
        if (v.Wgs84Height is not double h || v.Wgs84GeoidHeight is not double n) return "";
        // For an ellipsoidal height of 45.2 m and a geoid height of 36.7 m, this writes
        // <ele>8.500</ele>.
        return "<ele>" + (h - n).ToString("F3", Inv) + "</ele>";
    }

    private static string? Waypoint(ConvertedPoint v, string name, string desc)
    {
        if (v.Wgs84Lat is not double lat || v.Wgs84Lon is not double lon) return null;
        var sb = new StringBuilder();
        // The invariant culture keeps the decimal separator a dot regardless of the machine's
        // locale.
        sb.Append("  <wpt lat=\"").Append(lat.ToString("F9", Inv))
          .Append("\" lon=\"").Append(lon.ToString("F9", Inv)).Append("\">\n");
        string ele = Elevation(v);
        if (ele.Length > 0) sb.Append("    ").Append(ele).Append('\n');
        sb.Append("    <name>").Append(Escape(name)).Append("</name>\n");
        if (desc.Length > 0) sb.Append("    <desc>").Append(Escape(desc)).Append("</desc>\n");
        sb.Append("  </wpt>\n");
        return sb.ToString();
    }

    private static string? Track(IReadOnlyList<List<ConvertedPoint>> segments, string name, string desc)
    {
        var segs = new StringBuilder();
        foreach (List<ConvertedPoint> pts in segments)
        {
            var body = new StringBuilder();
            int n = 0;
            foreach (ConvertedPoint v in pts)
            {
                // A point without WGS84 coordinates is not written, but it still counts in
                // pts.Count.
                if (v.Wgs84Lat is not double lat || v.Wgs84Lon is not double lon) continue;
                body.Append("      <trkpt lat=\"").Append(lat.ToString("F9", Inv))
                    .Append("\" lon=\"").Append(lon.ToString("F9", Inv)).Append("\">");
                string ele = Elevation(v);
                if (ele.Length > 0) body.Append(ele);
                body.Append("</trkpt>\n");
                n++;
            }
            // A segment is kept only if every point was written and there are at least two; one
            // missing coordinate drops the whole segment rather than shortening it, e.g. 5 points
            // with 1 unconverted give n = 4, not 5, so the segment is lost.
            if (n == pts.Count && n >= 2) segs.Append("    <trkseg>\n").Append(body).Append("    </trkseg>\n");
        }
        // If no segment survives, the feature is dropped and Write does not count it.
        if (segs.Length == 0) return null;
        var sb = new StringBuilder();
        sb.Append("  <trk>\n    <name>").Append(Escape(name)).Append("</name>\n");
        if (desc.Length > 0) sb.Append("    <desc>").Append(Escape(desc)).Append("</desc>\n");
        sb.Append(segs).Append("  </trk>\n");
        return sb.ToString();
    }

    /// <summary>
    /// The ampersand is replaced first so the entities produced by the later replacements are not
    /// escaped twice.
    /// </summary>
    private static string Escape(string text)
        => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
               .Replace("\"", "&quot;").Replace("'", "&apos;");

    // MARK: - 読み込み

    private sealed class GpxParser
    {
        /// <summary>
        /// Features appear in the order their elements close: waypoints when their wpt ends, lines
        /// when their rte or trk ends.
        /// </summary>
        public List<GeoFeatureRecord> Features { get; } = new();
        /// <summary>
        /// Counts point elements whose lat or lon is missing or fails to parse.
        /// </summary>
        public int Skipped { get; private set; }
        public int TrackPointCount { get; private set; }

        /// <summary>
        /// The point being read; while it is set, child name, ele, cmt and desc elements update it.
        /// </summary>
        private GeoPointRecord? _current;
        private string _currentKind = "";
        /// <summary>
        /// Collects text since the last element start or end; it is cleared at each start, so only
        /// the innermost text reaches the end handler.
        /// </summary>
        private readonly StringBuilder _buffer = new();
        /// <summary>
        /// Decide whether a name or desc found outside any point belongs to a route or track
        /// container.
        /// </summary>
        private bool _inRoute, _inTrack;
        private string _containerName = "", _containerDesc = "";
        private List<GeoPointRecord> _routePoints = new();
        private List<List<GeoPointRecord>> _trackSegments = new();
        private List<GeoPointRecord> _currentSegment = new();

        public void Parse(byte[] data)
        {
            // Whitespace nodes are kept and appended to the buffer, which the end handler trims;
            // DTDs are ignored rather than processed.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = false,
            };
            using var ms = new MemoryStream(data, writable: false);
            using var reader = XmlReader.Create(ms, settings);
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        string el = reader.Name;
                        // 空要素（<name/> など）は EndElement が来ないので、ここで閉じる。
                        bool empty = reader.IsEmptyElement;
                        // Only the lat and lon attributes are read; all other attributes are not
                        // kept.
                        string? lat = reader.GetAttribute("lat");
                        string? lon = reader.GetAttribute("lon");
                        DidStartElement(el, lat, lon);
                        // For an empty element such as a self-closed wpt, start and end run back
                        // to back, so the point is stored at once.
                        if (empty) DidEndElement(el);
                        break;
                    case XmlNodeType.EndElement:
                        DidEndElement(reader.Name);
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.EntityReference:
                    case XmlNodeType.SignificantWhitespace:
                    case XmlNodeType.Whitespace:
                        _buffer.Append(reader.Value);
                        break;
                }
            }
        }

        private void DidStartElement(string elementName, string? latText, string? lonText)
        {
            _buffer.Clear();
            // Names are matched in lowercase, so WPT and wpt are treated the same.
            string name = elementName.ToLowerInvariant();
            switch (name)
            {
                case "rte":
                    // Opening a route or track resets the container name and description so values
                    // from an earlier container do not carry over.
                    _inRoute = true; _containerName = ""; _containerDesc = "";
                    _routePoints = new(); return;
                case "trk":
                    _inTrack = true; _containerName = ""; _containerDesc = "";
                    _trackSegments = new(); return;
                case "trkseg":
                    _currentSegment = new(); return;
                default:
                    // Elements other than containers and point tags stop here; their text is
                    // handled when they end.
                    if (!PointTags.Contains(name)) return;
                    break;
            }
            // Both attributes must be present and parse as numbers; otherwise the point is counted
            // as skipped and no current point is set.
            if (latText is string la && lonText is string lo
                && SwiftDouble.Parse(la) is double lat && SwiftDouble.Parse(lo) is double lon)
            {
                _current = new GeoPointRecord { Lat = lat, Lon = lon };
                _currentKind = name;
            }
            else { Skipped++; }
        }

        private void DidEndElement(string elementName)
        {
            string name = elementName.ToLowerInvariant();
            string trimmed = _buffer.ToString().Trim();
            // At a point's end, the kind recorded at its start decides where the finished point
            // goes.
            if (PointTags.Contains(name))
            {
                if (_current is { } p)
                {
                    switch (_currentKind)
                    {
                        case "trkpt":
                            TrackPointCount++;
                            _currentSegment.Add(p); break;
                        case "rtept":
                            _routePoints.Add(p); break;
                        default:
                            var wp = p;
                            // A nameless waypoint is named after the next feature position, e.g.
                            // WPT3 when two features are already stored.
                            if (wp.Name.Length == 0) wp = wp with { Name = $"WPT{Features.Count + 1}" };
                            Features.Add(new GeoFeatureRecord(wp));
                            break;
                    }
                }
                // Resets state so later name, ele or desc elements are not applied to this point.
                _current = null; _currentKind = ""; _buffer.Clear();
                return;
            }
            switch (name)
            {
                case "trkseg":
                    // Segments of two or more points become track lines; a one-point segment
                    // becomes a point feature named TRK plus the next feature position; an empty
                    // segment is ignored.
                    if (_currentSegment.Count >= 2) _trackSegments.Add(_currentSegment);
                    else if (_currentSegment.Count == 1)
                    {
                        var p = _currentSegment[0];
                        if (p.Name.Length == 0) p = p with { Name = $"TRK{Features.Count + 1}" };
                        Features.Add(new GeoFeatureRecord(p));
                    }
                    _currentSegment = new(); break;
                case "trk":
                    // FinishContainer adds nothing when no segment reached two points.
                    FinishContainer("TRK", _trackSegments);
                    _inTrack = false; break;
                case "rte":
                {
                    // A route with fewer than two points produces no line.
                    var segments = _routePoints.Count < 2 ? new List<List<GeoPointRecord>>() : new[] { _routePoints }.ToList();
                    FinishContainer("RTE", segments);
                    // 1 点だけの経路は折れ線にならないため、点として残す。
                    if (_routePoints.Count == 1)
                    {
                        var p = _routePoints[0];
                        if (p.Name.Length == 0) p = p with { Name = $"RTE{Features.Count + 1}" };
                        Features.Add(new GeoFeatureRecord(p));
                    }
                    _inRoute = false;
                    break;
                }
                // Inside a point, name sets the point's name; otherwise the first name in a route
                // or track names the container and later ones are ignored.
                case "name":
                    if (_current is { } p1) _current = p1 with { Name = trimmed };
                    else if ((_inRoute || _inTrack) && _containerName.Length == 0) _containerName = trimmed;
                    break;
                case "ele":
                    // Height takes whatever SwiftDouble.Parse returns for the trimmed text.
                    if (_current is { } p2) _current = p2 with { Height = SwiftDouble.Parse(trimmed) };
                    break;
                case "cmt": case "desc":
                    if (_current is { } p3)
                    {
                        if (trimmed.Length > 0)
                        {
                            // Copies the attribute dictionary before adding, so the earlier
                            // record's dictionary is unchanged; cmt and desc are stored under
                            // their own element names, and empty text is not stored.
                            var att = new Dictionary<string, string>(p3.Attributes) { [name] = trimmed };
                            _current = p3 with { Attributes = att };
                        }
                    }
                    else if ((_inRoute || _inTrack) && _containerDesc.Length == 0) _containerDesc = trimmed;
                    break;
            }
            _buffer.Clear();
        }

        private void FinishContainer(string kind, List<List<GeoPointRecord>> segments)
        {
            if (segments.Count == 0) return;
            // An unnamed container is named by its kind and the next position, e.g. TRK4 when
            // three features already exist.
            string name = _containerName.Length == 0 ? $"{kind}{Features.Count + 1}" : _containerName;
            var attrs = new Dictionary<string, string>();
            if (_containerDesc.Length > 0) attrs["desc"] = _containerDesc;
            // One segment gives a Line, several give a MultiLine.
            Geometry<GeoPointRecord> g = segments.Count == 1
                ? Geometry<GeoPointRecord>.Line(segments[0])
                : Geometry<GeoPointRecord>.MultiLine(segments);
            Features.Add(new GeoFeatureRecord(g, name, attrs, name, null));
        }
    }
}
