/*
 * Reads SIMA text into point records and parcel features, and writes converted features back out
 * as SIMA. Read decodes the bytes and collects A01 points, indexed by number and by name. It
 * gathers D00/B01/D99 blocks and resolves their references into polygons (3+ vertices) or lines
 * (2). Write emits point features first, then turns lines, polygon rings and holes into parcels
 * through local functions. These share coordinate-to-number maps, so a vertex shared by several
 * parcels is written once. The per-thread static fields describe the last successful Write on the
 * calling thread, so read them after Write on that same thread.
 */
using System.Globalization;

namespace GeoConverterJP.Formats;

/// <summary>
/// Polygons counts outer rings written, Lines counts line parcels, Holes counts hole parcels,
/// AddedVertices counts A01 points created for parcel vertices, and Skipped counts parcels dropped
/// for having too few distinct numbers.
/// </summary>
public sealed record SimaWriteSummary(int Polygons, int Lines, int Holes, int AddedVertices, int Skipped);

/// <summary>
/// SIMA形式（A00 … A99 が点、D00 … D99 が区画。区画は面のための形式なので線と面を区別できない）。
/// </summary>
public static class SimaFormat
{
    /// <summary>線と面を区別できないことの案内文</summary>
    public const string LineSpecNote = "SIMA の区画は画地（面）のための形式で、線と面を区別できません。線も区画として書くので、" +
                                       "この SIMA を読み直すと 3 点以上の線は面になります。";

