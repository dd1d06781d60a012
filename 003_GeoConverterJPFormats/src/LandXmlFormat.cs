/*
 * Reads and writes a minimal subset of LandXML. A streaming reader collects CgPoint coordinates,
 * PlanFeature segment chains, the CoordinateSystem attributes and counts of Alignment, Parcel and
 * Surface elements, and Read turns these into point, line and polygon features. CoordRefFrom
 * supplies the coordinate reference, and whether that reference is projected decides if the first
 * two numbers are X/Y or latitude/longitude. Write does the reverse for one chosen output
 * reference, emitting each polygon ring as a closed chain of Line segments that Read recognises
 * again. Side results go to the per-thread LastReadNote and LastWriteSummary, which are meaningful
 * only right after the call on the same thread.
 */
using System.Globalization;
using System.Text;
using System.Xml;

// LandXML 最小読取・書出（要件のまとめ 第4巻 9.8 章・4.4.1 節・第3巻 2.5 節・付録C 節）。
//
// 読むのは <CgPoints> の座標と <PlanFeatures> の線。座標系は <CoordinateSystem> の属性と
// horizontalDatum から決める（epsgCode があれば最優先、CrsWkt の逆引きに回す）。
using AttrDict = System.Collections.Generic.Dictionary<string, string>;

namespace GeoConverterJP.Formats;

