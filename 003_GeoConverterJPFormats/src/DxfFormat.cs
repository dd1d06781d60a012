/*
 * Reads ASCII DXF bytes into a GeoFeatureSet and writes converted results back as DXF text.
 * Reading decodes the bytes and splits them into code/value pairs, then groups the pairs by
 * SECTION. It takes the coordinate system and a shift from GEODATA in OBJECTS, turns ENTITIES into
 * point, line and polygon records, and names points after the nearest text found through a square
 * grid. Writing picks one output coordinate reference and emits HEADER, TABLES, BLOCKS, ENTITIES
 * and OBJECTS through a Writer that hands out sequential handles, then encodes as Shift_JIS or
 * UTF-8. Axis order is mirrored between Pt on read and XYZ on write, and per-thread static fields
 * carry the read note, timings and write summary back to the caller.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GeoConverterJP.Formats;

/// <summary>ASCII DXF（第4巻 10 章・DxfFormat.swift）。測量用途に絞った読み書き</summary>
public static class DxfFormat
{
    /// <summary>
    /// All numbers are formatted and written with the invariant culture, so the decimal separator
    /// is always '.' whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>既定は東軸。測量 CAD 流儀（東＝Y＝縦軸）ならシステム設定で</summary>
    public static bool XAxisNorth => FormatSettings.DxfXAxisNorth;
    /// <summary>
    /// A ThreadStatic field initializer would run only for the first thread, so the 0.5 default is
    /// supplied through the _textThresholdSet flag, and every thread sees 0.5 until it sets its own
    /// value.
    /// </summary>
    [ThreadStatic] private static double _textThreshold;
    [ThreadStatic] private static bool _textThresholdSet;
    public static double TextThreshold
    {
        get => _textThresholdSet ? _textThreshold : 0.5;
        set { _textThreshold = value; _textThresholdSet = true; }
    }
    /// <summary>
    /// Read resets this to an empty string and replaces it with a message when GEODATA is absent or
    /// its WKT cannot be resolved; it is per thread, so read it on the thread that called Read.
    /// </summary>
    [ThreadStatic] public static string? LastReadNote;
    /// <summary>
    /// Set by Write just before encoding, from counters kept while ENTITIES and OBJECTS are
    /// emitted.
    /// </summary>
    [ThreadStatic] public static DxfWriteSummary? LastWriteSummary;

    // ---------------- コード／値ペア ----------------

    private readonly record struct Pair(int Code, string Value);

    /// <summary>SP：先頭付近に $DWGCODEPAGE があれば優先、無ければ UTF-8 → Shift_JIS</summary>
    private static (string text, string label) Decode(byte[] data)
    {
        // Only the first 20000 bytes are searched for the code-page variable, decoded as UTF-8 for
        // this search alone; the full text is decoded below.
        string head = Encoding.UTF8.GetString(data, 0, Math.Min(20000, data.Length));
        Encoding? hint = null;
        int i = head.IndexOf("$DWGCODEPAGE", StringComparison.Ordinal);
        if (i >= 0)
        {
            int start = i + "$DWGCODEPAGE".Length;
            // Up to 120 characters after the variable name are scanned, enough to cover the
            // following code and value lines; a value containing "932" hints Shift_JIS, one
            // containing "UTF" hints UTF-8, anything else gives no hint.
            string w = head.Substring(start, Math.Min(120, head.Length - start)).ToUpperInvariant();
            if (w.Contains("932")) hint = TextEncodings.Cp932;
            else if (w.Contains("UTF")) hint = TextEncodings.Utf8NoBom;
        }
        // Candidates are tried in order: the hinted encoding, then UTF-8, then Shift_JIS; a hint
        // equal to a later entry is simply tried twice.
        var candidates = new List<(Encoding enc, string label)>();
        if (hint != null) candidates.Add((hint, hint.CodePage == 65001 ? "UTF-8" : "Shift-JIS"));
        candidates.Add((TextEncodings.Utf8NoBom, "UTF-8"));
        candidates.Add((TextEncodings.Cp932, "Shift-JIS"));
        foreach (var (enc, label) in candidates)
        {
            // A candidate whose decoding throws DecoderFallbackException is skipped; the returned
            // label becomes EncodingName on the feature set.
            try { return (enc.GetString(data), label); }
            catch (DecoderFallbackException) { }
        }
        // Encoding.UTF8 replaces invalid bytes instead of throwing, so this last step always
        // yields text.
        return (Encoding.UTF8.GetString(data), "UTF-8");
    }

    /// <summary>SP Int(word):Int?（コードは数字のみ。「1.0」などは nil）</summary>
    internal static int? ParseCode(ReadOnlySpan<char> s)
    {
        // Spaces and tabs are trimmed at both ends because code lines are usually right-aligned,
        // such as "  0" or " 10".
        int a = 0, b = s.Length;
        while (a < b && (s[a] == ' ' || s[a] == '\t')) a++;
        while (b > a && (s[b - 1] == ' ' || s[b - 1] == '\t')) b--;
        bool neg = false;
        if (a < b && (s[a] == '-' || s[a] == '+')) { neg = s[a] == '-'; a++; }
        // Empty or sign-only input returns null, and so do more than nine digits, which keeps v
        // within int range: the largest accepted magnitude, 999999999, fits.
        if (a >= b || b - a > 9) return null;
        int v = 0;
        for (; a < b; a++)
        {
            char c = s[a];
            // Any non-digit, such as the dot in "1.0", means the line is not a code.
            if (c is < '0' or > '9') return null;
            v = v * 10 + (c - '0');
        }
        return neg ? -v : v;
    }

    private static List<Pair> Pairs(string text)
    {
        var out_ = new List<Pair>(text.Length / 12 + 1);
        ReadOnlySpan<char> buf = text.AsSpan();
        int pos = 0;
        // 値は消費時に切り出す（事前の string 分割を持たない）
        while (NextLine(buf, ref pos, out int cs, out int ce))
        {
            int? code = ParseCode(buf[cs..ce]);
            // A line that is not an integer code is skipped on its own, so the very next line is
            // tried as a code; a stray line therefore shifts the pairing by one line instead of
            // ending the read.
            if (code == null) continue;
            // A final code line with no value line after it is dropped.
            if (!NextLine(buf, ref pos, out int vs, out int ve)) break;
            // Only the value is copied into a new string; code lines are parsed straight from the
            // span.
            out_.Add(new Pair(code.Value, new string(buf[vs..ve])));
        }
        return out_;
    }

    /// <summary>SP lines()：行区切りは \n \r \r\n。末尾の余分な改行で空行を足さない</summary>
    private static bool NextLine(ReadOnlySpan<char> buf, ref int pos, out int start, out int end)
    {
        end = start = pos;
        if (pos >= buf.Length) return false;
        start = pos;
        while (pos < buf.Length && buf[pos] != '\n' && buf[pos] != '\r') pos++;
        end = pos;
        if (pos < buf.Length)
            pos += (buf[pos] == '\r' && pos + 1 < buf.Length && buf[pos + 1] == '\n') ? 2 : 1;
        return true;
    }

    // ---------------- 読む ----------------

    /// <summary>
    /// 読み取り時間の切り分け記録（記録のみ：結果には効かない）。
    /// 段 ms の列。読み込みが止まったと見えるときの数字はここを見る（タイマー名をメッセージに）。
    /// </summary>
    [ThreadStatic] public static string? LastReadTimings;

    /// <summary>
    /// Runs as timed stages: decode, pair, split sections, read GEODATA, group entities, build
    /// geometry, match text to points, finish; throws ParseFailed when no SECTION pair exists and
    /// NoPoints when no feature results.
    /// </summary>
    public static GeoFeatureSet Read(byte[] data)
    {
        LastReadNote = "";
        var sw = Stopwatch.StartNew();
        var tl = new List<string>();
        // Each Mark appends "stage milliseconds", restarts the stopwatch and rewrites
        // LastReadTimings, so after an exception the field still lists the stages that finished.
        void Mark(string s) { tl.Add($"{s} {(long)sw.Elapsed.TotalMilliseconds}"); sw.Restart(); LastReadTimings = string.Join("・", tl); }
        var (text, encLabel) = Decode(data);
        Mark("decode");
        var pairs = Pairs(text);
        Mark("pairs");
        if (!pairs.Any(p => p.Code == 0 && p.Value == "SECTION"))
            throw new GeoFileException(GeoFileErrorKind.ParseFailed,
                "DXF（ASCII）として読み取れません（SECTION がありません）。DWG・バイナリ DXF は対象外です（第4巻 10 章）");

        // SECTION／ENDSEC
        var sections = new Dictionary<string, List<Pair>>();
        // SECTION sets wantName, the next code-2 value names the section, and pairs arriving while
        // cur is null are dropped; a repeated section name replaces the earlier list.
        List<Pair>? cur = null;
        bool wantName = false;
        foreach (var p in pairs)
        {
            if (p.Code == 0 && p.Value == "SECTION") { wantName = true; cur = null; continue; }
            if (wantName && p.Code == 2) { cur = new List<Pair>(); sections[p.Value] = cur; wantName = false; continue; }
            if (p.Code == 0 && p.Value == "ENDSEC") { cur = null; continue; }
            cur?.Add(p);
        }
        Mark("sections");
        var res = new GeoFeatureSet { EncodingName = encLabel };

        // ---- OBJECTS の GEODATA（座標系判定）----
        var notes = new List<string>();
        var wkt = new StringBuilder();
        var refs = new Dictionary<int, double>();
        bool inGeo = false;
        if (sections.TryGetValue("OBJECTS", out var objects))
        {
            foreach (var p in objects)
            {
                // Every code-0 pair starts a new object, and only pairs inside GEODATA objects are
                // read; later values of codes 10, 11, 20 and 21 overwrite earlier ones.
                if (p.Code == 0) { inGeo = p.Value == "GEODATA"; continue; }
                if (!inGeo) continue;
                // WKT pieces are joined in file order, which matches how Write splits the WKT into
                // 303 chunks ending with one 301.
                if (p.Code is 303 or 301) wkt.Append(p.Value);
                else if (p.Code is 10 or 11 or 20 or 21) { if (SwiftDouble.Parse(p.Value) is double v) refs[p.Code] = v; }
            }
        }
        // With no WKT or an unresolvable one, projected stays true and coordinates are taken as
        // plane metres.
        bool projected = true;
        if (wkt.Length > 0)
        {
            if (CrsWkt.CoordRefFromWkt(wkt.ToString()) is CoordRef r)
            {
                res.SourceCRS = r; res.SourceCRSOrigin = "GEODATA";
                projected = r.Zone.IsProjected;
                notes.Add($"GEODATA: {r.DisplayName()}");
            }
            else LastReadNote = "GEODATA の座標系を判定できませんでした。入力座標系を選ぶか、任意座標として位置合わせしてください（第4巻 10 章）";
        }
        else LastReadNote = "座標系の宣言（GEODATA）がありません。入力座標系を選ぶか、任意座標として 2 点以上の対応点で位置合わせしてください（第4巻 10 章）";

        // 参照点（相対座標系に使う。原点は 11,21 へ動く — 第4巻 10.5）
        double dx = refs.GetValueOrDefault(11) - refs.GetValueOrDefault(10);
        // Absent reference codes count as 0, and the shift is code 11 minus code 10 and code 21
        // minus code 20: with 10=5000 and 11=0, dx is -5000, so a drawing X of 5012.5 becomes 12.5
        // in Pt.
        double dy = refs.GetValueOrDefault(21) - refs.GetValueOrDefault(20);
        if (dx != 0 || dy != 0) notes.Add($"GEODATA の参照点で平行移動 ({Signed3(dx)}, {Signed3(dy)})");

        // Captured once here; Pt uses this copy for every coordinate of the file.
        bool xAxisNorth = XAxisNorth;

        // ---- ENTITIES：グループに解く ----
        var entities = new List<Entity>();
        if (sections.TryGetValue("ENTITIES", out var ents))
        {
            foreach (var p in ents)
            {
                // Every code-0 pair opens a new entity, and pairs before the first one are
                // ignored.
                if (p.Code == 0) { entities.Add(new Entity(p.Value)); continue; }
                if (entities.Count == 0) continue;
                var groups = entities[^1].Groups;
                // Repeated codes accumulate in file order, which is how the many 10 and 20 values
                // of an LWPOLYLINE become parallel vertex lists.
                if (!groups.TryGetValue(p.Code, out var list)) { list = new List<string>(); groups[p.Code] = list; }
                list.Add(p.Value);
            }
        }
        Mark("entities");

        var fragments = new List<(GeoFeatureRecord rec, GeoPointRecord pt)>();
        var others = new List<GeoFeatureRecord>();
        var fragText = new List<(GeoPointRecord pt, string text)>(); // 文字（MTEXT/TEXT）断片＝点名候補
        var entityCounts = new Dictionary<string, int>();
        var headers = new List<string>();
        // n counts point-like and shape entities but not text; it supplies the L{n} and A{n} names
        // and the number in polyline notes.
        int n = 0;

        // An index loop is used because INSERT and POLYLINE consume the ATTRIB, VERTEX and SEQEND
        // entities that follow them.
        int idx = 0;
        while (idx < entities.Count)
        {
            var e = entities[idx]; idx++;
            string? layer = e.First(8);
            switch (e.Type)
            {
                // 点断片：名称の照合に使う
                case "POINT": case "CIRCLE": case "INSERT":
                {
                    n++;
                    // An unreadable X or Y becomes 0, while an absent Z stays null.
                    var pt = Pt(e.D(10) ?? 0, e.D(20) ?? 0, e.D(30));
                    var attr = new Dictionary<string, string> { ["entity"] = e.Type };
                    if (e.Type == "INSERT")
                    {
                        if (e.First(2) is string b) attr["block"] = b;
                        // ATTRIB entities directly after an INSERT belong to it: the tag is
                        // trimmed, the first value for a tag wins, new tags join headers in
                        // first-seen order, and the closing SEQEND is consumed too.
                        while (idx < entities.Count && entities[idx].Type == "ATTRIB")
                        {
                            var a = entities[idx]; idx++;
                            if (a.First(2) is string tag)
                            {
                                string key = CsvParser.TrimWhitespaces(tag);
                                if (key.Length > 0 && !attr.ContainsKey(key)) { attr[key] = a.First(1) ?? ""; if (!headers.Contains(key)) headers.Add(key); }
                            }
                        }
                        if (idx < entities.Count && entities[idx].Type == "SEQEND") idx++;
                    }
                    // The name stays empty so text matching can fill it; points still unnamed get
                    // P names later.
                    fragments.Add((new GeoFeatureRecord(Geometry<GeoPointRecord>.Point(pt), "", attr, layer, null), pt));
                    break;
                }
                // 文字は点名の候補
                case "MTEXT": case "TEXT":
                {
                    // Text content is the group-3 chunks followed by group 1, joined and trimmed;
                    // the text position carries no height.
                    string s = CsvParser.TrimWhitespaces(string.Concat(e.List(3) ?? new List<string>()) + e.First(1));
                    fragText.Add((Pt(e.D(10) ?? 0, e.D(20) ?? 0, null), s));
                    break;
                }
                // 図形は照合しない
                case "LINE":
                    n++;
                    others.Add(new GeoFeatureRecord(
                        Geometry<GeoPointRecord>.Line([Pt(e.D(10) ?? 0, e.D(20) ?? 0, e.D(30)), Pt(e.D(11) ?? 0, e.D(21) ?? 0, e.D(31))]),
                        $"L{n}", new Dictionary<string, string> { ["entity"] = "LINE" }, layer, null));
                    break;
                case "LWPOLYLINE":
                {
                    n++;
                    var xs = e.List(10) ?? new List<string>();
                    var ys = e.List(20) ?? new List<string>();
                    double? elev = e.D(38);
                    // Bit 1 of group 70 marks the polyline as closed; a missing flag reads as
                    // open.
                    bool closed = ((long)(e.D(70) ?? 0) & 1) == 1;
                    var vs = new List<GeoPointRecord>();
                    int cnt = Math.Min(xs.Count, ys.Count);
                    // Vertices pair X and Y by index up to the shorter list, and a pair where
                    // either value fails to parse is dropped.
                    for (int i = 0; i < cnt; i++)
                        if (SwiftDouble.Parse(xs[i]) is double xv && SwiftDouble.Parse(ys[i]) is double yv)
                            vs.Add(Pt(xv, yv, elev));
                    // Non-zero bulges are only noted; arcs are reduced to straight segments
                    // between their vertices.
                    if ((e.List(42) ?? new List<string>()).Any(b => (SwiftDouble.Parse(b) ?? 0) != 0)) notes.Add($"LWPOLYLINE {n}: 円弧（bulge）は頂点だけ");
                    AddPolyline(vs, closed, layer, "LWPOLYLINE");
                    break;
                }
                case "POLYLINE":
                {
                    n++;
                    bool closed = ((long)(e.D(70) ?? 0) & 1) == 1;
                    var vs = new List<GeoPointRecord>();
                    // VERTEX entities following a POLYLINE are its vertices, up to an optional
                    // SEQEND.
                    while (idx < entities.Count && entities[idx].Type == "VERTEX")
                    {
                        var v = entities[idx]; idx++;
                        vs.Add(Pt(v.D(10) ?? 0, v.D(20) ?? 0, v.D(30)));
                    }
                    if (idx < entities.Count && entities[idx].Type == "SEQEND") idx++;
                    AddPolyline(vs, closed, layer, "POLYLINE");
                    break;
                }
                // A SEQEND not consumed above is ignored without being counted.
                case "SEQEND":
                    break;
                default:
                    // Every other type is counted for the note and for SkippedCount.
                    entityCounts[e.Type] = entityCounts.GetValueOrDefault(e.Type) + 1;
                    break;
            }
        }
        Mark("geometry");

        // 点名：図形から離れた文字は点名にしない（第4巻 10.5）
        double threshold = TextThreshold;
        // cellSize is the grid cell size; with a positive threshold it equals the threshold, so
        // any point within the threshold of a text lies in the same or a neighbouring cell and the
        // 3×3 search below misses none; a non-positive threshold falls back to 1 m cells.
        double cellSize = threshold > 0 ? threshold : 1;
        var grid = new Dictionary<Cell, List<int>>();
        for (int i = 0; i < fragments.Count; i++)
            if (XY(fragments[i].pt) is { } q && CellOf(q) is { } c)
            {
                if (!grid.TryGetValue(c, out var lst)) { lst = new List<int>(); grid[c] = lst; }
                lst.Add(i);
            }
        int dropped = 0;
        foreach (var (pt0, s) in fragText)
        {
            // A text without a usable position counts as dropped.
            if (XY(pt0) is not { } t || CellOf(t) is not { } cc) { dropped++; continue; }
            int best = -1; double bestD = double.PositiveInfinity;
            for (long dxc = -1; dxc <= 1; dxc++)
                for (long dyc = -1; dyc <= 1; dyc++)
                    if (grid.TryGetValue(new Cell(cc.A + dxc, cc.B + dyc), out var lst))
                        foreach (int i in lst)
                            if (XY(fragments[i].pt) is { } fp)
                            {
                                double d = Math.Sqrt((fp.x - t.x) * (fp.x - t.x) + (fp.y - t.y) * (fp.y - t.y));
                                // Equal distances go to the lower fragment index, so the result
                                // does not depend on dictionary enumeration order.
                                if (d < bestD || (d == bestD && i < best)) { bestD = d; best = i; }
                            }
            // With threshold 0.5, a point at (10.2, 3.9) sits in cell (20, 7) and a text at (10.6,
            // 4.1) in cell (21, 8); d = √(0.16 + 0.04) ≈ 0.447 ≤ 0.5, so it names the point. A
            // point already named keeps its first name, and the later text counts as dropped.
            if (best >= 0 && bestD <= threshold && fragments[best].rec.Name.Length == 0) fragments[best].rec.Name = s;
            else dropped++;
        }
        if (dropped > 0) notes.Add($"点名にしなかった文字 {dropped}");
        Mark("text");

        // 点断片は Feature へ（名称の無いものは P1,P2,…）
        for (int i = 0; i < fragments.Count; i++)
        {
            var f = fragments[i].rec;
            // P numbers follow fragment order, so they count only point-like entities, and a named
            // point leaves a gap in the sequence.
            if (f.Name.Length == 0) f.Name = $"P{i + 1}";
            var pt = f.Geometry.Points[0];
            // The name and a fresh copy of the attributes are put on the point record itself, so
            // code reading vertices sees them too.
            var named = pt with { Name = f.Name, Attributes = new Dictionary<string, string>(f.Attributes) };
            f.Geometry = Geometry<GeoPointRecord>.Point(named);
            res.Features.Add(f);
        }
        // Point features always come first, then lines and polygons in entity order.
        res.Features.AddRange(others);

        // 処理しない要素（理由を画面で示す — 第4巻 7.2）
        if (entityCounts.Count > 0)
        {
            res.SkippedCount += entityCounts.Values.Sum();
            notes.Add("読まない要素: " + string.Join(", ", entityCounts.OrderBy(k => k.Key, StringComparer.Ordinal).Select(kv => $"{kv.Key} {kv.Value}")));
        }
        // "entity" and "block" always lead the headers, followed by ATTRIB tags without repeating
        // those two.
        res.Headers = new List<string> { "entity", "block" };
        res.Headers.AddRange(headers.Where(t => t != "entity" && t != "block"));
        if (res.Features.Count == 0) throw new GeoFileException(GeoFileErrorKind.NoPoints, "");
        notes.Insert(0, "X 方向＝" + (xAxisNorth ? "北（測量 CAD 流儀）" : "東（数学座標）"));
        res.Info = res.GeometrySummary + "（" + string.Join("・", notes) + "）";
        Mark("finish");
        return res;

        /// <summary>座標（projected＝平面直角 m、それ以外＝緯度・経度）を参照点で平行移動して点記録にする（第4巻 10.5）</summary>
        GeoPointRecord Pt(double X, double Y, double? Z)
        {
            double x = X + dx, y = Y + dy;
            // Geographic input maps DXF X to longitude and Y to latitude; projected input keeps
            // DXF X as record X when X is north and swaps otherwise, so with the east axis DXF
            // (X=-1200, Y=3400) becomes record X=3400, Y=-1200.
            if (!projected) return new GeoPointRecord { Lat = y, Lon = x, Height = Z };
            return xAxisNorth ? new GeoPointRecord { X = x, Y = y, Height = Z }
                              : new GeoPointRecord { X = y, Y = x, Height = Z };
        }

        /// <summary>閉じた折れ線は面、それ以外は線の図形記録へ（第4巻 10.4）</summary>
        void AddPolyline(List<GeoPointRecord> vs, bool closed, string? layer, string type)
        {
            // When the first and last vertices match in X, Y, Lat and Lon, the repeated closing
            // vertex is removed and the line is treated as closed even without the flag.
            if (vs.Count >= 2)
            {
                var a = vs[0]; var b = vs[^1];
                if (a.X == b.X && a.Y == b.Y && a.Lat == b.Lat && a.Lon == b.Lon)
                {
                    vs.RemoveAt(vs.Count - 1);
                    closed = true;
                }
            }
            // Closed with at least 3 vertices gives polygon A{n}; open, or closed with only 2,
            // gives line L{n}; fewer vertices add to SkippedCount.
            if (closed && vs.Count >= 3)
                others.Add(new GeoFeatureRecord(Geometry<GeoPointRecord>.Polygon(vs), $"A{n}", new Dictionary<string, string> { ["entity"] = type }, layer, null));
            else if (vs.Count >= 2)
                others.Add(new GeoFeatureRecord(Geometry<GeoPointRecord>.Line(vs), $"L{n}", new Dictionary<string, string> { ["entity"] = type }, layer, null));
            else res.SkippedCount++;
        }

        (double x, double y)? XY(GeoPointRecord p)
        {
            // Used only for grid cells and distances: geographic values are scaled to rough metres
            // so the threshold and cell size are in metres either way.
            if (projected) return p.X is double x && p.Y is double y ? (x, y) : null;
            // 度数は 1 deg ≈ 111 km で東西へ。格子へまとめるだけなので荒くてよい
            return p.Lat is double la && p.Lon is double lo ? (la * 111_000.0, lo * 91_000.0) : null;
        }

        Cell? CellOf((double x, double y) q)
        {
            double a = Math.Floor(q.x / cellSize), b = Math.Floor(q.y / cellSize);
            // NaN, infinite or very large cell indices return null, which keeps the cast to long
            // in range; such points and texts stay out of matching.
            if (!double.IsFinite(a) || !double.IsFinite(b) || Math.Abs(a) >= 1e15 || Math.Abs(b) >= 1e15) return null;
            return new Cell((long)a, (long)b);
        }
    }

    /// <summary>
    /// Formats the shift for notes with an explicit sign: 12.5 gives "+12.500", -0.25 gives
    /// "-0.250".
    /// </summary>
    private static string Signed3(double v)
    {
        string s = v.ToString("F3", Inv);
        return s.StartsWith('-') ? s : "+" + s;
    }

    /// <summary>
    /// One entity: its type and every group value by code, in file order.
    /// </summary>
    private sealed class Entity(string type)
    {
        public string Type = type;
        public Dictionary<int, List<string>> Groups = new();
        public string? First(int code) => Groups.TryGetValue(code, out var l) && l.Count > 0 ? l[0] : null;
        public List<string>? List(int code) => Groups.TryGetValue(code, out var l) ? l : null;
        /// <summary>
        /// Returns null when the code is absent, the index is past the list, or the value does not
        /// parse.
        /// </summary>
        public double? D(int code, int i = 0) => Groups.TryGetValue(code, out var l) && l.Count > i ? SwiftDouble.Parse(l[i]) : null;
    }

    /// <summary>
    /// Grid key: the floor of each coordinate divided by the cell size.
    /// </summary>
    private readonly record struct Cell(long A, long B);

    // ---------------- 書く ----------------

    /// <summary>要素を積む行バッファ（SP：行は CRLF・UTF-8 も Shift_JIS もここで組む）</summary>
    private sealed class Writer(bool projected)
    {
        /// <summary>
        /// NextHandle pre-increments, so the first handle is "101" and every call yields a new one;
        /// handles follow call order, which is why Write reserves some early.
        /// </summary>
        private int _handle = 0x100;
        public readonly StringBuilder Out = new();
        public string NextHandle() => (++_handle).ToString("X");
        public void G(int code, string val)
        {
            // Codes under 100 are right-aligned to width 3 ("  0", " 10") and larger codes are
            // written as is; every code and value line ends with CRLF.
            Out.Append(code < 100 ? code.ToString(DxfFormat.Inv).PadLeft(3) : code.ToString(DxfFormat.Inv)).Append("\r\n");
            Out.Append(val).Append("\r\n");
        }
        public void Gi(int code, int val) => G(code, val.ToString(DxfFormat.Inv));
        /// <summary>projected は小数 4 桁・それ以外は小数 9 桁まで残す（第4巻 10.5）</summary>
        public string Num(double v) => v.ToString(projected ? "F4" : "F9", DxfFormat.Inv);
    }

    /// <summary>
    /// Converts every complete feature through one chosen output reference; throws ParseFailed when
    /// no reference exists or an automatic zone does not resolve to one zone, NoFeatures when no
    /// vertex converts, and EncodeFailed when encoding fails.
    /// </summary>
    public static byte[] Write(ConversionResultSet result, FileWriteOptions options)
    {
        // The index is clamped into the list: TargetRefIndex 5 with 2 refs gives 1, and -1 gives
        // 0; with no refs it stays 0 and the next check throws.
        int refIndex = Math.Min(Math.Max(options.TargetRefIndex, 0), Math.Max(result.OutputRefs.Count - 1, 0));
        if (refIndex >= result.OutputRefs.Count) throw new GeoFileException(GeoFileErrorKind.ParseFailed, "出力座標系が指定されていません");
        CoordRef refp = result.OutputRefs[refIndex];
        bool projected = refp.Zone.IsProjected;
        bool xNorth = options.DxfXAxisNorth;
        var features = result.CompleteFeatures;

        int? zoneOverride = null;
        // With an automatic zone, every vertex result for this reference adds its zone number;
        // exactly one distinct zone is required and is passed to the WKT, otherwise the error
        // lists the zones found in ascending order.
        if (refp.Zone.IsAuto)
        {
            var zones = new HashSet<int>();
            foreach (var f in features)
                foreach (var v in f.Geometry.AllVertices)
                    if (refIndex < v.Results.Count && v.Results[refIndex] is CoordinateValue cv && cv.ZoneNumber > 0) zones.Add(cv.ZoneNumber);
            if (zones.Count != 1) throw new GeoFileException(GeoFileErrorKind.ParseFailed, "DXF は 1 ファイル 1 座標参照系です。系を固定してください（頂点ごとに系が変わる: [" + string.Join(", ", zones.OrderBy(z => z).Select(z => z.ToString(Inv))) + "]）");
            zoneOverride = zones.First();
        }

        // Shift_JIS is used only for code page 932; any other requested encoding writes UTF-8 and
        // declares UTF-8 in the header.
        bool isCp932 = options.Encoding.CodePage == 932;

        // 点出力
        int sPoints = 0, sPlainPoly = 0, sTaggedPoly = 0;
        // Counters for LastWriteSummary; hasGeoData becomes true only once the GEODATA object is
        // written.
        bool hasGeoData = false;
        int sNoHeight = 0;

        var w = new Writer(projected);

        // 対象系に出せる全頂点から範囲を取る — 第4巻 10.5
        var all = new List<(double X, double Y, double? Z)>();
        // Feature layers in first-seen order, then "0", "TEXT" and "CCQ", which the name and CCQ
        // texts use.
        var layers = new List<string>();
        foreach (var f in features)
        {
            foreach (var v in f.Geometry.AllVertices)
                if (XYZ(v, refIndex, projected, xNorth) is { } p)
                    all.Add(p);
            string layer = f.Source.Layer ?? "0";
            if (!layers.Contains(layer)) layers.Add(layer);
        }
        foreach (var l in new[] { "0", "TEXT", "CCQ" })
            if (!layers.Contains(l)) layers.Add(l);
        // Extents come only from vertices that convert, and with none at all nothing is written.
        if (all.Count == 0) throw new GeoFileException(GeoFileErrorKind.NoFeatures, "");
        double minX = all.Min(p => p.X), maxX = all.Max(p => p.X);
        double minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);

        // ---- HEADER ----
        w.G(0, "SECTION"); w.G(2, "HEADER");
        w.G(9, "$ACADVER"); w.G(1, "AC1015");
        // Declares the output encoding in the same variable that Decode searches for "932" or
        // "UTF" when reading.
        w.G(9, "$DWGCODEPAGE"); w.G(3, isCp932 ? "ANSI_932" : "UTF-8");
        w.G(9, "$INSUNITS"); w.Gi(70, 6); // 6 = m
        w.G(9, "$EXTMIN"); w.G(10, w.Num(minX)); w.G(20, w.Num(minY)); w.G(30, "0.0");
        w.G(9, "$EXTMAX"); w.G(10, w.Num(maxX)); w.G(20, w.Num(maxY)); w.G(30, "0.0");
        w.G(9, "$HANDSEED"); w.G(5, "FFFF");
        w.G(0, "ENDSEC");

        // ---- TABLES ----
        w.G(0, "SECTION"); w.G(2, "TABLES");
        w.G(0, "TABLE"); w.G(2, "LAYER"); w.G(5, w.NextHandle()); w.G(100, "AcDbSymbolTable"); w.Gi(70, layers.Count);
        foreach (var l in layers)
        {
            w.G(0, "LAYER"); w.G(5, w.NextHandle()); w.G(100, "AcDbSymbolTableRecord"); w.G(100, "AcDbLayerTableRecord");
            w.G(2, l); w.Gi(70, 0); w.Gi(62, 7); w.G(6, "Continuous");
        }
        w.G(0, "ENDTAB");
        // The dictionary and GEODATA handles are reserved here, before the block records, because
        // the model-space record must name the dictionary handle in its xdictionary group while
        // the objects themselves are written later in OBJECTS.
        bool withGeoData = !refp.Zone.IsAuto || zoneOverride != null;
        string? dictionary = withGeoData ? w.NextHandle() : null;
        string? geoRecord = withGeoData ? w.NextHandle() : null;
        string modelRecord = w.NextHandle(), paperRecord = w.NextHandle();
        w.G(0, "TABLE"); w.G(2, "BLOCK_RECORD"); w.G(5, w.NextHandle()); w.G(100, "AcDbSymbolTable"); w.Gi(70, 2);
        w.G(0, "BLOCK_RECORD"); w.G(5, modelRecord);
        if (dictionary is string d) { w.G(102, "{ACAD_XDICTIONARY"); w.G(360, d); w.G(102, "}"); }
        w.G(100, "AcDbSymbolTableRecord"); w.G(100, "AcDbBlockTableRecord"); w.G(2, "*Model_Space");
        w.G(0, "BLOCK_RECORD"); w.G(5, paperRecord);
        w.G(100, "AcDbSymbolTableRecord"); w.G(100, "AcDbBlockTableRecord"); w.G(2, "*Paper_Space");
        w.G(0, "ENDTAB");
        w.G(0, "ENDSEC");

        // ---- BLOCKS ----
        w.G(0, "SECTION"); w.G(2, "BLOCKS");
        // One BLOCK/ENDBLK pair for each space, each owned through code 330 by its block record.
        foreach (var (bname, owner) in new[] { ("*Model_Space", modelRecord), ("*Paper_Space", paperRecord) })
        {
            w.G(0, "BLOCK"); w.G(5, w.NextHandle()); w.G(330, owner); w.G(100, "AcDbEntity"); w.G(8, "0");
            w.G(100, "AcDbBlockBegin"); w.G(2, bname); w.Gi(70, 0);
            w.G(10, "0.0"); w.G(20, "0.0"); w.G(30, "0.0"); w.G(3, bname); w.G(1, "");
            w.G(0, "ENDBLK"); w.G(5, w.NextHandle()); w.G(330, owner); w.G(100, "AcDbEntity"); w.G(8, "0");
            w.G(100, "AcDbBlockEnd");
        }
        w.G(0, "ENDSEC");

        // ---- ENTITIES ----
        w.G(0, "SECTION"); w.G(2, "ENTITIES");
        foreach (var f in features)
        {
            string layer = f.Source.Layer ?? "0";
            string ccq = f.Ccq.DisplayPlain;
            switch (f.Geometry.Kind)
            {
                case GeometryKind.Point:
                    if (XYZ(f.Geometry.Points[0], refIndex, projected, xNorth) is { } pp)
                        EmitPoint(pp, f.Source.Name, layer, ccq);
                    break;
                case GeometryKind.MultiPoint:
                    // Unconvertible members are skipped, but the suffix keeps the original
                    // position, so names can skip numbers such as "#1", "#3".
                    for (int i = 0; i < f.Geometry.Points.Count; i++)
                        if (XYZ(f.Geometry.Points[i], refIndex, projected, xNorth) is { } ip)
                            EmitPoint(ip, $"{f.Source.Name}#{i + 1}", layer, ccq); // 多重点は # 付きで名前へ
                    break;
                default:
                    // 全頂点（複合では輪郭・穴すべて）。lwpolyline は頂点先頭・弧なし（第4巻 10.4）
                    var loops = new List<(List<ConvertedPoint> line, bool closed)>();
                    // Lines are written open; each polygon's outer ring and every hole are written
                    // closed as separate LWPOLYLINEs.
                    switch (f.Geometry.Kind)
                    {
                        case GeometryKind.Line: loops.Add((f.Geometry.Points, false)); break;
                        case GeometryKind.MultiLine: foreach (var l in f.Geometry.Lines) loops.Add((l, false)); break;
                        default:
                            foreach (var pr in f.Geometry.Polygons)
                            {
                                loops.Add((pr.Outer, true));
                                foreach (var h in pr.Holes) loops.Add((h, true));
                            }
                            break;
                    }
                    foreach (var (line, closed) in loops)
                    {
                        var conv = new List<(double X, double Y, double? Z)>(line.Count);
                        foreach (var v in line)
                            if (XYZ(v, refIndex, projected, xNorth) is { } cp)
                                conv.Add(cp);
                        // A loop with any unconvertible vertex is skipped whole rather than
                        // shortened, as is one with fewer than 2 vertices.
                        if (conv.Count != line.Count || conv.Count < 2) continue;
                        w.G(0, "LWPOLYLINE"); w.G(5, w.NextHandle()); w.G(100, "AcDbEntity"); w.G(8, layer);
                        w.G(100, "AcDbPolyline"); w.Gi(90, conv.Count);
                        w.Gi(70, closed ? 1 : 0); // 閉じる方式は LWPOLYLINE と明示する（既定値に頼らない — 第4巻 10.4）
                        var zs = conv.Where(v => v.Z != null).Select(v => v.Z!.Value).ToList();
                        // An LWPOLYLINE holds a single elevation, so code 38 is written only when
                        // every vertex has a height and all lie within 0.0005 of the first;
                        // otherwise heights are left out.
                        if (zs.Count == conv.Count && zs.Count > 0)
                        {
                            double z0 = zs[0];
                            if (zs.All(z => Math.Abs(z - z0) < 0.0005)) w.G(38, z0.ToString("F3", Inv));
                        }
                        foreach (var (X, Y, _) in conv) { w.G(10, w.Num(X)); w.G(20, w.Num(Y)); }
                        // Closed loops count as tagged polylines, open ones as plain.
                        if (closed) sTaggedPoly++; else sPlainPoly++;
                    }
                    // 名前を最初の頂点に文字で置く（第4巻 10.4）
                    if (loops.Count > 0 && loops[0].line.Count > 0 &&
                        XYZ(loops[0].line[0], refIndex, projected, xNorth) is { } tp)
                    {
                        // The name text depends only on the first vertex of the first loop
                        // converting, on layer TEXT at height 0.5, placed at that vertex.
                        w.G(0, "TEXT"); w.G(5, w.NextHandle()); w.G(100, "AcDbEntity"); w.G(8, "TEXT");
                        w.G(100, "AcDbText"); w.G(10, w.Num(tp.X)); w.G(20, w.Num(tp.Y)); w.G(30, "0.0"); w.G(40, "0.5");
                        w.G(1, f.Source.Name); w.G(100, "AcDbText");
                    }
                    break;
            }
        }
        w.G(0, "ENDSEC");

        // ---- OBJECTS（座標系識別 — 第4巻 10.5）----
        w.G(0, "SECTION"); w.G(2, "OBJECTS");
        // The root dictionary is always written, owned by handle "0".
        string rootDic = w.NextHandle();
        w.G(0, "DICTIONARY"); w.G(5, rootDic); w.G(330, "0"); w.G(100, "AcDbDictionary"); w.Gi(281, 1);
        // GEODATA is written only when its handles were reserved and a WKT exists for this
        // reference and zone.
        if (dictionary is string dic && geoRecord is string geo && CrsWkt.Wkt(refp, zoneOverride) is string wktText)
        {
            w.G(0, "DICTIONARY"); w.G(5, dic); w.G(330, modelRecord); w.G(100, "AcDbDictionary"); w.Gi(281, 1);
            w.G(3, "ACAD_GEOGRAPHICDATA"); w.G(360, geo);
            w.G(0, "GEODATA"); w.G(5, geo); w.G(330, dic); w.G(100, "AcDbGeoData"); w.Gi(90, 3);
            w.G(330, modelRecord);
            // Writes 2 for a projected reference and 3 otherwise.
            w.Gi(70, projected ? 2 : 3);
            w.G(10, "0.0"); w.G(20, "0.0"); w.G(30, "0.0");
            // Both reference points are zero, so reading the file back gives a shift of dx = dy =
            // 0.
            w.G(11, "0.0"); w.G(21, "0.0"); w.G(31, "0.0");
            w.G(40, "1.0"); w.Gi(91, 6); w.G(41, "1.0"); w.Gi(92, 6);
            w.G(210, "0.0"); w.G(220, "0.0"); w.G(230, "1.0");
            // The north direction is written as (1, 0) when the reference is projected and drawing
            // X is north, otherwise as (0, 1).
            w.G(12, projected && xNorth ? "1.0" : "0.0");
            w.G(22, projected && xNorth ? "0.0" : "1.0");
            w.Gi(95, 3);
            // WKT は 250 字ずつに割る（最後は 301、それ以外は 303）
            var si = new System.Globalization.StringInfo(wktText);
            // Splitting by text elements keeps surrogate pairs and combining sequences whole; 600
            // elements give 303 (250), 303 (250), 301 (100), and 250 or fewer give a single 301.
            int L = si.LengthInTextElements;
            for (int p = 0; p < L; p += 250)
            {
                int len = Math.Min(250, L - p);
                w.G(p + len >= L ? 301 : 303, si.SubstringByTextElements(p, len));
            }
            hasGeoData = true;
        }
        w.G(0, "ENDSEC");
        w.G(0, "EOF");

        // Stored before encoding, so the summary is set even when encoding then throws.
        LastWriteSummary = new DxfWriteSummary(sPoints, sPlainPoly, sTaggedPoly, hasGeoData, sNoHeight);

        string body = w.Out.ToString();
        // For Shift_JIS, characters without a mapping become "?"; the catch turns an encoding
        // failure into EncodeFailed naming the encoding.
        var encoder = isCp932
            ? Encoding.GetEncoding(932, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback)
            : TextEncodings.Utf8NoBom;
        try { return encoder.GetBytes(body); }
        catch (EncoderFallbackException) { throw new GeoFileException(GeoFileErrorKind.EncodeFailed, isCp932 ? "Shift_JIS" : "UTF-8"); }

        // Writes a POINT, then a name text at the same position when a name exists, then a CCQ
        // text 0.7 below; reading the file back with the default 0.5 threshold, the name text at
        // distance 0 becomes the point name and the CCQ text is left out.
        void EmitPoint((double X, double Y, double? Z) p, string name, string layer, string ccq)
        {
            w.G(0, "POINT"); w.G(5, w.NextHandle()); w.G(100, "AcDbEntity"); w.G(8, layer);
            w.G(100, "AcDbPoint"); w.G(10, w.Num(p.X)); w.G(20, w.Num(p.Y)); w.G(30, p.Z is double z ? z.ToString("F3", Inv) : "0.0");
            // A point with no height is written with Z "0.0" and counted in WithoutHeight.
            if (!p.Z.HasValue) sNoHeight++;
            if (name.Length > 0)
            {
                w.G(0, "TEXT"); w.G(5, w.NextHandle()); w.G(100, "AcDbEntity"); w.G(8, "TEXT");
                w.G(100, "AcDbText"); w.G(10, w.Num(p.X)); w.G(20, w.Num(p.Y)); w.G(30, "0.0"); w.G(40, "0.5");
                w.G(1, name); w.G(100, "AcDbText");
            }
            // CCQ（表示用）
            w.G(0, "TEXT"); w.G(5, w.NextHandle()); w.G(100, "AcDbEntity"); w.G(8, "CCQ");
            w.G(100, "AcDbText"); w.G(10, w.Num(p.X)); w.G(20, w.Num(p.Y - 0.7)); w.G(30, "0.0"); w.G(40, "0.3");
            w.G(1, "CCQ " + ccq); w.G(100, "AcDbText");
            sPoints++;
        }
    }

    /// <summary>変換結果を DXF 座標へ（平面直角→X・Y＋標高、地理座標→経度・緯度＋標高）— 第4巻 10.5</summary>
    private static (double X, double Y, double? Z)? XYZ(ConvertedPoint v, int refIndex, bool projected, bool xNorth)
    {
        // Returns null when this reference has no result or its coordinates are absent; every
        // caller then skips the vertex.
        if (refIndex >= v.Results.Count || v.Results[refIndex] is not CoordinateValue c) return null;
        if (projected)
        {
            if (c.X is not double x || c.Y is not double y) return null;
            // The same swap as Pt on read, so a file written and read with the same axis setting
            // gives back the same record X and Y.
            return xNorth ? (x, y, c.OrthometricHeight) : (y, x, c.OrthometricHeight);
        }
        else
        {
            if (c.Latitude is not double la || c.Longitude is not double lo) return null;
            // Geographic output puts longitude in X and latitude in Y, matching the read side.
            return (lo, la, c.OrthometricHeight);
        }
    }
}