    /// <summary>
    /// Assigned only at the end of a Write that succeeds; a Write that throws leaves the previous
    /// values in place.
    /// </summary>
    [ThreadStatic] public static int LastMissingHeightCount;
    [ThreadStatic] public static SimaWriteSummary? LastWriteSummary;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Throws DecodeFailed when decoding gives no text and NoPoints when no A01 record survives;
    /// features are added after all points and reference them by vertex.
    /// </summary>
    public static GeoFeatureSet Read(byte[] data)
    {
        var (text, encName) = TextEncodings.DecodeData(data);
        if (text == null) throw new GeoFileException(GeoFileErrorKind.DecodeFailed, "");

        // CRLF and lone CR both become LF so every line ending splits the same way; any empty
        // lines this leaves are skipped below.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var points = new List<GeoPointRecord>();
        var indexByNo = new Dictionary<string, int>();
        var indexByName = new Dictionary<string, int>();
        int skipped = 0;
        string info = "";

        var parcels = new List<ParcelBlock>();
        ParcelBlock? current = null;

        foreach (var raw in lines)
        {
            string s = CsvParser.TrimWhitespaces(raw);
            if (s.Length == 0) continue;
            // Split always returns at least one element, so cols[0] exists even for a line without
            // commas.
            var cols = s.Split(',').Select(CsvParser.TrimWhitespaces).ToList();
            string rId = cols[0].ToUpperInvariant();

            switch (rId)
            {
                case "A00": continue;
                case "A99": continue;
                case "A02": continue;
                case "Z00": continue;
                case "A01":
                    // Needs five columns with parseable fourth and fifth values, which become X
                    // and Y. For example, "A01,12,境界,100.5,200.25,3.1," gives number 12, name 境界,
                    // X 100.5, Y 200.25 and height parsed from the sixth column.
                    if (cols.Count >= 5 &&
                        SwiftDouble.Parse(cols[3]) is { } x &&
                        SwiftDouble.Parse(cols[4]) is { } y)
                    {
                        string number = cols.Count > 1 ? cols[1] : "";
                        string name = cols.Count > 2 ? cols[2] : "";
                        var attrs = new Dictionary<string, string>();
                        if (number.Length > 0) attrs["点番号"] = number;
                        // Name falls back to the number, then to "P" plus the 1-based count of
                        // accepted points.
                        var rec = new GeoPointRecord { Name = name.Length > 0 ? name : (number.Length == 0 ? $"P{points.Count + 1}" : number),
                            X = x, Y = y, Height = cols.Count > 5 ? SwiftDouble.Parse(cols[5]) : null,
                            Attributes = attrs };
                        // TryAdd keeps the first point for a repeated number or name; later
                        // duplicates are still added as points, but parcel references resolve to
                        // the first.
                        if (number.Length > 0) indexByNo.TryAdd(number, points.Count);
                        if (name.Length > 0) indexByName.TryAdd(name, points.Count);
                        points.Add(rec);
                    }
                    else skipped++;
                    break;
                case "G00":
                    // The third G00 column becomes the summary prefix; a later G00 overwrites an
                    // earlier one.
                    if (cols.Count > 2) info = cols[2];
                    break;
                case "D00":
                    // A D00 arriving while a block is open closes that block as if D99 had come
                    // first.
                    if (current != null) parcels.Add(current);
                    current = new ParcelBlock
                    {
                        Number = cols.Count > 1 ? cols[1] : "",
                        Name = cols.Count > 2 ? cols[2] : "",
                        Kind = cols.Count > 3 ? cols[3] : "",
                    };
                    break;
                case "B01":
                case "B02":
                    // Stores the second column as the number reference and the third as the name
                    // reference; B records outside any block count as skipped.
                    if (current != null)
                        current.Refs.Add((cols.Count > 1 ? cols[1] : "", cols.Count > 2 ? cols[2] : ""));
                    else skipped++;
                    break;
                case "D99":
                    if (current != null) parcels.Add(current);
                    current = null;
                    break;
                default:
                    // Three-character C records followed by numeric characters are ignored without
                    // counting as skipped.
                    if (rId.Length == 3 && rId[0] == 'C' && rId.Skip(1).All(char.IsNumber)) continue;
                    skipped++;
                    break;
            }
        }
        // A block still open at end of input is kept.
        if (current != null) parcels.Add(current);

        if (points.Count == 0) throw new GeoFileException(GeoFileErrorKind.NoPoints, "");

        var set = new GeoFeatureSet(points);

        int polygons = 0, lineCount = 0, short_ = 0, missingRef = 0;
        for (int pi = 0; pi < parcels.Count; pi++)
        {
            var p = parcels[pi];
            var refs = new List<int>();
            foreach (var r in p.Refs)
            {
                // A reference resolves by point number first and by name only as a fallback; an
                // unresolved one is counted and left out, and the block continues with the rest.
                if (r.Ref1.Length > 0 && indexByNo.TryGetValue(r.Ref1, out int idx)) refs.Add(idx);
                else if (r.Ref2.Length > 0 && indexByName.TryGetValue(r.Ref2, out int idx2)) refs.Add(idx2);
                else missingRef++;
            }
            // An explicit closing vertex is removed so the ring is not doubled: references 1,2,3,1
            // become 1,2,3 and the ring is closed again below. References 1,1 shrink to one vertex
            // and are counted as too short.
            if (refs.Count >= 2 && refs[0] == refs[refs.Count - 1]) refs.RemoveAt(refs.Count - 1);
            var verts = refs.Select(i => points[i]).ToList();
            string gname = p.Name.Length > 0 ? p.Name : (p.Number.Length == 0 ? $"区画{pi + 1}" : $"区画{p.Number}");
            var attrs = new Dictionary<string, string>();
            if (p.Number.Length > 0) attrs["区画番号"] = p.Number;
            if (p.Kind.Length > 0) attrs["区画区分"] = p.Kind;
            // Lists every written reference, including unresolved ones, using the number or else
            // the name.
            attrs["構成点"] = string.Join(" ", p.Refs.Select(r => r.Ref1.Length == 0 ? r.Ref2 : r.Ref1));

            Geometry<GeoPointRecord> geom;
            if (verts.Count >= 3)
            {
                var closed = verts.Append(verts[0]).ToList();
                geom = Geometry<GeoPointRecord>.Polygon(closed);
                polygons++;
            }
            else if (verts.Count == 2)
            {
                geom = Geometry<GeoPointRecord>.Line(verts);
                lineCount++;
            }
            else { short_++; continue; }

            var record = new GeoFeatureRecord(geom, gname, attrs)
            {
                VerticesReferencePoints = true,
            };
            set.Features.Add(record);
        }

        set.EncodingName = encName;
        // Sums unrecognised records, blocks with fewer than two resolved vertices, and unresolved
        // references.
        set.SkippedCount = skipped + short_ + missingRef;
        string summary = info.Length == 0 ? $"{points.Count}点" : $"{info} / {points.Count}点";
        // For example, info "X", 10 points, 2 polygons and 1 line give "X / 10点・区画 3（面 2・線 1）".
        if (polygons + lineCount > 0) summary += $"・区画 {polygons + lineCount}（面 {polygons}・線 {lineCount}）";
        if (short_ > 0) summary += $"・構成点不足の区画 {short_}";
        if (missingRef > 0) summary += $"・点が見つからない構成点 {missingRef}";
        set.Info = summary;
        return set;
    }

