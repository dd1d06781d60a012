/*
 * Converts zipped shapefile sets to feature sets and back. Read groups archive members by base
 * name and takes the .prj and .cpg from the first group only. It then walks each group's .shp
 * records and pairs record i with .dbf row i, guessing lat/long from the first 50 points when no
 * coordinate system was found. Write splits converted features into point, line and polygon sets,
 * turns every vertex into file X/Y/Z for one output system, and zips .shp/.shx/.dbf/.prj/.cpg per
 * kind. Read resets LastReadNote at its start, and Write sets LastWriteSummary only on success, so
 * callers check them on the same thread right after the call.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GeoConverterJP.Formats;

/// <summary>Shapefile（第4巻 3 章）。.shp/.shx/.dbf を ZIP で受け取り、ポイント・ライン・ポリゴンを読む。書き出しも ZIP。</summary>
/// <remarks>Point・PolyLine・Polygon・MultiPoint とその Z/M 版を読む。MultiPatch（31）は対象外でスキップ数に入る。書き出しはポイント・ライン・ポリゴンを 1 ファイル 1 種別で出す（Z があれば Z 版）。</remarks>
public static class ShapefileFormat
{
    /// <summary>
    /// Invariant culture keeps default names and numeric suffixes free of locale-dependent
    /// formatting.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Extensions are compared in lower case. The .shx passes this filter but has no case in
    /// Collect's switch, so records are always found by walking the .shp in sequence.
    /// </summary>
    private static readonly string[] MemberExts = ["shp", "shx", "dbf", "prj", "cpg"];

    /// <summary>UTF-8 として厳密に解釈する（不正バイトはフォールバックではなく読み取り時の復号失敗として扱う）。</summary>
    private static readonly Encoding Utf8Strict = TextEncodings.Utf8NoBom; // BOM を出さない（shapefile / CSV）

    // ---------------- 読み ----------------

    /// <summary>DBF フィールドの構造（11 バイトの生名・型・長さ・小数点桁数）。</summary>
    private record struct DbfField(byte[] Raw, char Type, int Len, int Dec);

    /// <summary>拡張子を除いた名前が同じ .shp/.dbf/.prj/.cpg の組。</summary>
    private sealed class Group(string name)
    {
        /// <summary>
        /// Name is the member's file name without extension, case kept. The dictionary key is
        /// case-sensitive, so "A.shp" and "a.dbf" end up in different groups.
        /// </summary>
        public string Name = name;
        public byte[]? Shp, Dbf, Prj, Cpg;
    }

    /// <summary>
    /// Order matters: PickName returns the value of the first key here that is present and
    /// non-empty.
    /// </summary>
    private static readonly string[] NameKeys = ["name", "NAME", "Name", "点名", "名称", "title", "label", "id", "ID"];

    /// <summary>直近の読み込みの注意書き（.prj から座標系を決められなかったとき）。なければ空。</summary>
    [ThreadStatic]
    public static string? LastReadNote;

    /// <summary>直近の書き出しの概要（書いたファイル・切り詰めたフィールド名の数・Z を 0 で補った頂点数・書けなかった地物数）。</summary>
    [ThreadStatic]
    public static ShapefileWriteSummary? LastWriteSummary;

    // Shoelace の符号付き面積の 2 倍・読み込んだ座標における CCW は正

    private static double RingArea2(IReadOnlyList<Pt> ring)
    {
        var a = 0.0;
        var n = ring.Count;
        if (n < 3) return 0.0;
        // Example: for (0,0),(0,1),(1,1),(1,0) the terms are 0, −1, −1, 0, giving −2, so that ring
        // is clockwise. A zero result (under three points or collinear) is not negative, so the
        // reader treats it as counter-clockwise.
        for (var i = 0; i < n; i++)
        {
            double x0 = ring[i].X, y0 = ring[i].Y;
            double x1 = ring[(i + 1) % n].X, y1 = ring[(i + 1) % n].Y;
            a += x0 * y1 - x1 * y0;
        }
        return a;
    }

    /// <summary>.shp の 1 レコード（型と部分の列。読めない図形は null）。</summary>
    private sealed class ShpRecord(int type, List<List<Pt>>? parts)
    {
        /// <summary>
        /// Type keeps the raw shape type, including the Z/M offsets. Parts null marks unreadable
        /// bytes, and an empty list marks the Null Shape.
        /// </summary>
        public int Type = type;
        public List<List<Pt>>? Parts = parts;
    }

    /// <summary>
    /// Z stays null when the record has no Z values, so the writer can tell a missing height from a
    /// height of zero.
    /// </summary>
    private record struct Pt(double X, double Y, double? Z);

    /// <summary>
    /// Returns groups in first-seen order and keeps only those that have a .shp, so groups[0] in
    /// Read is the first such base name met in the archive.
    /// </summary>
    private static List<Group> Collect(byte[] data)
    {
        var groups = new Dictionary<string, Group>();
        var order = new List<string>();
        // Data beginning with the ZIP "PK" signature is unpacked. Anything else of at least 4
        // bytes is tried as a bare .shp.
        if (data.Length >= 4 && data[0] == 0x50 && data[1] == 0x4B) // ZIP
        {
            // "__MACOSX/" と "._" は、Finder で ZIP にすると付く代物なので捨てる
            foreach (var e in MiniZip.Unzip(data))
            {
                var name = e.Name.ToLowerInvariant();
                if (name.StartsWith("__macosx/", StringComparison.Ordinal) || name.Contains("/__macosx/", StringComparison.Ordinal)) continue;
                var f = LastPathComponent(e.Name);
                if (f.StartsWith("._", StringComparison.Ordinal) || f.Length == 0) continue;
                var g = Path.GetFileNameWithoutExtension(f);
                var ext = Path.GetExtension(f).TrimStart('.').ToLowerInvariant();
                if (!MemberExts.Contains(ext)) continue;
                // The key is the bare file name, so the same base name in two folders shares one
                // group, and the later member overwrites the earlier bytes.
                if (!groups.TryGetValue(g, out var grp))
                {
                    grp = new Group(g);
                    groups[g] = grp;
                    order.Add(g);
                }
                switch (ext)
                {
                    case "shp": grp.Shp = e.Data; break;
                    case "dbf": grp.Dbf = e.Data; break;
                    case "prj": grp.Prj = e.Data; break;
                    case "cpg": grp.Cpg = e.Data; break;
                }
            }
        }
        else if (data.Length >= 4)
        {
            // ZIP でなく .shp 1 つだけ渡された場合
            var r = new Reader(data);
            // A bare buffer is accepted only if it starts with the .shp file code. It gets the
            // fixed group name "shape" and never has a .dbf or .prj.
            if (r.I32be(0) == 9994) { groups["shape"] = new Group("shape") { Shp = data }; order.Add("shape"); }
        }
        return order.Select(n => groups[n]).Where(g => g.Shp != null).ToList();
    }

    /// <summary>
    /// Splits only on '/'. Examples: "a/b/c.shp" → "c.shp", and "a/b/" → "b".
    /// </summary>
    private static string LastPathComponent(string path)
    {
        var t = path.TrimEnd('/');
        var i = t.LastIndexOf('/');
        return i < 0 ? t : t.Substring(i + 1);
    }

    private static (int shapeType, List<ShpRecord> records) ReadShp(byte[] b)
    {
        if (b.Length < 100) throw new GeoFileException(GeoFileErrorKind.ParseFailed, ".shp が短すぎます");
        var r = new Reader(b);
        if (r.I32be(0) != 9994) throw new GeoFileException(GeoFileErrorKind.ParseFailed, ".shp のファイルコードが 9994 ではありません");
        var shapeType = r.I32le(32);
        var recs = new List<ShpRecord>();
        // Records follow the 100-byte header. Each starts with an 8-byte big-endian header (record
        // number, content length). The record number is never read, so file order alone pairs
        // records with .dbf rows.
        var ofs = 100;
        while (ofs + 8 <= b.Length)
        {
            // Length is stored in 16-bit words. For example, a stored 10 means 20 bytes: a plain
            // Point's type plus X and Y.
            var contentLen = r.I32be(ofs + 4) * 2;
            ofs += 8;
            var start = ofs;
            ofs += contentLen;
            // A record that is too short or runs past the end of the buffer stops the loop without
            // an error. That record and everything after it are dropped.
            if (contentLen < 4 || start + contentLen > b.Length) break;
            var t = r.I32le(start);
            // The Null Shape still gets an entry so later record indices keep lining up with .dbf
            // rows.
            if (t == 0) { recs.Add(new ShpRecord(0, [])); continue; } // Null Shape = 属性行に対応する空の図形
            // Examples: 13 → 3 with isZ, 23 → 3 without Z, and 18 → 8 with isZ. M values are never
            // read for any type.
            var bt = t >= 10 && t < 30 ? t % 10 : t; // Z は 10、M は 20 を足した派生
            var isZ = t > 10 && t < 20;
            switch (bt)
            {
                case 1: // Point・PointZ・PointM
                    if (contentLen < 20) { recs.Add(new ShpRecord(t, null)); break; }
                    var px = r.F64le(start + 4); var py = r.F64le(start + 12);
                    // Z needs 28 bytes of content: type 4 + X 8 + Y 8 + Z 8. Shorter PointZ
                    // content keeps Z null.
                    double? pz = isZ && contentLen >= 28 ? r.F64le(start + 20) : null; // PointZ は X,Y,Z,M
                    recs.Add(new ShpRecord(t, [[new Pt(px, py, pz)]]));
                    break;
                case 3: case 5: // PolyLine・Polygon
                case 8: // MultiPoint・MultiPointZ・MultiPointM
                {
                    // MultiPoint has no part array, so the single start index 0 makes all its
                    // points one part.
                    var indices = new List<int> { 0 };
                    int numPts;
                    int p;
                    if (bt == 8)
                    {
                        // MultiPoint layout: type, a 32-byte box, point count at start+36, points
                        // from start+40.
                        if (contentLen < 40) { recs.Add(new ShpRecord(t, null)); break; }
                        numPts = r.I32le(start + 36);
                        p = start + 40;
                    }
                    else
                    {
                        // PolyLine/Polygon layout: type, a 32-byte box, part count at 36, point
                        // count at 40, then 4-byte part start indices from 44.
                        if (contentLen < 44) { recs.Add(new ShpRecord(t, null)); break; }
                        var numParts = r.I32le(start + 36);
                        numPts = r.I32le(start + 40);
                        // The 4L arithmetic keeps the size check in long, so a huge count from a
                        // damaged file can't overflow into a passing test.
                        if (numParts < 0 || 44 + 4L * numParts > contentLen) { recs.Add(new ShpRecord(t, null)); break; }
                        indices = Enumerable.Range(0, numParts).Select(i => r.I32le(start + 44 + 4 * i)).ToList();
                        p = start + 44 + 4 * numParts;
                    }
                    // Each XY pair takes 16 bytes. For example, 3 points need 48 bytes from p
                    // within the content.
                    if (numPts < 0 || p + 16L * numPts > start + contentLen) { recs.Add(new ShpRecord(t, null)); break; }
                    var pts = new List<Pt>(numPts);
                    for (var i = 0; i < numPts; i++) pts.Add(new Pt(r.F64le(p + 16 * i), r.F64le(p + 16 * i + 8), null));
                    p += 16 * numPts;
                    // Z is read only when the 16-byte Z range plus 8 bytes per point fit.
                    // Otherwise the record is still used with null Z.
                    if (isZ && p + 16 + 8L * numPts <= start + contentLen)
                    {
                        // [Zmin,Zmax][Z の列]（[M のレンジと列] は対象外）
                        for (var i = 0; i < numPts; i++) pts[i] = pts[i] with { Z = r.F64le(p + 16 + 8 * i) };
                    }
                    var parts = new List<List<Pt>>();
                    for (var i = 0; i < indices.Count; i++)
                    {
                        // Part i runs from its index up to the next index or numPts. For example,
                        // indices [0,5] with 9 points give [0,5) and [5,9). Out-of-range or empty
                        // spans are silently dropped.
                        var s = indices[i]; var e = i + 1 < indices.Count ? indices[i + 1] : numPts;
                        if (s >= 0 && e <= numPts && s < e) parts.Add(pts.GetRange(s, e - s));
                    }
                    recs.Add(new ShpRecord(t, parts));
                    break;
                }
                default:
                    recs.Add(new ShpRecord(t, null)); // MultiPatch（31）等は対象外
                    break;
            }
        }
        return (shapeType, recs);
    }

    // ---------------- .dbf（dBase III）----------------

    private static Encoding Strict(int codePage) =>
        Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

    /// <summary>
    /// Maps the dBase language driver byte to a candidate encoding. Any other byte gives null,
    /// leaving only .cpg, UTF-8 and CP932 to try.
    /// </summary>
    private static Encoding? LdidEncoding(byte ldid) => ldid switch
    {
        0x13 => TextEncodings.Cp932, // CP932
        0x03 or 0x57 => Cp1252, // Windows ANSI
        _ => null,
    };

    /// <summary>例外フォールバックの CP1252。</summary>
    private static Encoding Cp1252 => Strict(1252);

    /// <summary>
    /// Null signals a DecoderFallbackException, which the exception-fallback encodings used here
    /// raise on invalid bytes.
    /// </summary>
    private static string? Decode(byte[] bytes, Encoding enc)
    {
        try { return enc.GetString(bytes); }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>
    /// Latin-1 maps every byte to one character, so this result always exists and keeps one
    /// character per byte.
    /// </summary>
    private static string DecodeOrLatin1(byte[] bytes, Encoding used) =>
        Decode(bytes, used) ?? Encoding.Latin1.GetString(bytes);

    /// <summary>.dbf を読む。文字コードは .cpg＞言語ドライババイト＞UTF-8＞CP932 の順に試し、フィールド名がすべて復号できる最初のものを採る。</summary>
    private static (List<string> headers, List<Dictionary<string, string>> rows, string encName) ReadDbf(byte[]? data, Encoding? preferred)
    {
        // A missing or header-short .dbf gives no fields or rows. Read then uses empty attributes,
        // and the empty encName leaves EncodingName to a later group.
        if (data == null || data.Length < 32) return ([], [], "");
        var b = data; // 短縮：以下は固定オフセットの素の読み取りが多い
        var r = new Reader(b);
        // Fixed header offsets: record count at 4, header length at 8, record length at 10,
        // language driver byte at 29.
        var count = r.I32le(4);
        var headerLen = r.I16le(8);
        var recordLen = r.I16le(10);
        var ldid = b[29];
        var tries = new List<Encoding>();
        if (preferred != null) tries.Add(preferred);
        var ld = LdidEncoding(ldid);
        if (ld != null) tries.Add(ld);
        tries.AddRange([Utf8Strict, TextEncodings.Cp932]);
        // 項目記述子（32 バイトずつ）
        var fields = new List<DbfField>();
        var o = 32;
        // Descriptors are 32 bytes each, starting at 32. They end at the 0x0D terminator, at
        // headerLen, or at the end of the data.
        while (o + 32 <= headerLen && o + 32 <= b.Length && b[o] != 0x0D)
        {
            var nameLen = 0;
            while (nameLen < 11 && b[o + nameLen] != 0) nameLen++;
            var raw = new byte[nameLen];
            Array.Copy(b, o, raw, 0, nameLen);
            fields.Add(new DbfField(raw, (char)b[o + 11], b[o + 16], b[o + 17]));
            o += 32;
        }
        // フィールド名がすべて復号できる最初の文字コードを採る（なければ UTF-8）
        var enc = Utf8Strict;
        // Only field names are tested, so pure-ASCII names accept the first candidate. Values are
        // then decoded with it, and a value invalid there falls back to Latin-1 on its own rather
        // than trying the next candidate.
        foreach (var v in tries)
        {
            if (fields.All(f => Decode(f.Raw, v) != null)) { enc = v; break; }
        }
        var names = new List<string>();
        foreach (var f in fields)
        {
            var n = Decode(f.Raw, enc) ?? Encoding.Latin1.GetString(f.Raw);
            while (names.Contains(n)) n += "_";
            names.Add(n);
        }
        // 各行
        var rows = new List<Dictionary<string, string>>();
        // Rows start at the declared header length, not right after the last descriptor, so
        // padding between them is skipped.
        o = headerLen;
        for (var i = 0; i < count; i++)
        {
            // A truncated file stops row reading early, so the header count is only an upper bound
            // on rows.
            if (recordLen <= 0 || o + recordLen > b.Length) break;
            var rec = new byte[recordLen];
            Array.Copy(b, o, rec, 0, recordLen);
            o += recordLen;
            // A deleted row adds an empty entry, so later rows keep their index against the .shp
            // records.
            if (recordLen > 0 && rec[0] == 0x2A) { rows.Add(new Dictionary<string, string>()); continue; } // 削除印（'*'）の行
            var attrs = new Dictionary<string, string>();
            // Byte 0 of each record is the deletion flag, so field data starts at offset 1.
            var fieldOfs = 1;
            for (var k = 0; k < fields.Count && k < names.Count; k++)
            {
                var f = fields[k];
                var name = names[k];
                // A field that runs past the record stops that row. Its remaining fields are
                // simply absent from the dictionary.
                if (fieldOfs + f.Len > rec.Length) break;
                var raw = new byte[f.Len];
                Array.Copy(rec, fieldOfs, raw, 0, f.Len);
                fieldOfs += f.Len;
                // NULs are removed before trimming, so NUL-padded values come out like
                // space-padded ones.
                var text = DecodeOrLatin1(raw, enc).Replace("\0", "");
                var trimmed = CsvParser.TrimWhitespaces(text);
                switch (f.Type)
                {
                    case 'N':
                    case 'F':
                        // 数値としての値。"********" は桁あふれの印
                        attrs[name] = trimmed.All(c => c == '*') ? "" : trimmed;
                        continue;
                    case 'L':
                        // 論理型：T/Y は "true"、F/N は "false"、それ以外は空
                        var tok = trimmed.Length > 0 ? trimmed.Substring(0, 1) : "";
                        attrs[name] = tok is "T" or "Y" or "t" or "y" ? "true" : tok is "F" or "N" or "f" or "n" ? "false" : "";
                        continue;
                    default:
                        attrs[name] = trimmed;
                        continue;
                }
            }
            rows.Add(attrs);
        }
        // CP932 is the only candidate besides UTF-8 and 1252, so everything else is reported as
        // "Shift-JIS".
        var encName = enc == Utf8Strict ? "UTF-8" : enc.CodePage == 1252 ? "Windows-1252" : "Shift-JIS";
        return (names, rows, encName);
    }

    /// <summary>
    /// In Read, swap always equals projected. Projected file X becomes record Y and file Y becomes
    /// record X, while geographic file X/Y become Lon/Lat.
    /// </summary>
    private static Geometry<GeoPointRecord>? GeometryFrom(ShpRecord rec, bool projected, bool swap)
    {
        GeoPointRecord MakePoint(Pt p)
        {
            var r = new GeoPointRecord();
            if (projected) r = !swap ? r with { X = p.X, Y = p.Y } : r with { X = p.Y, Y = p.X }; // Y,X 順（第4巻 3 章）
            else r = r with { Lat = p.Y, Lon = p.X };
            return r with { Height = p.Z };
        }
        var parts = rec.Parts;
        // Null Shape and unreadable records give null, which Read counts in SkippedCount.
        if (parts == null || rec.Type == 0) return null;
        var bt = rec.Type >= 10 ? rec.Type % 10 : rec.Type;
        switch (bt)
        {
            case 1:
                if (parts.Count == 0 || parts[0].Count == 0) return null;
                return Geometry<GeoPointRecord>.Point(MakePoint(parts[0][0]));
            case 8:
            {
                // A MultiPoint with exactly one point is returned as a plain Point.
                var pts = (parts.Count > 0 ? parts[0] : new List<Pt>()).Select(MakePoint).ToList();
                if (pts.Count == 0) return null;
                return pts.Count == 1 ? Geometry<GeoPointRecord>.Point(pts[0]) : Geometry<GeoPointRecord>.MultiPoint(pts);
            }
            case 3:
            {
                // Line parts with fewer than two points are dropped. If only one part remains, the
                // result is a Line, not a MultiLine.
                var lines = parts.Where(p => p.Count >= 2).Select(p => p.Select(MakePoint).ToList()).ToList();
                if (lines.Count == 0) return null;
                return lines.Count == 1 ? Geometry<GeoPointRecord>.Line(lines[0]) : Geometry<GeoPointRecord>.MultiLine(lines);
            }
            case 5:
            {
                // 面は CW＞外環として新しい群・CCW＞直前の面の穴。先頭の CCW は外環扱い
                // （ArcGIS および第4巻 3 章：外回りが逆でも受ける）。結合は 1 条の Polygon、
                // 群が複数で残るようなら MultiPolygon にまとめる（第6巻 1 章・GeoJSON RFC 7946 §3.1.6）
                var groups = new List<PolygonRings<GeoPointRecord>>();
                foreach (var part in parts)
                {
                    var ring = part.ToList();
                    // 閉じ点（先頭と同じ末尾）を落とす
                    if (ring.Count >= 2 && ring[0].X == ring[^1].X && ring[0].Y == ring[^1].Y) ring.RemoveAt(ring.Count - 1);
                    if (ring.Count < 3) continue;
                    // Orientation is judged on the raw file X/Y, before MakePoint swaps anything.
                    var isCw = RingArea2(ring) < 0.0;
                    var pts = ring.Select(MakePoint).ToList();
                    // Example: parts [CW, CCW, CW] give two groups, the first with one hole, so a
                    // MultiPolygon is returned. A leading CCW ring starts a group instead of being
                    // lost as an orphan hole.
                    if (isCw || groups.Count == 0) groups.Add(new PolygonRings<GeoPointRecord> { Outer = pts });
                    else groups[^1].Holes.Add(pts);
                }
                if (groups.Count == 0) return null;
                return groups.Count == 1 ? Geometry<GeoPointRecord>.Polygon(groups[0].Outer, groups[0].Holes) : Geometry<GeoPointRecord>.MultiPolygon(groups);
            }
            default:
                return null;
        }
    }

    /// <summary>Shapefile（ZIP または .shp 単体）を読む。</summary>
    public static GeoFeatureSet Read(byte[] data)
    {
        // Cleared first so a note from an earlier read on this thread never survives.
        LastReadNote = "";
        var groups = Collect(data);
        if (groups.Count == 0) throw new GeoFileException(GeoFileErrorKind.ParseFailed, "ZIP の中に .shp が見つかりません（Shapefile は .shp/.shx/.dbf/.prj/.cpg を 1 つの ZIP にしてください。第4巻 3 章）");
        // Only the first group's .prj and .cpg are consulted, and they apply to every group in the
        // archive.
        var g0 = groups[0];

        var set = new GeoFeatureSet();
        var informs = new List<string>();

        // 座標系（1 シェープファイルは 1 系。.prj から判定する）
        var projected = true; // .prj で決まらなければ入力座標系を選ばせる（第4巻 3 章）
        if (g0.Prj != null)
        {
            // The .prj is decoded as UTF-8, or as Latin-1 if that fails. When no system is
            // recognised, SourceCRS stays null and the lat/long guess below runs.
            if (CrsWkt.CoordRefFromWkt(Decode(g0.Prj, Utf8Strict) ?? Encoding.Latin1.GetString(g0.Prj)) is { } crs)
            {
                set.SourceCRS = crs;
                set.SourceCRSOrigin = ".prj";
                projected = crs.Zone.IsProjected;
                informs.Add(".prj: " + crs.DisplayName());
            }
            else
            {
                LastReadNote = ".prj から座標系を判定できませんでした。入力座標系を選んでください（第4巻 3 章）";
            }
        }
        else
        {
            LastReadNote = ".prj がありません。入力座標系を選んでください（第4巻 3 章）";
        }

        if (groups.Count > 1) informs.Add($"ZIP に .shp が {groups.Count} 個（{string.Join("・", groups.Select(g => g.Name))}）。全部読み、名前を layer にします");

        // .cpg＞属性値のコード（第4巻 3 章）
        Encoding? preferred = null;
        if (g0.Cpg != null && Decode(g0.Cpg, Utf8Strict) is { } cpg)
        {
            // Normalisation example: "utf-8\r\n" becomes "UTF_8". Unrecognised names leave
            // preferred null, so ReadDbf's own order applies.
            var c = cpg.Trim(' ', '\t', '\n', '\r', '\u00A0', '\u3000', '\u000B', '\u000C', '\u0085', '\u2028', '\u2029').ToUpperInvariant().Replace("-", "_");
            if (c is "UTF_8" or "UTF8") preferred = Utf8Strict;
            else if (c is "SHIFT_JIS" or "SJIS" or "CP932" or "932") preferred = TextEncodings.Cp932;
        }

        var allHeaders = new List<string>();
        // recordNo counts every record across all groups in order, giving default names a running
        // 1-based index. The real skip total is set.SkippedCount.
        var recordNo = 0;
        foreach (var ent in groups)
        {
            var (shapeType, recs) = ReadShp(ent.Shp!);
            // 座標系が決まらなければ投影座標として読む。ただし先頭 50 点が
            // 経緯度の値域（絶対値 180° 以下・90° 以下）に収まるなら経緯度として読む
            if (set.SourceCRS == null && ent.Name == g0.Name)
            {
                // Takes the first vertex of the first part of up to 50 readable records.
                var first = recs.Where(rc => rc.Parts is { Count: > 0 } && rc.Parts[0].Count > 0).Select(rc => rc.Parts![0][0]).Take(50).ToList();
                // Example: if every sampled point lies within ±180 and ±90, they are read as
                // lat/long. A single point with X 35000 keeps them projected.
                if (first.Count > 0 && first.All(p => Math.Abs(p.X) <= 180 && Math.Abs(p.Y) <= 90)) projected = false;
            }
            var (fields, rows, enc) = ReadDbf(ent.Dbf, preferred);
            // The first group that returns a non-empty name sets EncodingName. A group without a
            // .dbf returns "" and leaves it for the next group.
            if (set.EncodingName.Length == 0) set.EncodingName = enc;
            foreach (var f in fields) if (!allHeaders.Contains(f)) allHeaders.Add(f);
            if (shapeType == 31) informs.Add(ent.Name + ": MultiPatch（31）は対象外");

            for (var i = 0; i < recs.Count; i++)
            {
                recordNo++;
                // Attributes pair with records by position. Records beyond the last row get an
                // empty dictionary.
                var attrs = i < rows.Count ? rows[i] : new Dictionary<string, string>();
                var geo = GeometryFrom(recs[i], projected, projected);
                if (geo == null) { set.SkippedCount++; continue; }
                var nm = PickName(attrs) ?? DefaultName(geo, recordNo);
                // Layer is set only when the archive holds more than one .shp. SourceFields is a
                // copy of this group's field list.
                var feature = new GeoFeatureRecord(geo, nm, new Dictionary<string, string>(attrs), groups.Count > 1 ? ent.Name : null, [.. fields]);
                if (geo.IsPoint)
                {
                    // 点は名前と属性を点そのものにも持たせる
                    var p = geo.Points[0] with { Name = nm, Attributes = new Dictionary<string, string>(attrs), SourceFields = [.. fields] };
                    feature.Geometry = Geometry<GeoPointRecord>.Point(p);
                }
                set.Features.Add(feature);
            }
        }
        set.Headers = allHeaders;
        // Throws when every record in every group was null or unreadable.
        if (set.Features.Count == 0) throw new GeoFileException(GeoFileErrorKind.NoPoints, "");
        set.Info = set.GeometrySummary + (informs.Count == 0 ? "" : "（" + string.Join("・", informs) + "）");
        return set;
    }

    private static string? PickName(Dictionary<string, string> attrs)
    {
        foreach (var k in NameKeys)
            if (attrs.TryGetValue(k, out var v) && v.Length > 0) return v;
        return null;
    }

    /// <summary>
    /// The letter follows the geometry kind. For example, a polygon read as the third record
    /// overall becomes "A3".
    /// </summary>
    private static string DefaultName(Geometry<GeoPointRecord> g, int index)
        => g.Kind switch { GeometryKind.Point or GeometryKind.MultiPoint => "P" + index.ToString(Inv), GeometryKind.Line or GeometryKind.MultiLine => "L" + index.ToString(Inv), _ => "A" + index.ToString(Inv) };

    // ---------------- 書き出し ---------------

    private enum Kind { Point, Line, Polygon }

    private static string KindRaw(Kind k) => k == Kind.Point ? "point" : k == Kind.Line ? "line" : "polygon";

    /// <summary>Shapefile を作る（.shp/.shx/.dbf/.prj/.cpg を 1 つの ZIP で）。</summary>
    public static byte[] Write(ConversionResultSet result, FileWriteOptions options)
    {
        var (refIndex, crs, fixedZone) = result.SingleCrs(options, "Shapefile");
        var projected = crs.Zone.IsProjected;
        var prjWkt = CrsWkt.Wkt(crs, fixedZone) ?? throw new GeoFileException(GeoFileErrorKind.ParseFailed, "出力座標系 " + crs.DisplayName() + " の .prj を作れません");
        // Code page 932 gives CP932, a "SHIFT_JIS" .cpg and language byte 0x13, which LdidEncoding
        // maps back to CP932. Anything else gives UTF-8 with language byte 0.
        var wantsCp932 = options.Encoding.CodePage == 932;
        var encoding = wantsCp932 ? TextEncodings.Cp932 : Utf8Strict;
        var cpgText = wantsCp932 ? "SHIFT_JIS" : "UTF-8";
        var ldid = wantsCp932 ? (byte)0x13 : (byte)0x00;

        var written = new List<string>();
        var skipped = 0;
        var truncated = 0;
        var reducedZ = 0;

        // 第4巻 3 章：本体はポイント・ライン・ポリゴンの 3 種。頂点が 1 つでも出力できない地物は書かずにスキップ数に入れる
        var groups = new Dictionary<Kind, List<ConvertedFeature>>();
        foreach (var f in result.CompleteFeatures)
        {
            // MultiPoint joins the point file. Everything that is neither a point nor a line kind
            // goes to the polygon file.
            var k = f.Geometry.Kind switch
            {
                GeometryKind.Point or GeometryKind.MultiPoint => Kind.Point,
                GeometryKind.Line or GeometryKind.MultiLine => Kind.Line,
                _ => Kind.Polygon,
            };
            if (!groups.TryGetValue(k, out var lst)) { lst = []; groups[k] = lst; }
            lst.Add(f);
        }
        // Kinds are always emitted in point, line, polygon order, and only kinds with features are
        // included.
        var kinds = new[] { Kind.Point, Kind.Line, Kind.Polygon }.Where(k => groups.TryGetValue(k, out var lst) && lst.Count > 0).ToList();
        if (kinds.Count == 0) throw new GeoFileException(GeoFileErrorKind.NoFeatures, "");

        // Example: "out/roads.zip" gives "roads". An empty stem falls back to "output".
        var stem = LastPathComponent(DeletingPathExtension(options.OutputFileName));
        var baseName = stem.Length == 0 ? "output" : stem;

        var outEntries = new List<(string name, byte[] data)>();
        foreach (var kind in kinds)
        {
            var feats = groups[kind];
            // The kind suffix appears only when several kinds are written, for example
            // "roads_line" and "roads_polygon".
            var baseOut = kinds.Count == 1 ? baseName : baseName + "_" + KindRaw(kind);
            var geoms = new List<(List<List<Pt>> parts, ConvertedFeature f)>();
            foreach (var feat in feats)
            {
                var parts = new List<List<Pt>>();
                var written1 = true;
                // Projected output writes Pt(y, x), mirroring the swap on read. Z is the
                // orthometric height and may be null. Geographic output writes longitude as X.
                Pt? Xyz(ConvertedPoint v) // XY のどちらかを欠く頂点はこの形では書けない
                {
                    if (refIndex >= v.Results.Count || v.Results[refIndex] is not { } cv) return null;
                    if (projected)
                    {
                        if (cv.X is not { } x || cv.Y is not { } y) return null;
                        return new Pt(y, x, cv.OrthometricHeight); // Z は標高
                    }
                    if (cv.Latitude is not { } la || cv.Longitude is not { } lo) return null;
                    return new Pt(lo, la, cv.OrthometricHeight);
                }

                switch (feat.Geometry.Kind)
                {
                    case GeometryKind.Point:
                        // One unconvertible vertex marks the whole feature unwritten. It is
                        // counted in skipped and contributes no record.
                        if (Xyz(feat.Geometry.Points[0]) is { } p0) parts.Add(new List<Pt> { p0 }); else written1 = false;
                        break;
                    case GeometryKind.MultiPoint:
                    {
                        var pts = feat.Geometry.Points.Select(Xyz).Where(p => p.HasValue).Select(p => p!.Value).ToList();
                        if (pts.Count != feat.Geometry.Points.Count) written1 = false;
                        parts.Add(pts);
                        break;
                    }
                    case GeometryKind.Line:
                    {
                        var pts = feat.Geometry.Points.Select(Xyz).Where(p => p.HasValue).Select(p => p!.Value).ToList();
                        if (pts.Count != feat.Geometry.Points.Count || pts.Count < 2) written1 = false;
                        parts.Add(pts);
                        break;
                    }
                    case GeometryKind.MultiLine:
                        foreach (var l in feat.Geometry.Lines)
                        {
                            var pts = l.Select(Xyz).Where(p => p.HasValue).Select(p => p!.Value).ToList();
                            if (pts.Count != l.Count || pts.Count < 2) written1 = false;
                            parts.Add(pts);
                        }
                        break;
                    case GeometryKind.Polygon:
                    {
                        // Polygon takes only the first entry. MultiPolygon and other area kinds
                        // fall to the default branch, which appends the rings of every polygon.
                        var poly = feat.Geometry.Polygons[0];
                        if (!AppendRings(poly.Outer, poly.Holes, parts, Xyz)) written1 = false;
                        break;
                    }
                    default:
                        foreach (var poly in feat.Geometry.Polygons)
                            if (!AppendRings(poly.Outer, poly.Holes, parts, Xyz)) written1 = false;
                        break;
                }
                if (written1) geoms.Add((parts, feat)); else skipped++;
            }
            // A kind whose features were all skipped writes no files at all.
            if (geoms.Count == 0) continue;

            var allPts = geoms.SelectMany(g => g.parts).SelectMany(p => p).ToList();
            // Z is decided per kind file. If any vertex has a height, every record in that file is
            // written as a Z type, missing heights become 0, and those vertices are counted in
            // reducedZ.
            var useZ = allPts.Any(p => p.Z != null);
            if (useZ) reducedZ += allPts.Count(p => p.Z == null); // Z なしの頂点は 0 で書く
            var baseType = kind == Kind.Line ? 3 : kind == Kind.Point ? 1 : 5;
            // Base types 1/3/5 become 11/13/15 with Z.
            var shpType = useZ ? baseType + 10 : baseType;
            var minX = double.PositiveInfinity;
            var minY = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;
            var minZ = double.PositiveInfinity;
            var maxZ = double.NegativeInfinity;
            foreach (var p in allPts)
            {
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
                // Missing Z counts as 0 here too, so the header Z range matches the values
                // actually written.
                var z = p.Z ?? 0d;
                minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
            }

            var recordBytes = new List<byte[]>();
            foreach (var (parts, feat) in geoms)
            {
                var rw = new Writer();
                // Point features become single Point records. MultiPoint features in the same file
                // become MultiPoint records (8 or 18), even though the header type says 1 or 11.
                if (kind == Kind.Point && feat.Geometry.Kind == GeometryKind.Point && parts.Count > 0 && parts[0].Count > 0)
                {
                    // ポイントは 1 頂点（Z があれば X,Y,Z,M）
                    var p = parts[0][0];
                    rw.I32le(shpType);
                    rw.F64le(p.X);
                    rw.F64le(p.Y);
                    // The trailing M value is always 0.
                    if (useZ) { rw.F64le(p.Z ?? 0); rw.F64le(0); }
                }
                else
                {
                    var all = parts.SelectMany(p => p).ToList();
                    var multiPoint = kind == Kind.Point; // 点の種別でマルチ点なら MultiPoint（8・18）で書く
                    rw.I32le(multiPoint ? (useZ ? 18 : 8) : shpType);
                    rw.F64le(all.Min(p => p.X));
                    rw.F64le(all.Min(p => p.Y));
                    rw.F64le(all.Max(p => p.X));
                    rw.F64le(all.Max(p => p.Y));
                    if (!multiPoint)
                    {
                        rw.I32le(parts.Count);
                        rw.I32le(all.Count);
                        var index = 0;
                        // Part start indices are running point offsets. For example, rings of 5
                        // and 4 points give 0 and 5.
                        foreach (var p in parts) { rw.I32le(index); index += p.Count; }
                    }
                    else rw.I32le(all.Count);
                    foreach (var p in all)
                    {
                        rw.F64le(p.X);
                        rw.F64le(p.Y);
                    }
                    if (useZ)
                    {
                        var zs = all.Select(p => p.Z ?? 0d).ToList();
                        rw.F64le(zs.Min());
                        rw.F64le(zs.Max());
                        foreach (var z in zs) rw.F64le(z);
                        // The M range and every M value are written as zero, so Z records keep the
                        // full Z-plus-M layout.
                        rw.F64le(0); rw.F64le(0);
                        foreach (var _ in zs) rw.F64le(0); // M はすべて 0
                    }
                }

                recordBytes.Add(rw.Bytes());
            }

            var shp = new Writer();
            var shx = new Writer();
            // Each record adds its 8-byte header to its content length.
            var recordsLen = recordBytes.Sum(rr => 8 + rr.Length);
            shp.Data(MainHeader(100 + recordsLen, shpType, useZ, minX, minY, maxX, maxY, minZ, maxZ));
            // The .shx is the 100-byte header plus one 8-byte entry per record.
            shx.Data(MainHeader(100 + 8 * recordBytes.Count, shpType, useZ, minX, minY, maxX, maxY, minZ, maxZ));
            // ofsBytes holds a byte offset, halved when written. For example, the first record at
            // byte 100 is stored as 50; with 20 bytes of content the next starts at 128, stored as
            // 64.
            var ofsBytes = 100;
            for (var i = 0; i < recordBytes.Count; i++)
            {
                var rb = recordBytes[i];
                // Record numbers are 1-based, and lengths are written in 16-bit words.
                shp.I32be(i + 1);
                shp.I32be(rb.Length / 2);
                shp.Data(rb);
                shx.I32be(ofsBytes / 2);
                shx.I32be(rb.Length / 2);
                ofsBytes += 8 + rb.Length;
            }

            // Only written features reach the .dbf, so row i matches record i. The ref counter
            // adds up truncations across all kind files.
            var dbf = MakeDbf(result, geoms.Select(g => g.f).ToList(), encoding, ldid, ref truncated);

            outEntries.Add((baseOut + ".shp", shp.Bytes()));
            outEntries.Add((baseOut + ".shx", shx.Bytes()));
            outEntries.Add((baseOut + ".dbf", dbf));
            // The .prj and .cpg are written as UTF-8 text whatever the attribute encoding.
            outEntries.Add((baseOut + ".prj", Encoding.UTF8.GetBytes(prjWkt)));
            outEntries.Add((baseOut + ".cpg", Encoding.UTF8.GetBytes(cpgText)));
            written.Add(baseOut + ".shp");
        }
        // Reached when every feature of every kind was skipped. LastWriteSummary then keeps its
        // earlier value.
        if (outEntries.Count == 0) throw new GeoFileException(GeoFileErrorKind.NoFeatures, "");
        LastWriteSummary = new ShapefileWriteSummary(written, truncated, reducedZ, skipped);
        return MiniZip.Zip(outEntries);
    }

    /// <summary>
    /// Examples: "a/b.shp" gives "a/b". ".hidden" and "name." come back unchanged because their dot
    /// is first or last.
    /// </summary>
    private static string DeletingPathExtension(string path)
    {
        var t = path.TrimEnd('/');
        if (t.Length == 0) return t;
        var i = t.LastIndexOf('/');
        var dot = t.LastIndexOf('.');
        if (dot <= i + 1 || dot == t.Length - 1) return t;
        return t.Substring(0, dot);
    }

    /// <summary>面 1 つ（外周と穴）を書き出し用の閉じた点列にして parts に足す。外周は CW・穴は CCW にそろえる。頂点が 1 つでも欠けていたら false。</summary>
    private static bool AppendRings(List<ConvertedPoint> outer,
        List<List<ConvertedPoint>> holes, List<List<Pt>> parts, Func<ConvertedPoint, Pt?> xyz)
    {
        // Vertices that fail Xyz are filtered out, so a count lower than the source count means a
        // missing vertex. When false is returned, parts may already hold rings, and Write then
        // discards the whole feature.
        var o = outer.Select(xyz).Where(p => p.HasValue).Select(p => p!.Value).ToList();
        if (o.Count != outer.Count || o.Count < 3) return false;
        // Orientation is checked on the output X/Y, after any swap. A positive area is
        // counter-clockwise, so the outer ring is reversed. Each ring is closed by repeating its
        // first point.
        if (RingArea2(o) > 0.0) o.Reverse(); // 外周は CW
        parts.Add([.. o, o[0]]);
        foreach (var hr in holes)
        {
            var h = hr.Select(xyz).Where(p => p.HasValue).Select(p => p!.Value).ToList();
            if (h.Count != hr.Count || h.Count < 3) return false;
            if (RingArea2(h) < 0.0) h.Reverse(); // 穴は CCW
            parts.Add([.. h, h[0]]);
        }
        return true;
    }

    /// <summary>文字列を符号化する。表せない文字は "?" に置き換え、それもできなければ空にする。</summary>
    private static byte[] EncodeLossy(string text, Encoding encoding)
    {
        // A null from TextEncodings.Encode counts as failure. The clone gets the "?" fallback so
        // the shared encoding instance keeps its own fallback.
        var bytes = TextEncodings.Encode(text, encoding);
        if (bytes != null) return bytes;
        try
        {
            var lossy = (Encoding)encoding.Clone();
            lossy.EncoderFallback = new EncoderReplacementFallback("?");
            return lossy.GetBytes(text);
        }
        catch (Exception ex) when (ex is EncoderFallbackException or InvalidOperationException or ArgumentException)
        {
            // An empty result makes MakeDbf fall back to "col" for a field name, or write an
            // all-space value.
            return [];
        }
    }

    /// <summary>
    /// Builds the 100-byte main header shared by .shp and .shx: file code and five zero ints
    /// big-endian, then the length in 16-bit words, then version, type and the eight box doubles
    /// little-endian.
    /// </summary>
    private static byte[] MainHeader(int totalBytes, int shapeType, bool useZ, double minX, double minY, double maxX, double maxY, double minZ, double maxZ)
    {
        var w = new Writer();
        w.I32be(9994);
        for (var i = 0; i < 5; i++) w.I32be(0);
        // For example, a .shx with 3 records is 124 bytes, stored as 62.
        w.I32be(totalBytes / 2);
        w.I32le(1000);
        w.I32le(shapeType);
        // The Z range is filled only for Z types, and the M range is always zero.
        foreach (var v in new[] { minX, minY, maxX, maxY, useZ ? minZ : 0, useZ ? maxZ : 0, 0, 0 }) w.F64le(v);
        return w.Bytes();
    }

    /// <summary>.dbf を作る（すべて文字型 C。フィールド名は 10 バイトまで、値の長さは 254 バイトまで）。</summary>
    private static byte[] MakeDbf(ConversionResultSet result, List<ConvertedFeature> features, Encoding encoding, byte ldid, ref int truncatedFieldNames)
    {
        // Column order: "name" first, then the source headers, then "layer" and attribute keys as
        // they are first met, then annotation fields. Values are always looked up by the original
        // name.
        var fieldNames = new List<string> { "name" };
        foreach (var h in result.SourceHeaders) if (!fieldNames.Contains(h)) fieldNames.Add(h);
        var gisFields = new HashSet<string>();
        var recordAttrs = new List<Dictionary<string, string>>();
        foreach (var f in features)
        {
            var attrs = new Dictionary<string, string> { ["name"] = f.Source.Name };
            if (f.Source.Layer is { } lay)
            {
                attrs["layer"] = lay;
                if (!fieldNames.Contains("layer")) fieldNames.Add("layer");
            }
            // Keys are sorted by scalar value, so new columns appear in the same order whatever
            // the dictionary's order.
            foreach (var k in f.Source.Attributes.Keys.OrderBy(k => k, UnicodeScalarComparer.Instance))
            {
                attrs[k] = f.Source.Attributes[k];
                if (!fieldNames.Contains(k)) fieldNames.Add(k);
            }
            foreach (var (key, value) in result.Annotations(f))
            {
                var n1 = ConversionResultSet.GisFieldName(key);
                attrs[n1] = value;
                gisFields.Add(n1);
                if (!fieldNames.Contains(n1)) fieldNames.Add(n1);
            }
            recordAttrs.Add(attrs);
        }
        // フィールド記述（符号化した名前・元の名前・長さ）
        var fields = new List<(byte[] name10, string orig, int size)>();
        var seenNames = new HashSet<string>();
        foreach (var fname in fieldNames)
        {
            var fn = fname;
            var bytes = EncodeLossy(fn, encoding);
            // Drops whole characters until the name fits 10 bytes. For example, six kanji in CP932
            // take 12 bytes and are cut to five, 10 bytes.
            while (bytes.Length > 10 && fn.Length > 0) { fn = RemoveLastCharacter(fn); bytes = EncodeLossy(fn, encoding); }
            // Only truncated source names are counted. Shortened annotation names are not.
            if (fn != fname && !gisFields.Contains(fname)) truncatedFieldNames += 1; // 注記フィールド以外の切り詰めを数える
            if (bytes.Length == 0) bytes = "col"u8.ToArray();
            var name10 = bytes;
            var n = 2;
            // Example: "Population" then "POPULATION" collide, so the second becomes "POPULATIO2".
            // The suffix replaces trailing bytes, keeping the name within 10 bytes.
            while (seenNames.Contains(UpperKey(bytes))) // 大文字小文字を区別せず重なったら番号を付ける
            {
                var suffix = Encoding.UTF8.GetBytes(n.ToString(Inv));
                var lst = new List<byte>();
                lst.AddRange(name10.Take(10 - suffix.Length));
                lst.AddRange(suffix);
                bytes = lst.ToArray();
                n++;
            }
            seenNames.Add(UpperKey(bytes));
            // Width is the longest encoded value for this column, at least 1 and capped at 254, so
            // it fits the one-byte length field.
            var size = 1;
            foreach (var row in recordAttrs)
            {
                row.TryGetValue(fname, out var v);
                size = Math.Max(size, EncodeLossy(v ?? "", encoding).Length);
            }
            fields.Add((bytes, fname, Math.Min(size, 254)));
        }

        // The record length adds one byte for the deletion flag. The header length adds one for
        // the 0x0D terminator.
        var recordLen = 1 + fields.Sum(f => f.size);
        var headerLen = 32 + 32 * fields.Count + 1;
        var w = new Writer();
        var now = OutputTimestamp.Now.ToLocalTime();
        // dBase III（0x03）と更新日（1900 年からの年・月・日）
        w.Byte(0x03);
        // The year is stored as years since 1900, floored at 0 and masked to one byte.
        w.Byte((byte)(Math.Max(0, now.Year - 1900) & 0xFF));
        w.Byte((byte)now.Month);
        w.Byte((byte)now.Day);
        w.I32le(recordAttrs.Count);
        w.I16le(headerLen);
        w.I16le(recordLen);
        // The 12 bytes written so far plus 17 zeros put the language driver byte at offset 29,
        // where ReadDbf reads it. Two more zeros finish the 32-byte header.
        w.Zeros(17); // 予約域（言語ドライババイトの手前まで）
        w.Byte(ldid);
        w.Zeros(2);
        foreach (var f in fields)
        {
            // The name sits in an 11-byte NUL-padded slot. name10 is at most 10 bytes, so at least
            // one NUL always ends it.
            var nameBytes = new byte[11];
            Array.Copy(f.name10, nameBytes, Math.Min(f.name10.Length, 11));
            w.Data(nameBytes);
            w.Byte((byte)'C');
            w.Zeros(4);
            // The length byte is at offset 16 and the decimal count at 17, matching ReadDbf's
            // descriptor offsets.
            w.Byte((byte)f.size);
            w.Byte(0);
            w.Zeros(14);
        }
        w.Byte(0x0D);
        foreach (var attrs in recordAttrs)
        {
            // A space flag marks the row as not deleted.
            w.Byte(0x20);
            foreach (var f in fields)
            {
                var text = attrs.TryGetValue(f.orig, out var v) ? v : "";
                // 長さを超える値は文字単位で切り詰める
                var bytes = EncodeLossy(text, encoding);
                // Over-long values lose whole characters from the end until they fit the column
                // width.
                while (bytes.Length > f.size && text.Length > 0) { text = RemoveLastCharacter(text); bytes = EncodeLossy(text, encoding); }
                var rec = new byte[Math.Max(bytes.Length, f.size)];
                Array.Copy(bytes, rec, bytes.Length);
                // Short values are padded with spaces to the fixed width, so every record is
                // exactly recordLen bytes.
                for (var i = bytes.Length; i < f.size; i++) rec[i] = 0x20; // 文字はスペースで埋める
                w.Data(rec);
            }
        }
        // 0x1A is the dBase end-of-file marker after the last record.
        w.Byte(0x1A);
        return w.Bytes();
    }

    /// <summary>最後の 1 文字（書記素クラスタ）を除く。</summary>
    private static string RemoveLastCharacter(string s)
    {
        // Works in text elements, so surrogate pairs and combining sequences are removed whole and
        // never split.
        if (s.Length == 0) return s;
        var si = new StringInfo(s);
        var n = si.LengthInTextElements;
        return n <= 1 ? "" : si.SubstringByTextElements(0, n - 1);
    }

    private static string UpperKey(byte[] raw)
    {
        // Only ASCII a–z is folded to upper case. Other bytes compare exactly, and the hex string
        // serves as a byte-exact set key.
        var sb = new StringBuilder(raw.Length * 2);
        foreach (var b in raw) sb.Append((b is >= (byte)'a' and <= (byte)'z' ? b - 32 : b).ToString("X2", Inv));
        return sb.ToString();
    }

    // ---------------- バイナリの道具 ----------------

    private readonly struct Reader(byte[] b)
    {
        public readonly byte[] B = b;
        /// <summary>
        /// Big-endian reads serve the file code and record headers, and little-endian reads serve
        /// the rest, matching the shapefile's mixed byte order.
        /// </summary>
        public int I32be(int o) => (B[o] << 24) | (B[o + 1] << 16) | (B[o + 2] << 8) | B[o + 3];
        public int I32le(int o) => B[o] | (B[o + 1] << 8) | (B[o + 2] << 16) | (B[o + 3] << 24);
        public int I16le(int o) => B[o] | (B[o + 1] << 8);
        public double F64le(int o)
        {
            // The double is assembled from little-endian bytes by shifts, so the result does not
            // depend on the machine's byte order.
            ulong v = 0; for (var i = 0; i < 8; i++) v |= (ulong)B[o + i] << (8 * i);
            return BitConverter.UInt64BitsToDouble(v);
        }
    }

    private sealed class Writer
    {
        public readonly MemoryStream D = new();
        public int Count => (int)D.Length;
        public byte[] Bytes() => D.ToArray();
        /// <summary>
        /// Casting to uint makes the shifts logical, so negative values write their
        /// two's-complement bytes.
        /// </summary>
        public void I32be(int v) { var u = (uint)v; D.WriteByte((byte)(u >> 24)); D.WriteByte((byte)((u >> 16) & 0xFF)); D.WriteByte((byte)((u >> 8) & 0xFF)); D.WriteByte((byte)(u & 0xFF)); }
        public void I32le(int v) { var u = (uint)v; D.WriteByte((byte)(u & 0xFF)); D.WriteByte((byte)((u >> 8) & 0xFF)); D.WriteByte((byte)((u >> 16) & 0xFF)); D.WriteByte((byte)(u >> 24)); }
        public void I16le(int v) { D.WriteByte((byte)(v & 0xFF)); D.WriteByte((byte)((v >> 8) & 0xFF)); }
        public void F64le(double v) { var u = BitConverter.DoubleToUInt64Bits(v); for (var i = 0; i < 8; i++) D.WriteByte((byte)((u >> (8 * i)) & 0xFF)); }
        public void Byte(byte x) => D.WriteByte(x);
        public void Zeros(int n) { for (var i = 0; i < n; i++) D.WriteByte(0); }
        public void Data(byte[] x) => D.Write(x, 0, x.Length);
    }

    /// <summary>Unicode スカラー値の順で比べる。</summary>
    private sealed class UnicodeScalarComparer : IComparer<string>
    {
        public static readonly UnicodeScalarComparer Instance = new();

        /// <summary>
        /// Compares by code point, unlike UTF-16 ordinal order. For example, U+FF21 sorts before
        /// U+1F600 here, while its surrogate 0xD83D would put the emoji first by UTF-16 code units.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // Null sorts before any string, and a string sorts before every string it is a prefix
            // of.
            if (x is null) return -1;
            if (y is null) return 1;
            var a = x.EnumerateRunes().GetEnumerator();
            var b = y.EnumerateRunes().GetEnumerator();
            while (true)
            {
                var hasA = a.MoveNext();
                var hasB = b.MoveNext();
                if (!hasA && !hasB) return 0;
                if (!hasA) return -1;
                if (!hasB) return 1;
                var c = a.Current.Value.CompareTo(b.Current.Value);
                if (c != 0) return c;
            }
        }
    }
}
