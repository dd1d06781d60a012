/*
 * Reads KML bytes into feature records and writes converted features back out as KML text. Read
 * runs a streaming parser over the XML and collects named points, lines and polygons with their
 * description and innermost folder name. Write builds placemarks first, so only the line and
 * polygon styles that are used get emitted, then wraps them in a Document with a fixed header.
 * Coordinates are written and parsed as whitespace-separated "lon,lat[,height]" tuples, and both
 * directions share the coordinate helpers.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace GeoConverterJP.Formats;

/// <summary>KML (.kml) 形式。</summary>
public static class KmlFormat
{
    /// <summary>
    /// Any XML syntax error becomes a ParseFailed error. A file that parses but yields no usable
    /// placemark becomes NoPoints, even when shapes were present but skipped.
    /// </summary>
    public static GeoFeatureSet Read(byte[] data)
    {
        var parser = new KmlSaxParser();
        try
        {
            parser.Parse(data);
        }
        catch (XmlException ex)
        {
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, ex.Message);
        }
        if (parser.Features.Count == 0)
            throw new GeoFileException(GeoFileErrorKind.NoPoints, "");

        var f = new GeoFeatureSet
        {
            Features = parser.Features,
            SkippedCount = parser.Skipped,
            EncodingName = "UTF-8",
        };
        f.Info = f.GeometrySummary;
        return f;
    }

    /// <summary>
    /// Output is UTF-8 without a byte order mark, matching the encoding declared in the XML header;
    /// a null result from the encoder is reported as EncodeFailed.
    /// </summary>
    public static byte[] Write(ConversionResultSet result, FileWriteOptions options)
    {
        var s = MakeKml(result, options.SourceFileName);
        return TextEncodings.Encode(s, TextEncodings.Utf8NoBom)
            ?? throw new GeoFileException(GeoFileErrorKind.EncodeFailed, "UTF-8");
    }

    /// <summary>
    /// Throws NoFeatures when no feature produces geometry, for example when every point lacks
    /// WGS84 coordinates or every line has fewer than two points. Each description lists the
    /// feature's annotations, one "key: value" pair per line.
    /// </summary>
    public static string MakeKml(ConversionResultSet result, string documentName)
    {
        var placemarks = new StringBuilder();
        int count = 0;
        bool needsLine = false, needsPoly = false;
        foreach (var f in result.CompleteFeatures)
        {
            var geom = MakeGeometryXml(f.Geometry, "    ");
            // A feature whose geometry cannot be written at all is left out, with no placeholder
            // and no count.
            if (geom == null) continue;
            var description = string.Join("\n", result.Annotations(f).Select((a) => a.Item1 + ": " + a.Item2));
            string extra = "";
            switch (f.Geometry.Kind)
            {
                case GeometryKind.Line or GeometryKind.MultiLine:
                    extra = "    <styleUrl>#gcvpLine</styleUrl>\n"; needsLine = true; break;
                case GeometryKind.Polygon or GeometryKind.MultiPolygon:
                    extra = "    <styleUrl>#gcvpPoly</styleUrl>\n"; needsPoly = true; break;
            }
            placemarks.Append("  <Placemark>\n");
            placemarks.Append("    <name>").Append(Escape(f.Source.Name)).Append("</name>\n");
            // The description goes inside CDATA, so only a literal "]]>" has to be broken up;
            // names are entity-escaped instead.
            placemarks.Append("    <description><![CDATA[").Append(CdataSafe(description)).Append("]]></description>\n");
            placemarks.Append(extra);
            placemarks.Append(geom);
            placemarks.Append("  </Placemark>\n");
            count++;
        }
        // Styles are added after the loop because whether a line or polygon style is needed is
        // only known once every feature has been seen.
        if (count == 0) throw new GeoFileException(GeoFileErrorKind.NoFeatures, "");

        var styles = new StringBuilder();
        if (needsLine)
        {
            styles.Append("    <Style id=\"gcvpLine\">\n");
            styles.Append("      <LineStyle><color>ff0000ff</color><width>2</width></LineStyle>\n");
            styles.Append("    </Style>\n");
        }
        if (needsPoly)
        {
            styles.Append("    <Style id=\"gcvpPoly\">\n");
            // The polygon style repeats the outline settings of the line style and adds a fill
            // colour.
            styles.Append("      <LineStyle><color>ff0000ff</color><width>2</width></LineStyle>\n");
            styles.Append("      <PolyStyle><color>400000ff</color></PolyStyle>\n");
            styles.Append("    </Style>\n");
        }

        // An empty source file name falls back to a fixed document name.
        string dName = documentName.Length == 0 ? "UwGCnv" : documentName;

        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        sb.Append("<kml xmlns=\"http://www.opengis.net/kml/2.2\">\n");
        sb.Append("  <Document>\n");
        sb.Append("    <name>").Append(Escape(dName)).Append("</name>\n");
        sb.Append(styles);
        sb.Append(placemarks);
        sb.Append("  </Document>\n");
        sb.Append("</kml>");
        return sb.ToString();
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Each local helper returns null when its part cannot be written, and a null result drops the
    /// whole placemark. Polygon and Point use only the first entry of their lists.
    /// </summary>
    private static string? MakeGeometryXml(Geometry<ConvertedPoint> geometry, string indent)
    {
        return geometry.Kind switch
        {
            GeometryKind.Point => MakePoint(geometry.Points[0]),
            GeometryKind.MultiPoint => MakeMultiGeometry(geometry.Points.Select(MakePoint)),
            GeometryKind.Line => MakeLine(geometry.Points),
            GeometryKind.MultiLine => MakeMultiGeometry(geometry.Lines.Select(MakeLine)),
            GeometryKind.Polygon => MakePolygon(geometry.Polygons[0].Outer, geometry.Polygons[0].Holes),
            GeometryKind.MultiPolygon => MakeMultiGeometry(geometry.Polygons.Select(p => MakePolygon(p.Outer, p.Holes))),
            _ => null,
        };

        string? MakePoint(ConvertedPoint v)
        {
            var c = Coordinate(v);
            if (c == null) return null;
            return indent + "<Point>\n"
                + indent + "  <coordinates>" + c + "</coordinates>\n"
                + indent + "</Point>\n";
        }

        string? MakeLine(List<ConvertedPoint> vs)
        {
            string? coords;
            // The count check runs first, so the coordinate list is built only for lines with at
            // least two points. A single missing coordinate makes the list null and drops the
            // line.
            if (vs.Count < 2 || (coords = CoordinateList(vs, false)) == null) return null;
            return indent + "<LineString>\n"
                + indent + "  <tessellate>1</tessellate>\n"
                + indent + "  <coordinates>" + coords + "</coordinates>\n"
                + indent + "</LineString>\n";
        }

        string? MakePolygon(List<ConvertedPoint> outer, List<List<ConvertedPoint>> holes)
        {
            string? o;
            // An outer ring with fewer than three points or with any missing coordinate drops the
            // whole polygon.
            if (outer.Count < 3 || (o = CoordinateList(outer, true)) == null) return null;
            var sb = new StringBuilder();
            sb.Append(indent).Append("<Polygon>\n");
            sb.Append(indent).Append("  <tessellate>1</tessellate>\n");
            sb.Append(indent).Append("  <outerBoundaryIs><LinearRing><coordinates>")
              .Append(o).Append("</coordinates></LinearRing></outerBoundaryIs>\n");
            foreach (var ring in holes)
            {
                // Holes that are too short or lack a coordinate are left out quietly while the
                // polygon is still written.
                if (ring.Count < 3) continue;
                if (CoordinateList(ring, true) is { } h)
                {
                    sb.Append(indent).Append("  <innerBoundaryIs><LinearRing><coordinates>")
                      .Append(h).Append("</coordinates></LinearRing></innerBoundaryIs>\n");
                }
            }
            sb.Append(indent).Append("</Polygon>\n");
            return sb.ToString();
        }

        string? MakeMultiGeometry(IEnumerable<string?> parts)
        {
            // Unwritable parts are filtered out. A multi-geometry is null only when no part
            // survives.
            var ps = parts.Where(p => p != null).Select(p => p!).ToList();
            if (ps.Count == 0) return null;
            return indent + "<MultiGeometry>\n"
                + string.Concat(ps)
                + indent + "</MultiGeometry>\n";
        }
    }

    /// <summary>単一座標 (lon,lat[,height])。</summary>
    internal static string? Coordinate(ConvertedPoint v)
    {
        // Without WGS84 latitude and longitude the point cannot be written, and this null makes
        // line and ring lists fail too.
        if (v.Wgs84Lat is not { } lat || v.Wgs84Lon is not { } lon) return null;
        if (v.Wgs84Height is not { } h) return lon.ToString("F9", Inv) + "," + lat.ToString("F9", Inv);
        // When a geoid height is known it is subtracted from the height. For example, height 40.5
        // and geoid 36.7 give "3.800".
        var alt = v.Wgs84GeoidHeight is { } g ? h - g : h;
        return lon.ToString("F9", Inv) + "," + lat.ToString("F9", Inv) + "," + alt.ToString("F3", Inv);
    }

    internal static string? CoordinateList(List<ConvertedPoint> vs, bool closed)
    {
        var coords = new List<string>(vs.Count);
        foreach (var v in vs)
        {
            if (Coordinate(v) is { } c) coords.Add(c);
        }
        // Any point without coordinates makes the whole list null, so a partial line is never
        // written.
        if (coords.Count != vs.Count || coords.Count == 0) return null;
        // Rings are closed by repeating the first tuple unless the first and last tuples are
        // already textually equal, so A B C becomes "A B C A".
        if (closed && coords[0] != coords[^1]) coords.Add(coords[0]);
        return string.Join(" ", coords);
    }

    /// <summary>
    /// The ampersand is replaced first, so the entities added by the later replacements are not
    /// escaped a second time.
    /// </summary>
    private static string Escape(string text) => text
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
        .Replace("\"", "&quot;").Replace("'", "&apos;");

    private static string CdataSafe(string text) => text.Replace("]]>", "]] >");

    /// <summary>座標文字列 (lon,lat[,height] を空白で区切る)。</summary>
    public static List<GeoPointRecord> ParseCoordinates(string text)
    {
        var list = new List<GeoPointRecord>();
        // A null separator splits on any whitespace, including the newlines and indentation found
        // in coordinate blocks.
        foreach (var part in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var values = part.Split(',');
            // Tuples with fewer than two values, or whose longitude or latitude fails to parse,
            // are skipped rather than failing the whole list. For example, "139.7,35.6,10 x
            // 140,36" gives two records.
            if (values.Length < 2) continue;
            if (SwiftDouble.Parse(values[0]) is not { } lon) continue;
            if (SwiftDouble.Parse(values[1]) is not { } lat) continue;
            var p = new GeoPointRecord { Lat = lat, Lon = lon };
            if (values.Length >= 3)
                p = p with { Height = SwiftDouble.Parse(values[2]) };
            list.Add(p);
        }
        return list;
    }

    /// <summary>単一座標の先頭。</summary>
    public static (double Lon, double Lat, double? Height)? ParseCoordinate(string text)
    {
        // Only the first valid tuple is used, and any later tuples are ignored.
        var p = ParseCoordinates(text).FirstOrDefault();
        return p is { Lon: { } lon, Lat: { } lat } ? (lon, lat, p.Height) : null;
    }

    /// <summary>KML の SAX 解析。名前付き図形座標の抽出 (座標は改変しない)。</summary>
    private sealed class KmlSaxParser
    {
        /// <summary>
        /// The parser works as a state machine over start and end events. Per-placemark state is
        /// reset when each Placemark starts and is committed when it ends.
        /// </summary>
        public List<GeoFeatureRecord> Features { get; } = new();
        public int Skipped { get; private set; }

        private string currentName = "";
        private string currentDescription = "";
        private readonly List<string> folderStack = new();
        /// <summary>
        /// Collects every geometry found in one placemark, so a multi-geometry yields several
        /// entries that FinishPlacemark later merges.
        /// </summary>
        private List<Geometry<GeoPointRecord>?> geometries = new();
        /// <summary>
        /// Tells the coordinates handler which shape its text belongs to. Inside a Polygon it stays
        /// "Polygon" even while a LinearRing is open.
        /// </summary>
        private string currentGeometryTag = "";
        private List<GeoPointRecord> polygonOuter = new();
        private List<List<GeoPointRecord>> polygonHoles = new();
        private bool inPlacemark, pendingFolderName, inInnerBoundary, hasUnsupportedGeometry;
        /// <summary>
        /// Holds only the text seen since the last start or end tag, so text that sits between
        /// child elements is not gathered into the parent.
        /// </summary>
        private readonly StringBuilder buffer = new();

        public void Parse(byte[] data)
        {
            // DTDs are ignored and no resolver is set, so no external entities or documents are
            // fetched while reading.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                CloseInput = true,
            };
            using var ms = new MemoryStream(data, writable: false);
            using var reader = XmlReader.Create(ms, settings);
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                    {
                        var name = reader.LocalName; bool empty = reader.IsEmptyElement;
                        DidStartElement(name);
                        // XmlReader reports no EndElement for a self-closing tag, so one is
                        // produced here to keep the start and end handling balanced.
                        if (empty) DidEndElement(name);
                        break;
                    }
                    case XmlNodeType.EndElement:
                        DidEndElement(reader.LocalName); break;
                    case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace:
                        buffer.Append(reader.Value); break;
                }
            }
        }

        private void DidStartElement(string name)
        {
            buffer.Clear();
            switch (name)
            {
                case "Folder" or "Document":
                    // Documents count as folders too. The next name element outside a placemark
                    // becomes this level's name.
                    folderStack.Add(""); pendingFolderName = true; break;
                case "Placemark":
                    inPlacemark = true; currentName = ""; currentDescription = "";
                    geometries = new(); currentGeometryTag = ""; hasUnsupportedGeometry = false;
                    polygonOuter = new(); polygonHoles = new();
                    break;
                case "Point" or "LineString":
                    if (inPlacemark) currentGeometryTag = name;
                    break;
                case "Polygon":
                    if (inPlacemark) { currentGeometryTag = name; polygonOuter = new(); polygonHoles = new(); }
                    break;
                case "innerBoundaryIs":
                    inInnerBoundary = true; break;
                case "LinearRing":
                    // A LinearRing outside a Polygon is treated as a stand-alone ring, while a
                    // ring inside a Polygon keeps the Polygon tag so its coordinates go to the
                    // outer boundary or to a hole.
                    if (inPlacemark && currentGeometryTag != "Polygon") currentGeometryTag = "LinearRing";
                    break;
                case "Model" or "Track" or "MultiTrack":
                    // These shapes are not read. The flag only matters if the placemark ends up
                    // with no geometry at all.
                    if (inPlacemark) hasUnsupportedGeometry = true;
                    break;
            }
        }

        private void DidEndElement(string name)
        {
            string text = buffer.ToString().Trim();
            switch (name)
            {
                case "name":
                    if (inPlacemark)
                    {
                        // Only the first name is kept, so names nested further inside the
                        // placemark do not overwrite it.
                        if (currentName.Length == 0) currentName = text;
                    }
                    else if (pendingFolderName && folderStack.Count > 0)
                    {
                        folderStack[^1] = text; pendingFolderName = false;
                    }
                    break;
                case "description":
                    if (inPlacemark && currentDescription.Length == 0) currentDescription = text;
                    break;
                case "coordinates":
                    if (!inPlacemark) break;
                    var pts = ParseCoordinates(text);
                    switch (currentGeometryTag)
                    {
                        case "Point":
                            if (pts.Count > 0) geometries.Add(Geometry<GeoPointRecord>.Point(pts[0]));
                            else hasUnsupportedGeometry = true;
                            break;
                        case "LineString":
                            if (pts.Count < 2) hasUnsupportedGeometry = true;
                            else geometries.Add(Geometry<GeoPointRecord>.Line(pts));
                            break;
                        case "Polygon":
                            // Rings inside innerBoundaryIs become holes, and any other ring
                            // replaces the outer boundary. Rings with fewer than three points are
                            // ignored.
                            if (inInnerBoundary) { if (pts.Count >= 3) polygonHoles.Add(pts); }
                            else if (pts.Count >= 3) polygonOuter = pts;
                            break;
                        case "LinearRing":
                            if (pts.Count < 3) break;
                            geometries.Add(Geometry<GeoPointRecord>.Polygon(pts, null));
                            break;
                    }
                    break;
                case "innerBoundaryIs":
                    inInnerBoundary = false; break;
                case "Polygon":
                    if (inPlacemark)
                    {
                        // The polygon is committed at its closing tag, after all of its holes have
                        // been seen; without an outer ring the placemark is marked as having
                        // unsupported geometry.
                        if (polygonOuter.Count >= 3)
                            geometries.Add(Geometry<GeoPointRecord>.Polygon(polygonOuter, polygonHoles));
                        else hasUnsupportedGeometry = true;
                        polygonOuter = new(); polygonHoles = new();
                        currentGeometryTag = "";
                    }
                    break;
                case "Point" or "LineString" or "LinearRing":
                    // The tag is cleared only if it matches, so a LinearRing closing inside a
                    // Polygon does not clear the Polygon tag.
                    if (currentGeometryTag == name) currentGeometryTag = "";
                    break;
                case "Placemark":
                    FinishPlacemark(); inPlacemark = false; break;
                case "Folder" or "Document":
                    if (folderStack.Count > 0) folderStack.RemoveAt(folderStack.Count - 1);
                    pendingFolderName = false;
                    break;
            }
            buffer.Clear();
        }

        private void FinishPlacemark()
        {
            // Uses the innermost folder that has a non-empty name, or null when no level is named.
            string? folder = folderStack.LastOrDefault((s) => s.Length > 0);
            var attrs = new Dictionary<string, string>();
            if (currentDescription.Length > 0) attrs["description"] = currentDescription;

            if (geometries.Count == 0)
            {
                // A placemark with no geometry is counted as skipped only when it held something
                // unreadable; otherwise it is dropped without being counted.
                if (hasUnsupportedGeometry) Skipped++;
                return;
            }

            Geometry<GeoPointRecord> geometry;
            if (geometries.Count == 1) geometry = geometries[0]!;
            else geometry = Merge(geometries!);

            int index = Features.Count;
            // Default names use the 1-based position among features already read, so the third
            // feature, a line, becomes "L3".
            string name = currentName.Length == 0 ? DefaultName(geometry, index) : currentName;

            var feature = new GeoFeatureRecord(geometry, name, attrs, folder);
            if (geometry.IsPoint)
            {
                // A point record carries its own name and its own copy of the attributes, apart
                // from the feature's dictionary.
                var p = geometry.Points[0] with { Name = name, Attributes = new Dictionary<string, string>(attrs) };
                feature.Geometry = Geometry<GeoPointRecord>.Point(p);
            }
            Features.Add(feature);
        }

        private Geometry<GeoPointRecord> Merge(List<Geometry<GeoPointRecord>> list)
        {
            var points = new List<GeoPointRecord>();
            var lines = new List<List<GeoPointRecord>>();
            var polys = new List<PolygonRings<GeoPointRecord>>();
            foreach (var m in list)
            {
                switch (m.Kind)
                {
                    case GeometryKind.Point: points.Add(m.Points[0]); break;
                    case GeometryKind.MultiPoint: points.AddRange(m.Points); break;
                    case GeometryKind.Line: lines.Add(m.Points); break;
                    case GeometryKind.MultiLine: lines.AddRange(m.Lines); break;
                    case GeometryKind.Polygon: polys.Add(m.Polygons[0]); break;
                    case GeometryKind.MultiPolygon: polys.AddRange(m.Polygons); break;
                }
            }
            if (polys.Count > 0)
            {
                // Mixed kinds keep only the highest kind in the order polygon, line, point. Each
                // dropped kind adds one skip, so two points plus one polygon give a Polygon and
                // Skipped grows by 1.
                Skipped += (points.Count > 0 ? 1 : 0) + (lines.Count > 0 ? 1 : 0);
                return polys.Count == 1
                    ? new Geometry<GeoPointRecord> { Kind = GeometryKind.Polygon, Polygons = [polys[0]] }
                    : Geometry<GeoPointRecord>.MultiPolygon(polys);
            }
            if (lines.Count > 0)
            {
                Skipped += points.Count > 0 ? 1 : 0;
                return lines.Count == 1 ? Geometry<GeoPointRecord>.Line(lines[0]) : Geometry<GeoPointRecord>.MultiLine(lines);
            }
            return points.Count == 1 ? Geometry<GeoPointRecord>.Point(points[0]) : Geometry<GeoPointRecord>.MultiPoint(points);
        }

        private static string DefaultName(Geometry<GeoPointRecord> geometry, int index) => geometry.Kind switch
        {
            GeometryKind.Point or GeometryKind.MultiPoint => "P" + (index + 1),
            GeometryKind.Line or GeometryKind.MultiLine => "L" + (index + 1),
            _ => "A" + (index + 1),
        };
    }
}