    /// <summary>
    /// One D00 block: its header columns and its B01/B02 references in file order.
    /// </summary>
    private sealed class ParcelBlock
    {
        public string Number = "";
        public string Name = "";
        public string Kind = "";
        public List<(string Ref1, string Ref2)> Refs = new();
    }

    // MARK: - 書き出し

    public static byte[] Write(ConversionResultSet result, FileWriteOptions options)
    {
        // Clamps the index into range: a negative value becomes 0, and 5 with two refs becomes 1.
        // With no refs both bounds give 0, which the next check rejects.
        int refIndex = Math.Min(Math.Max(options.TargetRefIndex, 0), Math.Max(result.OutputRefs.Count - 1, 0));
        if (refIndex >= result.OutputRefs.Count)
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "出力座標系が指定されていません");
        var targetRef = result.OutputRefs[refIndex];
        var zone = targetRef.Zone;
        if (!zone.IsProjected)
            throw new GeoFileException(GeoFileErrorKind.ParseFailed,
                "SIMA出力には平面直角座標系（○系）の出力座標系が必要です。現在の選択: " + targetRef.DisplayName(null));

        string fileName = options.SourceFileName.Length == 0 ? "UwGCnv" : options.SourceFileName;

        // Points and parcels are buffered apart because all A01 lines must sit between A00 and
        // A99, while writing parcels can still add points.
        var pointLines = new List<string>();
        var parcelLines = new List<string>();

        int written = 0, missingHeight = 0;
        int polygons = 0, lines = 0, holes = 0;
        int sSkipped = 0, sAddedVertices = 0;
        int parcelNo = 0;

        // 座標 → 点番号。同じ点が複数の区画から参照されても点（A01）は一度だけ書く。
        var numberByCoord = new Dictionary<string, string>();
        // nameByNumber supplies B01 names; usedNumbers blocks reuse of any written number;
        // maxNumber is the highest numeric number seen and the base for new ones.
        var nameByNumber = new Dictionary<string, string>();
        var usedNumbers = new HashSet<string>();
        long maxNumber = 0;

        CoordinateValue? ConvRef(ConvertedPoint v) =>
            refIndex >= v.Results.Count ? null : v.Results[refIndex];

        // Counts vertices that have an ellipsoidal height but no orthometric one; the height
        // column is then left empty.
        string HeightString(CoordinateValue c)
        {
            var oh = c.OrthometricHeight;
            if (oh == null && c.EllipsoidalHeight != null) missingHeight++;
            return oh is { } hv ? hv.ToString("F3", Inv) : "";
        }

        // Non-numeric numbers are reserved but do not raise maxNumber; TryAdd lets the first point
        // written at a coordinate own it.
        void RecordPoint(string number, string name, double x, double y)
        {
            usedNumbers.Add(number);
            nameByNumber.TryAdd(number, name);
            if (long.TryParse(number, NumberStyles.AllowLeadingSign, Inv, out long n))
                maxNumber = Math.Max(maxNumber, n);
            numberByCoord.TryAdd(CoordKey(x, y), number);
        }

        string NextNumber()
        {
            // Returns the first integer above maxNumber that is not already used and advances
            // maxNumber to it; with used numbers 1, 2 and 5 this gives 6.
            while (usedNumbers.Contains((++maxNumber).ToString(Inv))) { }
            return maxNumber.ToString(Inv);
        }

        // 構成点を点（A01）として書き出して点番号を返す。同じ座標なら既存の点番号を返す。
        string? RefFor(ConvertedPoint v, string featureName, int k)
        {
            var c = ConvRef(v);
            // A vertex without projected X and Y yields null and is left out of its parcel.
            if (c is not { X: { } x, Y: { } y }) return null;
            string key = CoordKey(x, y);
            // Coordinates match at three decimals, so 1.0004 and 1.0001 both key as 1.000 and
            // share one point.
            if (numberByCoord.TryGetValue(key, out string? exist)) return exist;
            string number = NextNumber();
            string h = HeightString(c);
            // Without a source name the point is named after the feature plus the 1-based vertex
            // position.
            string pname = Sanitize(v.Source.Name.Length == 0 ? $"{featureName}#{k}" : v.Source.Name);
            pointLines.Add(PointLine(number, pname, x, y, h));
            RecordPoint(number, pname, x, y);
            sAddedVertices++;
            return number;
        }

