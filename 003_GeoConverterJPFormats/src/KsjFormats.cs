/*
 * Reads land-parcel map XML and CityGML building data, either as a single file or as the matching
 * entries of a ZIP archive, and returns a GeoFeatureSet of point, line and polygon features with
 * string attributes. The map XML reader first indexes geometry by id: points, then curves built
 * from those points, then surfaces stitched from the curves. It then emits parcel-point,
 * boundary-line and parcel features that reference those ids, followed by any geometry that
 * nothing referenced. The CityGML reader streams each file through a SAX handler that collects
 * lod0 building polygons and standalone points up to a feature cap shared across files. Both
 * readers report side notes through thread-static fields, which each Read call resets first.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GeoConverterJP.Formats;

/// <summary>Parser for map XML (<c>&lt;地図&gt;</c>).</summary>
public static class ChizuXmlFormat
{
    /// <summary>
    /// Set by the most recent Read on the same thread: reset to empty at the start, and given a
    /// message only when the map uses local coordinates; callers read it after Read returns.
    /// </summary>
    [ThreadStatic] public static string? LastReadNote;

    /// <summary>True when the file's coordinates are local (not a public-coordinate zone).</summary>
    [ThreadStatic] public static bool LastWasLocal;

    /// <summary>
    /// Throws GeoFileException when no input has a 地図 root or when no feature could be built;
    /// otherwise features from every 地図 root are merged into one set, root by root.
    /// </summary>
    public static GeoFeatureSet Read(byte[] data)
    {
        LastReadNote = "";
        LastWasLocal = false;
        var xml = new List<byte[]>();

        // Input starting with the two bytes tested here goes through MiniZip, keeping only entries
        // ending in .xml (case-insensitive) and skipping __MACOSX entries; any other input is
        // taken as one XML document.
        if (data.Length >= 4 && data[0] == 0x50 && data[1] == 0x4B)
        {
            foreach (var e in MiniZip.Unzip(data))
                if (e.Name.ToLowerInvariant().EndsWith(".xml", StringComparison.Ordinal)
                    && !e.Name.Contains("__MACOSX"))
                    xml.Add(e.Data);
        }
        else
        {
            xml.Add(data);
        }

        var maps = new List<ChizuXmlNode>();
        foreach (var b in xml)
        {
            // Roots that fail to build or are not named 地図 are skipped silently, so an archive may
            // contain unrelated XML.
            var root = ChizuXmlTreeBuilder.Build(b);
            if (root is not null && root.Name == "地図") maps.Add(root);
        }

        if (maps.Count == 0)
            throw new GeoFileException(GeoFileErrorKind.ParseFailed,
                "ルート要素が <地図> の XML がありません（地図XML ではない）");

        // Only the first map supplies the coordinate system, datum and descriptive fields; later
        // maps add features and counts, but their headers are not read.
        var firstMap = maps[0];
        var inv = CultureInfo.InvariantCulture;

        var output = new GeoFeatureSet { EncodingName = "UTF-8" };

        var label = firstMap.TextOf("座標系") ?? "";
        var datumLabel = firstMap.TextOf("測地系判別") ?? "";
        // A label containing 2011 gives JGD2011, otherwise one containing 2000 gives JGD2000; an
        // empty or unrecognized label also falls back to JGD2011.
        var datum = datumLabel.Contains("2011") ? Datum.Jgd2011
                  : datumLabel.Contains("2000") ? Datum.Jgd2000 : Datum.Jgd2011;
        int? zone = null;
        // A zone is taken only from a label containing 公共, and the first run of one or two digits
        // must lie in 1..19: 公共座標9系 yields zone 9, while a label with no digits or with 20 leaves
        // the map local.
        if (label.Contains("公共"))
        {
            var m = Regex.Match(label, @"\d{1,2}");
            if (m.Success && int.TryParse(m.Value, NumberStyles.None, inv, out var z)
                && z >= 1 && z <= 19) zone = z;
        }

        var info = new List<string>
        {
            "座標系: " + (label.Length == 0 ? "記載なし" : label)
            + " / 測地系判別: " + (datumLabel.Length == 0 ? "記載なし" : datumLabel),
        };

        if (zone is int zn)
        {
            // With a zone, coordinates are declared in that plane zone, and no sidecar is set.
            output.SourceCRS = new CoordRef(datum, Zone.Jp(zn));
            output.SourceCRSOrigin = "地図XML の座標系";
        }
        else
        {
            // 任意座標系：変換不能として失敗にせず、取り込んで返す。
            LastWasLocal = true;
            LastReadNote = "任意座標系の地図です。公共座標に合わせるには 2 点以上の対応点が必要です（第4巻 11 章）";
            // The sidecar records only the datum and a local system, so downstream code can tell
            // that the coordinates are not georeferenced.
            output.Sidecar = new CrsSidecar
            {
                Crs = new CrsSidecar.CRS
                {
                    Datum = datum == Datum.Jgd2000 ? "JGD2000" : "JGD2011",
                    System = "local",
                },
            };
        }

        // Empty or absent values are left out of the info text.
        foreach (var key in new[] { "地図名", "市区町村名", "版番号" })
        {
            var v = firstMap.TextOf(key);
            if (v is not null && v.Length > 0)
                info.Add($"{key}: {v}");
        }

        var totalFeatures = 0;
        var headerSet = new List<string>();

        // Ids are resolved per map root: the dictionaries below are rebuilt for each root, so an
        // idref only finds geometry declared in the same map.
        foreach (var node in maps)
        {
            // GM_Point
            var pointsByID = new Dictionary<string, GeoPointRecord>();
            // Points without an id, or without numeric X and Y, are dropped; a repeated id keeps
            // the last point seen.
            foreach (var node2 in node.All("GM_Point"))
                if (node2.Attrs.TryGetValue("id", out var i))
                {
                    var p = PointFromXY(node2);
                    if (p is not null) pointsByID[i] = p;
                }

            // GM_Curve（点列。直接位置か GM_Point の参照）
            var curves = new Dictionary<string, List<GeoPointRecord>>();
            foreach (var node2 in node.All("GM_Curve"))
            {
                if (!node2.Attrs.TryGetValue("id", out var id)) continue;
                var column = new List<GeoPointRecord>();
                // Each column entry is either a direct position or a reference to an indexed
                // point. An entry that is neither, or whose idref is unknown, is skipped, so a
                // curve can have fewer points than its column list.
                foreach (var q in node2.All("GM_PointArray.column"))
                {
                    var d = q.First("GM_Position.direct");
                    if (d is not null && PointFromXY(d) is { } a)
                    {
                        column.Add(a);
                        continue;
                    }
                    var r = q.First("GM_PointRef.point");
                    if (r is not null && r.Attrs.TryGetValue("idref", out var x)
                        && pointsByID.TryGetValue(x, out var p)) column.Add(p);
                }
                curves[id] = column;
            }

            // GM_Surface（面。外周と内周）
            var surfaces = new Dictionary<string, PolygonRings<GeoPointRecord>>();
            // A surface is stored only if its stitched exterior has at least three points;
            // interior rings under three points are discarded rather than rejecting the surface.
            foreach (var node2 in node.All("GM_Surface"))
            {
                if (!node2.Attrs.TryGetValue("id", out var id)) continue;
                var outer = new List<GeoPointRecord>();
                var holes = new List<List<GeoPointRecord>>();
                if (node2.First("GM_SurfaceBoundary.exterior") is { } e)
                    outer = SwiftBoundaryCoordinates(e, ref curves);
                foreach (var q in node2.All("GM_SurfaceBoundary.interior"))
                {
                    var hole = SwiftBoundaryCoordinates(q, ref curves);
                    if (hole.Count >= 3) holes.Add(hole);
                }
                if (outer.Count >= 3)
                    surfaces[id] = new PolygonRings<GeoPointRecord> { Outer = outer, Holes = holes };
            }

            // These sets record which points and surfaces a parcel object used, so the final loops
            // emit only the leftovers as bare geometry.
            var refedPointIDs = new HashSet<string>();
            var refedSurfaceIDs = new HashSet<string>();

            foreach (var node2 in node.All("筆界点"))
            {
                // A boundary point needs a GM_Point.idref child whose idref resolves to an indexed
                // point; otherwise it produces no feature.
                if (node2.First("GM_Point.idref")?.Attrs.GetValueOrDefault("idref") is not { } refID) continue;
                if (!pointsByID.TryGetValue(refID, out var coord)) continue;
                totalFeatures++;
                refedPointIDs.Add(refID);

                var attrs = SwiftAttributes(node2);
                attrs["種別"] = "筆界点";
                var name = attrs.GetValueOrDefault("点番号") ?? refID;
                // The point record gets its own copy of the attributes, while the feature keeps
                // the original dictionary.
                var point = coord with { Name = name, Attributes = new Dictionary<string, string>(attrs) };
                output.Features.Add(new GeoFeatureRecord(Geometry<GeoPointRecord>.Point(point), name, attrs, "筆界点", null));
            }

            foreach (var node2 in node.All("筆界線"))
            {
                if (node2.First("GM_Curve.idref")?.Attrs.GetValueOrDefault("idref") is not { } curveID) continue;
                // Lines need at least two points. Curves are not tracked as referenced, so a curve
                // appears in the output only through a boundary line.
                if (!curves.TryGetValue(curveID, out var line) || line.Count < 2) continue;
                totalFeatures++;
                var attrs = SwiftAttributes(node2);
                attrs["種別"] = "筆界線";
                output.Features.Add(new GeoFeatureRecord(Geometry<GeoPointRecord>.Line(line),
                    attrs.GetValueOrDefault("線種別") ?? "筆界線", attrs, "筆界線", null));
            }

            foreach (var node2 in node.All("筆"))
            {
                if (node2.First("GM_Surface.idref")?.Attrs.GetValueOrDefault("idref") is not { } surfaceID) continue;
                if (!surfaces.TryGetValue(surfaceID, out var ring)) continue;
                totalFeatures++;
                refedSurfaceIDs.Add(surfaceID);

                var attrs = SwiftAttributes(node2);
                attrs["種別"] = "筆";
                // The parcel name joins whichever of the four address parts are present, separated
                // by spaces: 大字名 A and 地番 12 give "A 12". If none are present, the surface id is
                // used.
                var locationName = string.Join(" ",
                    new[] { "大字名", "丁目名", "小字名", "地番" }
                        .Select(k => attrs.GetValueOrDefault(k))
                        .Where(v => v is not null));
                output.Features.Add(new GeoFeatureRecord(
                    Geometry<GeoPointRecord>.Polygon(ring.Outer, ring.Holes),
                    locationName.Length == 0 ? surfaceID : locationName,
                    attrs, "筆", null));
            }

            // Unreferenced points and surfaces are emitted in ordinal id order under the 空間属性
            // layer, so their output order does not depend on dictionary ordering.
            foreach (var kv in pointsByID.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                if (refedPointIDs.Contains(kv.Key)) continue;
                totalFeatures++;
                var pt = kv.Value with { Name = kv.Key };
                output.Features.Add(new GeoFeatureRecord(Geometry<GeoPointRecord>.Point(pt), kv.Key,
                    new Dictionary<string, string> { ["種別"] = "GM_Point" }, "空間属性", null));
            }

            foreach (var kv in surfaces.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                if (refedSurfaceIDs.Contains(kv.Key)) continue;
                totalFeatures++;
                var ring = kv.Value;
                output.Features.Add(new GeoFeatureRecord(
                    Geometry<GeoPointRecord>.Polygon(ring.Outer, ring.Holes),
                    kv.Key, new Dictionary<string, string> { ["種別"] = "GM_Surface" },
                    "空間属性", null));
            }

            // One count entry is added per map root, so an archive with two maps gives two such
            // entries.
            info.Add($"GM_Point {pointsByID.Count.ToString(inv)}"
                + $"・GM_Curve {curves.Count.ToString(inv)}"
                + $"・GM_Surface {surfaces.Count.ToString(inv)}");
        }

        // Headers list attribute keys by first appearance across features, taking each feature's
        // own keys in ordinal order; a key already listed is not repeated.
        foreach (var rec in output.Features)
            foreach (var k in rec.Attributes.Keys.OrderBy(x => x, StringComparer.Ordinal))
                if (!headerSet.Contains(k)) headerSet.Add(k);
        output.Headers = headerSet;

        // Also reached when every map is valid but no geometry resolved.
        if (output.Features.Count == 0)
            throw new GeoFileException(GeoFileErrorKind.NoPoints, "");

        output.Info = output.GeometrySummary + "（" + string.Join("・", info) + "）";
        return output;
    }

    /// <summary>Reads X/Y; null unless both are present and numeric. No offset applied.</summary>
    internal static GeoPointRecord? PointFromXY(ChizuXmlNode node)
    {
        // X is read into X and Y into Y exactly as written, with no swapping; both child texts
        // must exist and parse, or the point is rejected.
        if (node.TextOf("X") is not { } xs || node.TextOf("Y") is not { } ys)
            return null;
        if (SwiftDouble.Parse(xs) is not double x || SwiftDouble.Parse(ys) is not double y)
            return null;
        return new GeoPointRecord { X = x, Y = y };
    }

    /// <summary>Equal only when X and Y both match (optional compared with optional).</summary>
    internal static bool SwiftSamePoint(GeoPointRecord a, GeoPointRecord b) =>
        a.X == b.X && a.Y == b.Y;

    private static List<GeoPointRecord> SwiftBoundaryCoordinates(
        ChizuXmlNode node, ref Dictionary<string, List<GeoPointRecord>> curves)
    {
        // Curves are appended in generator order. Each one is copied, so reversing it never
        // changes the stored curve that boundary lines also use.
        var outer = new List<GeoPointRecord>();
        foreach (var child in node.All("GM_CompositeCurve.generator"))
        {
            // A generator without an idref looks up the empty key and contributes nothing unless
            // some curve has an empty id.
            var cid = child.Attrs.GetValueOrDefault("idref") ?? "";
            var next = curves.TryGetValue(cid, out var stored)
                ? stored.ToList()
                : new List<GeoPointRecord>();

            // Only reverse the child when its END, not its start, meets the last point so far.
            if (outer.Count > 0 && next.Count > 0)
            {
                var lastJoint = outer[^1];
                var childStart = next[0];
                var childEnd = next[^1];

                // Example: after [p1,p2,p3], a curve [p5,p4,p3] ends at p3 but does not start
                // there, so it becomes [p3,p4,p5]; a curve that already starts at p3 is left as
                // is.
                if (!SwiftSamePoint(lastJoint, childStart) && SwiftSamePoint(lastJoint, childEnd))
                    next.Reverse();
            }

            // Drop the shared node when still adjacent after orientation.
            if (outer.Count > 0 && next.Count > 0 && SwiftSamePoint(outer[^1], next[0]))
                next.RemoveAt(0);

            // Continuing the example, the shared p3 has just been removed, so the ring grows to
            // [p1,p2,p3,p4,p5] with no repeated joint.
            outer.AddRange(next);
        }

        // A closing curve [p5,p1] adds p1 a second time; because it equals the first point it is
        // removed, so the returned ring is open and its closure is implied.
        if (outer.Count >= 2 && SwiftSamePoint(outer[0], outer[^1]))
            outer.RemoveAt(outer.Count - 1);

        return outer;
    }

    internal static Dictionary<string, string> SwiftAttributes(ChizuXmlNode node)
    {
        // Only leaf children other than 形状 become attributes, keyed by element name with trimmed
        // text; blank values are dropped, and a repeated element name keeps the last value.
        var result = new Dictionary<string, string>();
        foreach (var child in node.Children)
        {
            if (child.Name == "形状" || child.Children.Count > 0) continue;
            var value = child.Text.ToString().Trim();
            if (value.Length > 0) result[child.Name] = value;
        }
        return result;
    }
}

/// <summary>Parser for CityGML (Building lod0RoofEdge / lod0FootPrint / Point).</summary>
public static class CityGmlFormat
{
    /// <summary>
    /// Reset to empty by each Read on the same thread, and set only when the feature cap stopped
    /// reading.
    /// </summary>
    [ThreadStatic] public static string? LastReadNote;
    /// <summary>
    /// Not thread-static: all threads share this cap, and it counts polygons and points together
    /// across every file in one Read.
    /// </summary>
    public static int Limit = 100_000;

    public static GeoFeatureSet Read(byte[] data)
    {
        LastReadNote = "";
        var xml = new List<byte[]>();
        // Same archive handling as the map reader, but keeping .gml entries instead of .xml
        // entries.
        if (data.Length >= 2 && data[0] == 0x50 && data[1] == 0x4B)
        {
            foreach (var e in MiniZip.Unzip(data))
                if (e.Name.ToLowerInvariant().EndsWith(".gml", StringComparison.Ordinal)
                    && !e.Name.Contains("__MACOSX"))
                    xml.Add(e.Data);
        }
        else xml.Add(data);

        // The coordinate system is fixed to JGD2011 geographic, with TP heights; nothing in the
        // files is inspected to decide it.
        var output = new GeoFeatureSet
        {
            EncodingName = "UTF-8",
            SourceCRS = new CoordRef(Datum.Jgd2011, Zone.Geographic),
            SourceCRSOrigin = "PLATEAU（EPSG:6697）",
            Sidecar = new CrsSidecar { HeightInfo = new CrsSidecar.Height { Datum = "TP" } },
        };

        var limited = false;
        foreach (var b in xml)
        {
            // Each parser receives only the remaining budget. With a cap of 100000 and 60000
            // features from the first file, the second file may add 40000. Once one file hits the
            // cap, the remaining files are not parsed.
            var parser = new CityGmlParser(Limit - output.Features.Count);
            XmlSax.Parse(b, parser);
            output.Features.AddRange(parser.Features);
            if (parser.HitLimit) { limited = true; break; }
        }

        // Headers are fixed; point features carry only 種別, not gml_id.
        output.Headers = new List<string> { "種別", "gml_id" };
        if (output.Features.Count == 0)
            throw new GeoFileException(GeoFileErrorKind.ParseFailed,
                "lod0 の面（lod0RoofEdge／lod0FootPrint）と点が見つかりませんでした（PLATEAU 以外の CityGML か、lod0 の無いデータ）");
        if (limited)
            LastReadNote = "要素が " + Limit.ToString(CultureInfo.InvariantCulture) + " 件を超えたので途中で止めました";
        output.Info = output.GeometrySummary + "（PLATEAU EPSG:6697・lod0 の面と点だけ"
            + (limited ? "・上限で停止" : "") + "）";
        return output;
    }

    /// <summary>
    /// CityGML の座標は「緯度 経度」の順。
    /// 数値の個数が 3 の倍数かつ 12 以上なら 3D（緯度 経度 高さ）、それ以外は 2D。
    /// 始点と同じ末尾の点は落とす。
    /// </summary>
    private static List<GeoPointRecord> ParseCoordinates(string s)
    {
        var ns = XmlSax.Numbers(s);
        // Examples: 12 numbers are read as four 3D points, 8 numbers as four 2D points, and 9
        // numbers as 2D because 9 is under 12.
        var dim = ns.Count % 3 == 0 && ns.Count >= 12 ? 3 : 2;
        var points = new List<GeoPointRecord>();
        // Numbers left over after the last full tuple are ignored, so 9 numbers in 2D give four
        // points and the ninth is dropped.
        for (var i = 0; i + dim - 1 < ns.Count; i += dim)
            points.Add(new GeoPointRecord
            {
                Lat = ns[i],
                Lon = ns[i + 1],
                Height = dim == 3 ? ns[i + 2] : null,
            });
        // Only latitude and longitude are compared, so a closing point with a different height is
        // still dropped.
        if (points.Count >= 2
            && points[0].Lat == points[^1].Lat && points[0].Lon == points[^1].Lon)
            points.RemoveAt(points.Count - 1);
        return points;
    }

    /// <summary>
    /// A streaming handler that holds just enough state to assemble one lod0 polygon at a time.
    /// Features are added as their closing tags arrive, and AbortParsing stops the stream once this
    /// file's limit is reached.
    /// </summary>
    private sealed class CityGmlParser : XmlSaxHandler
    {
        private readonly int limit;
        public bool HitLimit { get; private set; }
        public List<GeoFeatureRecord> Features { get; } = new();

        public CityGmlParser(int limit) => this.limit = limit;

        /// <summary>
        /// Local names of the open elements. The current element is still on top when EndElement
        /// runs, so stack[^2] is its parent.
        /// </summary>
        private readonly List<string> stack = new();
        /// <summary>
        /// Holds the gml:id of the most recently opened Building; it becomes the polygon name and
        /// its gml_id attribute.
        /// </summary>
        private string buildingID = "";
        private bool inLod0;
        private string ringKind = "";
        private List<GeoPointRecord> outer = new();
        private List<List<GeoPointRecord>> holes = new();
        private readonly StringBuilder text = new();
        private string pointID = "";
        /// <summary>
        /// One counter is shared by polygons and points for fallback names, so unnamed features are
        /// numbered like B1, P2, B3 in arrival order.
        /// </summary>
        private int n;

        public override void StartElement(string elementName, System.Xml.XmlReader attributes)
        {
            var name = XmlSax.Local(elementName);
            stack.Add(name);
            switch (name)
            {
                case "Building":
                    buildingID = attributes.GetAttribute("gml:id") ?? "";
                    break;
                case "lod0RoofEdge":
                case "lod0FootPrint":
                    // Each lod0 element starts a fresh polygon, discarding the rings of any
                    // earlier one.
                    inLod0 = true;
                    outer = new List<GeoPointRecord>();
                    holes = new List<List<GeoPointRecord>>();
                    break;
                case "exterior":
                case "interior":
                    // The ring kind is recorded only inside lod0 and lasts until the next exterior
                    // or interior tag; it decides where each posList goes.
                    if (inLod0) ringKind = name;
                    break;
                case "posList":
                case "pos":
                    // The buffer collects all character data, but clearing it here means only the
                    // text after the latest pos or posList start is parsed.
                    text.Clear();
                    break;
                case "Point":
                    pointID = attributes.GetAttribute("gml:id") ?? "";
                    break;
            }
        }

        public override void Characters(string s) => text.Append(s);

        public override void EndElement(string elementName)
        {
            var name = XmlSax.Local(elementName);
            switch (name)
            {
                case "posList":
                    if (!inLod0) break;
                    var coords = ParseCoordinates(text.ToString());
                    // A second exterior replaces the first, while each interior adds a hole; holes
                    // under three points are filtered out when the polygon is built.
                    if (ringKind == "exterior") outer = coords;
                    else if (ringKind == "interior") holes.Add(coords);
                    break;
                case "lod0RoofEdge":
                case "lod0FootPrint":
                    inLod0 = false;
                    if (outer.Count >= 3)
                    {
                        n++;
                        var id = buildingID.Length == 0
                            ? "B" + n.ToString(CultureInfo.InvariantCulture)
                            : buildingID;
                        Features.Add(new GeoFeatureRecord(
                            Geometry<GeoPointRecord>.Polygon(outer, holes.Where(h => h.Count >= 3)), id,
                            new Dictionary<string, string> { ["種別"] = name, ["gml_id"] = buildingID },
                            "Building", null));
                        // Reaching this file's limit marks the parser, so Read stops after this
                        // file.
                        if (Features.Count >= limit) { HitLimit = true; AbortParsing(); }
                    }
                    break;
                case "pos":
                    if (!inLod0)
                    {
                        // lod0 外の Point だけ。GML の <Point><pos> は「緯度 経度」順。
                        if (stack.Count < 2 || stack[^2] != "Point") break;
                        // The pos must sit directly under Point, and only positions with at least
                        // two numbers count; a third number becomes the height.
                        var p = XmlSax.Numbers(text.ToString());
                        if (p.Count < 2) break;
                        n++;
                        var point = new GeoPointRecord
                        {
                            Lat = p[0],
                            Lon = p[1],
                            Height = p.Count >= 3 ? p[2] : null,
                            Name = pointID.Length == 0 ? "P" + n.ToString(CultureInfo.InvariantCulture) : pointID,
                        };
                        Features.Add(new GeoFeatureRecord(Geometry<GeoPointRecord>.Point(point), point.Name,
                            new Dictionary<string, string> { ["種別"] = "Point" }, "Point", null));
                        if (Features.Count >= limit) { HitLimit = true; AbortParsing(); }
                    }
                    break;
            }
            // The pop comes last so the current element stays visible to the parent check above;
            // the guard avoids failing on an end tag that has no matching start.
            if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
        }
    }
}