public static class LandXmlFormat
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in every number written or parsed here,
    /// whatever the thread's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---- 読取 ----

    /// <summary>ルート要素がない・XML として読めない場合は <see cref="GeoFileException.ParseFailed"/>。
    /// 座標系を拾えないときは <see cref="GeoFileException.CrsUnknown"/> ではなく値なしで返し、
    /// UI に入力座標系のピッカーを出させる（<see cref="LastReadNote"/> を参照）。</summary>
    [ThreadStatic] public static string LastReadNote;
    /// <summary>
    /// Both fields are per-thread and overwritten by the next Read or Write on that thread.
    /// LastReadNote is reset to empty at the start of every Read. LastWriteSummary is assigned only
    /// after the whole document is built, so a throwing Write leaves the previous value.
    /// </summary>
    [ThreadStatic] public static LandXmlWriteSummary LastWriteSummary;

    /// <summary>LandXML を読み取る（第3巻 2.5.1 節・要件のまとめ 付録C節 C.10）。</summary>
    public static GeoFeatureSet Read(byte[] data)
    {
        // Cleared first so that a note from an earlier read on this thread never survives into a
        // later one.
        LastReadNote = "";
        var p = new LandXmlParserDelegate();
        try
        {
            // Parse fills the delegate's lists; an XmlException from malformed markup is rewrapped
            // as ParseFailed with the reader's message.
            p.Parse(data);
        }
        catch (XmlException ex)
        {
            throw new GeoFileException(GeoFileErrorKind.ParseFailed,
                "LandXML として読み取れません（" + ex.Message + "）");
        }
        // SawRoot is true only if the outermost element's local name is LandXML, so well-formed
        // XML of another kind is rejected here.
        if (!p.SawRoot)
            throw new GeoFileException(GeoFileErrorKind.ParseFailed,
                "ルート要素が LandXML ではありません");
        var set = new GeoFeatureSet { EncodingName = "UTF-8" };
        var notes = new List<string>();
        // Stays true when no reference is found, so coordinates are then stored as X and Y rather
        // than latitude and longitude.
        bool projected = true;
        if (CoordRefFrom(p.CoordinateSystem) is CoordRef src)
        {
            set.SourceCRS = src;
            set.SourceCRSOrigin = "CoordinateSystem";
            projected = src.Zone.IsProjected;
            notes.Add("CoordinateSystem: " + src.DisplayName());
        }
        else
        {
            // 拾えないときは CrsUnknown にせず値なしで返し、UI に入力座標系のピッカーを出させる
            LastReadNote = "<CoordinateSystem> から座標系を判定できません。入力座標系を選んでください（第4巻 9 章）";
            if (p.CoordinateSystem.TryGetValue("name", out var csName))
                notes.Add($"CoordinateSystem name=\"{csName}\"");
        }

        // seq counts points and plan features together, so fallback names continue across both
        // loops. With three CgPoints, an unnamed first PlanFeature becomes L4, and skipped points
        // still use up a number.
        int seq = 0;
        // Attribute keys in first-seen order across all points, with each point's new keys added
        // in ordinal order; this list becomes set.Headers.
        var headers = new List<string>();

        foreach (var cgp in p.Points)
        {
            seq++;
            // Points with fewer than two numbers are counted as skipped, not treated as errors.
            if (ParsePt(cgp.Nums, projected) is not GeoPointRecord pt) { set.SkippedCount++; continue; }
            // The name falls back from name, to oID, to P plus the running number. Only name is
            // removed from the attributes, so an oID used as the name also remains an attribute.
            string name = cgp.Attrs.TryGetValue("name", out var nm) ? nm
                        : cgp.Attrs.TryGetValue("oID", out var oid) ? oid : $"P{seq.ToString(Inv)}";
            // A new dictionary is built so that removing name does not alter the parser's
            // dictionary.
            var attrs = new AttrDict(cgp.Attrs);
            attrs.Remove("name");
            foreach (var k in attrs.Keys.OrderBy(k => k, StringComparer.Ordinal))
                if (!headers.Contains(k)) headers.Add(k);
            pt = pt with { Name = name, Attributes = attrs };
            set.Features.Add(new GeoFeatureRecord(Geometry<GeoPointRecord>.Point(pt), name,
                new AttrDict(attrs), cgp.Layer));
        }
        // Requires exact equality of all four coordinates, so a chain counts as closed only when
        // its last vertex repeats the first exactly.
        static bool Same(GeoPointRecord a, GeoPointRecord b) =>
            a.X == b.X && a.Y == b.Y && a.Lat == b.Lat && a.Lon == b.Lon;

        // <PlanFeature> は線要素。閉じたら面、開いていれば折線。
        foreach (var pf in p.PlanFeatures)
        {
            seq++;
            // The chain takes the start of the first usable segment and then only the end of each
            // segment, so segments are assumed to follow one another. A segment missing Start or
            // End numbers is dropped.
            var ring = new List<GeoPointRecord>();
            foreach (var seg in pf.Segments)
            {
                var s = ParsePt(seg.Start, projected);
                var e = ParsePt(seg.End, projected);
                if (s is null || e is null) continue;
                if (ring.Count == 0) ring.Add(s);
                ring.Add(e);
                // Curve, Spiral and IrregularLine keep only their endpoints, and a note is added
                // for each such segment.
                if (seg.Kind is not "Line") notes.Add($"PlanFeature {pf.Name}: {seg.Kind} は始点・終点だけ");
            }
            string nm = pf.Name.Length == 0 ? $"L{seq.ToString(Inv)}" : pf.Name;
            // Closed chains of at least four points become polygons with the repeated closing
            // point removed. For example, four Line segments around a square give five points and
            // a four-vertex polygon. A closed chain of three points falls through to a line.
            if (ring.Count >= 4 && Same(ring[0], ring[^1]))
                set.Features.Add(new GeoFeatureRecord(Geometry<GeoPointRecord>.Polygon(ring.Take(ring.Count - 1)),
                    nm, new AttrDict(pf.Attrs)));
            else if (ring.Count >= 2)
                set.Features.Add(new GeoFeatureRecord(Geometry<GeoPointRecord>.Line(ring), nm,
                    new AttrDict(pf.Attrs)));
            else set.SkippedCount++;
        }

        // Alignment, Surface and Parcel counts are reported in key order, and only when nonzero.
        foreach (var kv in p.Ignored.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            if (kv.Value > 0) notes.Add($"{kv.Key} {kv.Value.ToString(Inv)} 件は読まない");
        set.Headers = headers;
        // Thrown only after all parsing, so a file whose entries were all skipped fails the same
        // way as one with none.
        if (set.Features.Count == 0) throw new GeoFileException(GeoFileErrorKind.NoPoints);
        // Info is the geometry summary followed by the notes, joined with ・ inside full-width
        // parentheses, or the bare summary when there are no notes.
        set.Info = set.GeometrySummary + (notes.Count == 0 ? "" : "（" + string.Join("・", notes) + "）");
        return set;
    }
    /// <summary>
    /// The first number goes to X or latitude and the second to Y or longitude, depending on
    /// projected. A third becomes Height, any further numbers are ignored, and fewer than two
    /// return null.
    /// </summary>
    static GeoPointRecord? ParsePt(List<double> nums, bool projected)
    {
        if (nums.Count < 2) return null;
        var pt = new GeoPointRecord();
        if (!projected) { pt = pt with { Lat = nums[0], Lon = nums[1] }; }
        else { pt = pt with { X = nums[0], Y = nums[1] }; }
        if (nums.Count >= 3) pt = pt with { Height = nums[2] };
        return pt;
    }
    /// <summary>CoordinateSystem の属性から CoordRef を作る。epsgCode を最優先、
    /// 次に名前から測地系を拾い、系番号（「CS 」のローマ数字、または「系」の前の数字）で判定する。</summary>
    public static CoordRef? CoordRefFrom(IReadOnlyDictionary<string, string> attrs)
    {
        // A parsable epsgCode wins. If CrsWkt has no mapping for it, the method falls back to
        // matching names instead of failing.
        if (attrs.TryGetValue("epsgCode", out var epsg)
            && int.TryParse(epsg, NumberStyles.AllowLeadingSign, Inv, out int code)
            && CrsWkt.CoordRefFromEpsg(code) is CoordRef c) return c;
        var names = new List<string>();
        foreach (var k in new[] { "name", "desc", "horizontalDatum", "datum" })
            if (attrs.TryGetValue(k, out var v)) names.Add(v);
        // name, desc, horizontalDatum and datum are joined with spaces and upper-cased, so the
        // matching below ignores case and may hit in any of them.
        string text = string.Join(" ", names).ToUpperInvariant();
        if (text.Length == 0) return null;
        Datum? datum;
        // Among the JGD2024-family datums other than plain Jgd2024, the one with the longest
        // RawValue that appears after an opening parenthesis wins, so a longer name is tried
        // before any shorter one. With no such match the datum is Jgd2024.
        if (text.Contains("JGD2024"))
            datum = DatumExtensions.AllCases.Where(d => d.IsJgd2024Family() && d != Datum.Jgd2024)
                .OrderByDescending(d => d.RawValue().Length)
                .Select(d => (Datum?)d)
                .FirstOrDefault(d => text.Contains("(" + d!.Value.RawValue().ToUpperInvariant(), StringComparison.Ordinal))
                ?? Datum.Jgd2024;
        else if (text.Contains("JGD2011")) datum = Datum.Jgd2011;
        else if (text.Contains("JGD2000")) datum = Datum.Jgd2000;
        else if (text.Contains("WGS")) datum = Datum.Wgs84;
        else if (text.Contains("TOKYO")) datum = Datum.Tokyo;
        else datum = null;
        // Without a recognised datum no zone search is done, and null is returned even if a zone
        // number is present.
        if (datum is not Datum dt) return null;
        // The first form is CS or CS_ followed by a run of the letters I, V and X. That run is
        // compared with CrsWkt.ZoneRoman for zones 1 to 19, and a text with no match falls through
        // to the 系 form.
        int i = text.IndexOf("CS ", StringComparison.Ordinal);
        if (i < 0) i = text.IndexOf("CS_", StringComparison.Ordinal);
        if (i >= 0)
        {
            int st = i + 3, u = 0;
            while (st + u < text.Length && text[st + u] is 'I' or 'V' or 'X') u++;
            string roman = text.Substring(st, u);
            for (int z = 1; z <= 19; z++)
                if (CrsWkt.ZoneRoman(z) == roman) return new CoordRef(dt, Zone.Jp(z));
        }
        int idx = text.IndexOf('系');
        if (idx >= 0)
        {
            string head = text.Substring(0, idx);
            // Only the last two characters before 系 are examined and their digits kept: 第9系 gives
            // 9 and 12系 gives 12. Zones outside 1 to 19 return null.
            string digits = new string((head.Length > 2 ? head[^2..] : head).Where(char.IsNumber).ToArray());
            if (int.TryParse(digits, NumberStyles.AllowLeadingSign, Inv, out int num) && num >= 1 && num <= 19)
                return new CoordRef(dt, Zone.Jp(num));
        }
        return null;
    }

    /// <summary>LandXML の読取用。</summary>
    private sealed class LandXmlParserDelegate
    {
        public bool SawRoot;
        public sealed class Point
        {
            public AttrDict Attrs = new();
            public List<double> Nums = new();
            public string Layer;
        }
        public sealed class Segment
        {
            public string Kind = "";
            public List<double> Start = new(), End = new();
        }
        public sealed class PlanFeature
        {
            public string Name = "";
            public AttrDict Attrs = new();
            public List<Segment> Segments = new();
        }

        /// <summary>
        /// Replaced by the attributes of the last CoordinateSystem element seen. It stays empty
        /// when there is none, which CoordRefFrom turns into null.
        /// </summary>
        public AttrDict CoordinateSystem = new();
        public List<Point> Points = new();
        public List<PlanFeature> PlanFeatures = new();
        /// <summary>
        /// Pre-seeded with zero so each of the three kinds always has an entry when Read reports
        /// them.
        /// </summary>
        public Dictionary<string, int> Ignored = new()
        { ["Alignment"] = 0, ["Surface"] = 0, ["Parcel"] = 0 };

        /// <summary>
        /// Splits on any whitespace and keeps only tokens for which SwiftDouble.Parse gives a
        /// value. Dropped tokens move the later numbers up one position.
        /// </summary>
        private static List<double> Nums(string s)
        {
            var l = new List<double>();
            foreach (string w in s.Split(null as char[], StringSplitOptions.RemoveEmptyEntries))
            {
                if (SwiftDouble.Parse(w) is double d) l.Add(d);
            }
            return l;
        }

        public void Parse(byte[] data)
        {
            // DTDs are skipped, no external resource is resolved, and comments and processing
            // instructions never reach the switch, so they cannot add to element text.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore, XmlResolver = null,
                IgnoreComments = true, IgnoreProcessingInstructions = true,
                CloseInput = true,
            };
            using var ms = new MemoryStream(data, writable: false);
            using var r = XmlReader.Create(ms, settings);
            while (r.Read())
            {
                switch (r.NodeType)
                {
                    case XmlNodeType.Element:
                        // IsEmptyElement is read before walking the attributes because it reports
                        // false while the reader sits on an attribute.
                        string name = r.LocalName; bool empty = r.IsEmptyElement;
                        var attrs = new AttrDict();
                        if (r.HasAttributes)
                        {
                            while (r.MoveToNextAttribute()) attrs[r.Name] = r.Value;
                            // Returns from the last attribute to the element node before the next
                            // Read.
                            r.MoveToElement();
                        }
                        DidStartElement(name, attrs);
                        // XmlReader gives an empty element such as <CgPoint/> no EndElement node,
                        // so the end handler is called here to keep depth balanced and close the
                        // element's state.
                        if (empty) DidEndElement(name);
                        break;
                    case XmlNodeType.EndElement:
                        DidEndElement(r.LocalName);
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        // All text goes into one buffer. The starts of CgPoint, Start and End
                        // clear it, so at their end it holds just their content, including text
                        // from any nested elements.
                        text.Append(r.Value); break;
                }
            }
        }

        /// <summary>
        /// Element nesting level, incremented on every start and decremented on every end; 1 means
        /// the root.
        /// </summary>
        private int depth;
        /// <summary>
        /// Name of the enclosing CgPoints group, copied to each point as its layer. It is null
        /// outside a group or when the group has no name.
        /// </summary>
        private string cgLayer;
        /// <summary>
        /// Attributes of the open CgPoint; null between points, so a CgPoint end with no matching
        /// start adds nothing.
        /// </summary>
        private AttrDict pointAttrs;
        private readonly StringBuilder text = new();

        private void DidStartElement(string name, AttrDict attributes)
        {
            depth++;
            // Only a depth-1 element sets SawRoot, so a LandXML element nested deeper does not
            // count.
            if (depth == 1) SawRoot = name == "LandXML";
            switch (name)
            {
                case "CoordinateSystem":
                    CoordinateSystem = attributes; break;
                case "CgPoints":
                    cgLayer = attributes.TryGetValue("name", out string l) ? l : null; break;
                case "CgPoint":
                    pointAttrs = attributes; text.Clear(); break;
                case "PlanFeature":
                    // A new PlanFeature replaces any open one, and its name is taken out of the
                    // attribute copy.
                    current = new PlanFeature
                    {
                        Name = attributes.TryGetValue("name", out string n) ? n : "",
                        Attrs = attributes.Where(kv => kv.Key != "name")
                                          .ToDictionary(kv => kv.Key, kv => kv.Value),
                    };
                    break;
                case "Line": case "Curve": case "Spiral": case "IrregularLine":
                    // Segments outside a PlanFeature are ignored. Both coordinate lists are reset,
                    // so a segment missing Start or End yields an empty list, which ParsePt
                    // rejects in Read.
                    if (current is null) break;
                    segKind = name; segStart = new(); segEnd = new();
                    break;
                // Start and End capture numbers only inside a segment element.
                case "Start": inStart = segKind is not null; text.Clear(); break;
                case "End": inEnd = segKind is not null; text.Clear(); break;
                case "Alignment": case "Parcel": case "Surface":
                    Ignored[name] = (Ignored.TryGetValue(name, out int c) ? c : 0) + 1;
                    break;
            }
        }

        /// <summary>
        /// Kind of the open segment element; null outside one.
        /// </summary>
        private string segKind;
        private List<double> segStart = new(), segEnd = new();
        private bool inStart, inEnd;
        private PlanFeature current;

        private void DidEndElement(string name)
        {
            switch (name)
            {
                case "CgPoint":
                    // A point is added even with no numbers, and Read drops those with fewer than
                    // two.
                    if (pointAttrs is { } ca) Points.Add(new Point { Attrs = ca, Nums = Nums(text.ToString()), Layer = cgLayer });
                    pointAttrs = null; break;
                case "CgPoints": cgLayer = null; break;
                case "Start": if (inStart) segStart = Nums(text.ToString()); inStart = false; break;
                case "End": if (inEnd) segEnd = Nums(text.ToString()); inEnd = false; break;
                case "Line": case "Curve": case "Spiral": case "IrregularLine":
                    // The segment is kept only inside a PlanFeature and takes whatever Start and
                    // End numbers were captured.
                    if (segKind is { } k && current is not null)
                        current.Segments.Add(new Segment { Kind = k, Start = segStart, End = segEnd });
                    segKind = null; break;
                case "PlanFeature":
                    // A feature is added even without segments, and Read then counts it as
                    // skipped.
                    if (current is { } pf) PlanFeatures.Add(pf);
                    current = null; break;
            }
            depth--;
        }
    }

    /// <summary>LandXML を書き出す。UTF-8（BOM なし）。</summary>
    public static byte[] Write(ConversionResultSet result, FileWriteOptions options)
    {
        // Escapes the four characters that would break element text or a double-quoted attribute;
        // apostrophes are left, because every attribute here uses double quotes.
        static string Esc(string s) =>
            s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        // Clamps the requested index into the list: with two output refs, 5 becomes 1 and -1
        // becomes 0. With no refs the clamp yields 0, which the next check rejects.
        int refIndex = Math.Min(Math.Max(options.TargetRefIndex, 0), Math.Max(result.OutputRefs.Count - 1, 0));
        if (refIndex >= result.OutputRefs.Count)
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "出力座標系が指定されていません");
        var target = result.OutputRefs[refIndex];
        // Decides whether each vertex is written as X Y or as latitude longitude.
        bool projected = target.Zone.IsProjected;
        // LandXML は 1 ファイル＝1 座標参照系。平面直角の「自動」で頂点ごとに選ばれた系が
        // 1 つに定まらなければ中止して指定を求める。
        int? commonZone = null;
        // For an automatic zone, every vertex result at the chosen index with a zone above zero is
        // collected, and exactly one distinct zone is required. Vertices in zones 9 and 10 throw
        // with [9, 10], and no zones at all throws with an empty list.
        if (target.Zone.IsAuto)
        {
            var seen = new HashSet<int>();
            foreach (var f in result.CompleteFeatures)
                foreach (var v in f.Geometry.AllVertices)
                    if (refIndex < v.Results.Count && v.Results[refIndex] is { ZoneNumber: > 0 } v2) seen.Add(v2.ZoneNumber);
            if (seen.Count != 1)
            {
                string detail = string.Join(", ", seen.OrderBy(z => z).Select(z => z.ToString(Inv)));
                throw new GeoFileException(GeoFileErrorKind.ParseFailed,
                    "LandXML は 1 ファイル 1 座標参照系です。系を固定してください（頂点ごとに系が変わる: ["
                    + detail + "]）");
            }
            commonZone = seen.First();
        }
        // Counters for LandXmlWriteSummary. noHeight counts vertices whose source had a height but
        // whose output has none.
        int cgCount = 0, openCount = 0, closeCount = 0, holeCount = 0, noHeight = 0;
        var b = new StringBuilder();
        b.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        b.Append("<LandXML xmlns=\"http://www.landxml.org/schema/LandXML-1.2\" version=\"1.2\" language=\"Japanese\">\n");
        b.Append("<Units><Metric areaUnit=\"squareMeter\" linearUnit=\"meter\" volumeUnit=\"cubicMeter\" " +
                 "temperatureUnit=\"celsius\" pressureUnit=\"HPA\" angularUnit=\"decimal degrees\" " +
                 "directionUnit=\"decimal degrees\"/></Units>\n");
        // commonZone is null unless the zone was automatic; in that case it is the single zone
        // found above.
        string refName = CrsWkt.Name(target, commonZone);
        int? refEpsg = CrsWkt.Epsg(target, commonZone);
        b.Append($"<CoordinateSystem name=\"{Esc(refName)}\" horizontalDatum=\"{Esc(CrsWkt.DatumNames(target.Datum).Item1)}\"")
         .Append(refEpsg is int ce ? " epsgCode=\"" + ce.ToString(Inv) + "\"" : "")
         .Append("/>\n");
        b.Append($"<Application name=\"UwGCnv\" desc=\"{Esc(options.SourceFileName)}\"/>\n");
        var cgPoints = new List<string>();
        var planFeatures = new List<string>();
        // Points and plan features are collected separately so each group can be written inside
        // its own wrapper after the loop.
        foreach (var feature in result.CompleteFeatures)
        {
            // Annotation pairs become key=value joined by semicolons and go into desc for single
            // points and for every ring, but not for multipoint members.
            string extra = string.Join("; ", result.Annotations(feature).Select(a => a.Item1 + "=" + a.Item2));
            string? VertexText(ConvertedPoint v)
            {
                // Returns null when the vertex has no result at the chosen index or lacks the
                // needed coordinate pair, and the caller then drops the point or the whole ring.
                if (refIndex >= v.Results.Count || v.Results[refIndex] is not CoordinateValue c) return null;
                string basePart;
                if (projected)
                {
                    if (c.X is not double x || c.Y is not double y) return null;
                    // Projected values use four decimals and geographic ones nine; a height with
                    // three decimals is appended only when an orthometric height exists.
                    basePart = x.ToString("F4", Inv) + " " + y.ToString("F4", Inv);
                }
                else
                {
                    if (c.Latitude is not double lat || c.Longitude is not double lon) return null;
                    basePart = lat.ToString("F9", Inv) + " " + lon.ToString("F9", Inv);
                }
                if (c.OrthometricHeight is double h)
                    basePart += " " + h.ToString("F3", Inv);
                else if (v.Source.Height is not null) noHeight++;
                return basePart;
            }
            switch (feature.Geometry.Kind)
            {
                case GeometryKind.Point:
                    // A point without usable coordinates is omitted and not counted.
                    string text = VertexText(feature.Geometry.Points[0]);
                    if (text is not null)
                    { cgPoints.Add($"<CgPoint name=\"{Esc(feature.Source.Name)}\" desc=\"{Esc(extra)}\">{text}</CgPoint>"); cgCount++; }
                    break;
                case GeometryKind.MultiPoint:
                    for (int i = 0; i < feature.Geometry.Points.Count; i++)
                    {
                        // Multipoint members share the feature name with a 1-based suffix, such as
                        // name#1 and name#2.
                        string text2 = VertexText(feature.Geometry.Points[i]);
                        if (text2 is not null)
                        { cgPoints.Add($"<CgPoint name=\"{Esc(feature.Source.Name)}#{(i + 1).ToString(Inv)}\">{text2}</CgPoint>"); cgCount++; }
                    }
                    break;
                default:
                    {
                        // Each entry is one PlanFeature to write: its name, its vertices and
                        // whether it is closed.
                        var rings = new List<(string Name, List<ConvertedPoint> Ring, bool Polygon)>();
                        switch (feature.Geometry.Kind)
                        {
                            case GeometryKind.Line:
                                rings.Add((feature.Source.Name, feature.Geometry.Points, false));
                                break;
                            case GeometryKind.MultiLine:
                                for (int L = 0; L < feature.Geometry.Lines.Count; L++)
                                    rings.Add((feature.Source.Name + $"({(L + 1).ToString(Inv)})",
                                               feature.Geometry.Lines[L], false));
                                break;
                            case GeometryKind.Polygon:
                                // Only the first polygon of a Polygon geometry is written, and its
                                // holes get the suffixes (穴1), (穴2).
                                var p0 = feature.Geometry.Polygons[0];
                                rings.Add((feature.Source.Name, p0.Outer, true));
                                for (int h = 0; h < p0.Holes.Count; h++)
                                    rings.Add((feature.Source.Name + $"(穴{(h + 1).ToString(Inv)})",
                                               p0.Holes[h], true));
                                holeCount += p0.Holes.Count;
                                break;
                            case GeometryKind.MultiPolygon:
                                for (int p = 0; p < feature.Geometry.Polygons.Count; p++)
                                {
                                    var poly = feature.Geometry.Polygons[p];
                                    // Multipolygon parts are numbered from 1, and their holes
                                    // combine both suffixes, such as name(2)(穴1).
                                    rings.Add((feature.Source.Name + $"({(p + 1).ToString(Inv)})", poly.Outer, true));
                                    for (int h = 0; h < poly.Holes.Count; h++)
                                        rings.Add((feature.Source.Name + $"({(p + 1).ToString(Inv)})(穴{(h + 1).ToString(Inv)})",
                                                   poly.Holes[h], true));
                                    holeCount += poly.Holes.Count;
                                }
                                break;
                        }
                        foreach (var (ringName, ring, polygon) in rings)
                        {
                            var texts = ring.Select(VertexText).Where(a => a is not null).Select(a => a!).ToList();
                            // A ring is written only if every vertex converted and it has at least
                            // two vertices, so one failed vertex drops the whole ring rather than
                            // shortening it.
                            if (texts.Count != ring.Count || texts.Count < 2) continue;
                            // Polygon rings repeat the first vertex at the end, so four vertices
                            // become five points and four Line elements, which Read recognises as
                            // closed. An open line with three vertices gives two Line elements.
                            var seq = polygon ? texts.Append(texts[0]).ToList() : texts;
                            var sb = new StringBuilder($"<PlanFeature name=\"{Esc(ringName)}\" desc=\"{Esc(extra)}\"><CoordGeom>\n");
                            for (int i = 0; i < seq.Count - 1; i++)
                                sb.Append($"<Line><Start>{seq[i]}</Start><End>{seq[i + 1]}</End></Line>\n");
                            sb.Append("</CoordGeom></PlanFeature>");
                            planFeatures.Add(sb.ToString());
                            if (polygon) closeCount++; else openCount++;
                        }

                        break;
                    }
            }
        }
        // Stops when nothing was collected, so no document is produced with only the header
        // elements.
        if (cgPoints.Count == 0 && planFeatures.Count == 0)
            throw new GeoFileException(GeoFileErrorKind.NoFeatures);
        if (cgPoints.Count > 0)
            b.Append("<CgPoints>\n").Append(string.Join("\n", cgPoints)).Append("\n</CgPoints>\n");
        if (planFeatures.Count > 0)
            b.Append("<PlanFeatures>\n").Append(string.Join("\n", planFeatures)).Append("\n</PlanFeatures>\n");
        b.Append("</LandXML>\n");
        LastWriteSummary = new LandXmlWriteSummary(cgCount, openCount, closeCount, holeCount, noHeight);
        // Encoded as UTF-8 without a byte order mark; a null result from the encoder becomes
        // EncodeFailed.
        return TextEncodings.Encode(b.ToString(), TextEncodings.Utf8NoBom)
            ?? throw new GeoFileException(GeoFileErrorKind.EncodeFailed, "UTF-8");
    }
}

/// <summary>
/// Counts from the last successful Write. ClosedRings includes both outer rings and holes, and
/// Holes counts every hole, including those in rings that were skipped.
/// </summary>
public sealed record LandXmlWriteSummary(int Points, int OpenLines, int ClosedRings, int Holes, int MissingHeights);