        // 2 点が同じ座標かどうか。
        bool Coincident(ConvertedPoint a, ConvertedPoint b)
        {
            // Vertices lacking coordinates never count as coincident.
            if (ConvRef(a) is not { X: { } ax, Y: { } ay } || ConvRef(b) is not { X: { } bx, Y: { } by })
                return false;
            return CoordKey(ax, ay) == CoordKey(bx, by);
        }

        // 点番号の列（図形）を区画（D00/B01.../D99）として書く。閉じた図形で端の点が同じ座標なら、
        // 終点は書かない（重複した点は作らない）。
        bool WriteParcel(string name, List<ConvertedPoint> vertices, bool closed)
        {
            // Works on a copy so removing the closing vertex leaves the caller's list unchanged.
            var pts = vertices.ToList();
            if (closed && pts.Count >= 2 && Coincident(pts[0], pts[pts.Count - 1]))
                pts.RemoveAt(pts.Count - 1);

            var numbers = new List<(string Number, string Name)>();
            for (int k = 0; k < pts.Count; k++)
            {
                var v = pts[k];
                if (RefFor(v, name, k + 1) is not { } num) continue;
                // Consecutive vertices that map to the same number collapse (7,7,8 becomes 7,8);
                // non-consecutive repeats stay.
                if (numbers.Count > 0 && numbers[numbers.Count - 1].Number == num) continue;
                // Prefers the name recorded for the number, so a B01 name matches the A01 name of
                // the first point at that coordinate.
                numbers.Add((num, nameByNumber.TryGetValue(num, out string? nm) ? nm : Sanitize(
                    v.Source.Name.Length == 0 ? $"{name}#{k + 1}" : v.Source.Name)));
            }
            // 区画は3点以上、折れ線は2点以上
            if (numbers.Count < (closed ? 3 : 2)) { sSkipped++; return false; }

            // Parcel numbers run from 1 across outer rings, lines and holes, and only parcels
            // actually written consume one.
            int no = ++parcelNo;
            parcelLines.Add($"D00,{no.ToString(Inv)},{Sanitize(name)},1,");
            foreach (var (num, nm) in numbers)
                parcelLines.Add($"B01,{num},{nm},");
            parcelLines.Add("D99,");
            return true;
        }

        string SimaSystemLabel()
        {
            // An auto zone is labelled from the distinct zone numbers on the vertices of
            // result.Features. None gives the plain name, one gives that zone, and several give
            // the datum plus a list such as "9・10系(auto・点ごと)".
            if (!targetRef.Zone.IsAuto) return targetRef.DisplayName(null);
            var zones = result.Features
                .SelectMany(f => f.Vertices)
                .Select(v => ConvRef(v) is { } c && c.ZoneNumber > 0 ? c.ZoneNumber : 0)
                .Where(z => z > 0)
                .Distinct()
                .Order()
                .ToList();
            return zones.Count switch
            {
                0 => targetRef.DisplayName(null),
                1 => targetRef.DisplayName(zones[0]),
                _ => DatumExtensions.DisplayName(targetRef.Datum) + " / " + string.Join("・", zones) + "系(auto・点ごと)",
            };
        }

        // Counts every point vertex, including those without coordinates, so fallback names and
        // numbers follow input position.
        int pointIndex = 0;
        foreach (var f in result.Features)
        {
            var kind = f.Geometry.Kind;
            if (kind is GeometryKind.Point or GeometryKind.MultiPoint)
            {
                foreach (var v in f.Vertices)
                {
                    int idx = pointIndex++;
                    if (ConvRef(v) is { X: { } x, Y: { } y })
                    {
                        string h = HeightString(ConvRef(v)!);
                        string name = Sanitize(v.Source.Name.Length == 0 ? $"P{idx + 1}" : v.Source.Name);
                        // Uses the 点番号 attribute that Read sets, else the 1-based index; recording
                        // these before any parcel lets parcel vertices reuse them.
                        string number = Sanitize(v.Source.Attributes.TryGetValue("点番号", out string? num) ? num : (idx + 1).ToString(Inv));
                        pointLines.Add(PointLine(number, name, x, y, h));
                        RecordPoint(number, name, x, y);
                        written++;
                    }
                }
            }
        }

        int cf = 0;
        foreach (var f in result.CompleteFeatures)
        {
            cf++;
            // cf counts every complete feature, so fallback names F1, F2… follow input position.
            string name = f.Source.Name.Length == 0 ? $"F{cf}" : f.Source.Name;
            var geom = f.Geometry;
            switch (geom.Kind)
            {
                case GeometryKind.Line:
                    if (WriteParcel(name, geom.Points, false)) { written++; lines++; }
                    break;
                case GeometryKind.MultiLine:
                    bool anyOk = false;
                    for (int i = 0; i < geom.Lines.Count; i++)
                    {
                        // Parts get "(n)" only when there are several; the feature counts once in
                        // written if any part succeeds.
                        string n = geom.Lines.Count == 1 ? name : $"{name}({i + 1})";
                        if (WriteParcel(n, geom.Lines[i], false)) { anyOk = true; lines++; }
                    }
                    if (anyOk) written++;
                    break;
                case GeometryKind.Polygon:
                    {
                        // Only the first ring set is used; holes become separate parcels and are
                        // written only when the outer ring succeeds.
                        var r = geom.Polygons[0];
                        if (WriteParcel(name, r.Outer, true))
                        {
                            written++; polygons++;
                            for (int hi = 0; hi < r.Holes.Count; hi++)
                            {
                                if (WriteParcel($"{name}(穴{hi + 1})", r.Holes[hi], true)) holes++;
                            }
                        }
                        break;
                    }
                case GeometryKind.MultiPolygon:
                    bool mOk = false;
                    for (int pi = 0; pi < geom.Polygons.Count; pi++)
                    {
                        var r = geom.Polygons[pi];
                        string n = geom.Polygons.Count == 1 ? name : $"{name}({pi + 1})";
                        if (WriteParcel(n, r.Outer, true))
                        {
                            mOk = true; polygons++;
                            for (int hi = 0; hi < r.Holes.Count; hi++)
                            {
                                if (WriteParcel($"{n}(穴{hi + 1})", r.Holes[hi], true)) holes++;
                            }
                        }
                    }
                    if (mOk) written++;
                    break;
            }
        }

        // Throws when nothing was written, leaving the thread's previous summary in place.
        if (written == 0) throw new GeoFileException(GeoFileErrorKind.NoFeatures, "");
        LastMissingHeightCount = missingHeight;
        LastWriteSummary = new SimaWriteSummary(polygons, lines, holes, sAddedVertices, sSkipped);

        // Header: G00 carries the source file name and Z00 the coordinate system label, followed
        // by the point section.
        var output = new List<string>
        {
            $"G00,03,{Sanitize(fileName)},",
            $"Z00,{Sanitize(SimaSystemLabel())} UwGCnv,",
            "A00,",
        };
        output.AddRange(pointLines);
        output.Add("A99,");
        // The parcel section and its Z00 header appear only when at least one parcel was written.
        if (parcelLines.Count > 0)
        {
            output.Add("Z00,画地データ,");
            output.AddRange(parcelLines);
        }

        string content = string.Join("\r\n", output) + "\r\n";

        if (TextEncodings.Encode(content, options.Encoding) is { } data) return data;
        // Strict encoding is tried first; when it yields null, characters the encoding lacks
        // become "?", and only failing both throws EncodeFailed.
        if (EncodeLossy(content, options.Encoding) is { } lossy) return lossy;
        throw new GeoFileException(GeoFileErrorKind.EncodeFailed, options.EncodingLabel);
    }

    private static byte[]? EncodeLossy(string content, System.Text.Encoding encoding)
    {
        try
        {
            // Clone gives a writable copy, so the caller's encoding keeps its own fallback.
            var enc = (System.Text.Encoding)encoding.Clone();
            enc.EncoderFallback = new System.Text.EncoderReplacementFallback("?");
            return enc.GetBytes(content);
        }
        catch (Exception e) when (e is System.Text.EncoderFallbackException or InvalidOperationException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Uses the same three-decimal format as PointLine, so points that would print identically
    /// share a key.
    /// </summary>
    internal static string CoordKey(double x, double y) =>
        x.ToString("F3", Inv) + "|" + y.ToString("F3", Inv);

    internal static string PointLine(string number, string name, double x, double y, string height) =>
        $"A01,{number},{name},{x.ToString("F3", Inv)},{y.ToString("F3", Inv)},{height},";

    /// <summary>
    /// Commas and line breaks would split a field or record, so they are replaced.
    /// </summary>
    private static string Sanitize(string text) => text.Replace(",", "_").Replace("\n", " ").Replace("\r", " ");
}
