/*
 * Parses base-map GML from a single XML file, or from every XML entry of a ZIP archive, into one
 * feature set of points, lines and polygons. Read picks the files and runs a new FgdParser over
 * each one with the feature budget that remains. It then merges each parser's features, per-type
 * counts, skipped count and first recognised srsName. The parser tracks nesting depth to find
 * features, gathers their coordinate text and plain child values, and emits one record when a
 * feature closes. Read then sets the coordinate reference, headers and summary, and throws if
 * nothing of the selected types was read.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace GeoConverterJP.Formats;

/// <summary>
/// 基盤地図情報（GML）を読む。ZIP なら中の XML（*.xml）を名前順に 1 枚ずつ読む。
///   GCP（標高基準点）・ElevPt（標高点）ほか — 点（高さ=属性 alti）
///   BldL/RdEdg/RdCompt/RdMgtBdry/RdSgmtA ほか — 線
///   BldA/AdmArea/WA/SBArea ほか — 面（外周と内周。つなぎ目で重なる点は 1 つにする）
/// 種別は設定 FgdSelectedTypes で絞る（空なら全部、未設定なら GCP・ElevPt）。
/// 座標は緯度経度。測地系は srsName から取り、分からなければ JGD2011 とみなす。
///
/// 見つけた要素の件数と読んだ種別は、結果の Info に書く。
/// </summary>
public static class FgdFormat
{
    /// <summary>
    /// Cap on features for one Read call across all files of an archive; with 100000 and 99990
    /// already read, the next file's parser gets a budget of 10.
    /// </summary>
    public static int Limit = 100000;

    /// <summary>読んだ件数が <see cref="Limit"/> に達して止めたときの文面（呼び出し側が情報欄へ足す）</summary>
    [ThreadStatic]
    public static string? LastReadNote;

    public static readonly HashSet<string> LineTypes =
        ["AdmBdry", "RdEdg", "RdCompt", "RdMgtBdry", "RdSgmtA", "RailCL", "WL", "Cntr", "BldL", "CommBdry", "RvrMgtBdry"];
    public static readonly HashSet<string> AreaTypes =
        ["BldA", "WA", "AdmArea", "SBArea", "WStrA", "RdArea", "RdASL"];
    public static readonly HashSet<string> PointTypes =
        ["GCP", "ElevPt", "SBAPt"];

    /// <summary>
    /// 読む種別。設定は読むたびに引く（未設定なら GCP と ElevPt）。
    /// </summary>
    private static HashSet<string> SelectedTypes =>
        FormatSettings.FgdSelectedTypes is { } list
            ? new(list, StringComparer.Ordinal)
            : ["GCP", "ElevPt"];

    public static GeoFeatureSet Read(byte[] data)
    {
        // Reset on every call so a note from an earlier read on this thread never carries over; it
        // is set again only when the cap stops reading.
        LastReadNote = "";
        // Taken once per call, so every file in an archive is filtered by the same set; an empty
        // set reads every type.
        var types = SelectedTypes;
        List<(string Name, byte[] Bytes)> targets = [];
        // Data starting with the ZIP signature bytes "PK" is treated as an archive; anything else
        // is parsed as one XML document.
        if (data.Length >= 4 && data[0] == 0x50 && data[1] == 0x4B)
        {
            // ZIP → *.xml を全部、名前順に。__MACOSX/._* は読まない
            foreach (var e in MiniZip.Unzip(data))
            {
                // Trailing slashes are trimmed before taking the part after the last slash, so
                // "dir/a.XML" gives "a.XML", which passes the case-insensitive extension test.
                var strippedName = e.Name.TrimEnd('/');
                var leaf = strippedName[(strippedName.LastIndexOf('/') + 1)..];
                if (leaf.ToLowerInvariant().EndsWith(".xml", StringComparison.Ordinal)
                    && !leaf.StartsWith("._", StringComparison.Ordinal)
                    && !e.Name.Contains("__MACOSX"))
                    targets.Add((e.Name, e.Data));
            }
            // Ordinal name order fixes the order in which features are appended and where the cap
            // cuts off, whatever the archive's entry order.
            targets.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        }
        else targets.Add(("", data));

        // Collects the features of all files and is the returned result.
        var set = new GeoFeatureSet { EncodingName = "UTF-8" };
        // Set by the first file whose srsName names a known datum; later files never override it.
        Datum? srsDatum = null;
        var counts = new Dictionary<string, int>();
        var truncated = false;
        // Attribute keys in order of first appearance, used as the result's headers.
        List<string> firstHeaders = [];
        void AddInfoHeaders(IEnumerable<string> src)
        {
            foreach (var key in src)
            {
                if (!firstHeaders.Contains(key))
                    firstHeaders.Add(key);
            }
        }

        foreach (var (name, bytes) in targets)
        {
            // Only files with "<Dataset" in their first 4000 bytes are parsed; others are skipped
            // silently and add nothing to the counts.
            if (!Encoding.UTF8.GetString(bytes, 0, Math.Min(4000, bytes.Length)).Contains("<Dataset"))
                continue;
            var p = new FgdParser(types, Limit - set.Features.Count);
            XmlSax.Parse(bytes, p);
            // Case-insensitive substring match, newest datum first; an unrecognised or missing
            // srsName leaves the datum unset for a later file to fill.
            srsDatum ??= p.SrsName?.ToLowerInvariant() switch
            {
                string s when s.Contains("jgd2024") => Datum.Jgd2024,
                string s when s.Contains("jgd2011") => Datum.Jgd2011,
                string s when s.Contains("jgd2000") => Datum.Jgd2000,
                _ => default(Datum?)
            };
            // Counts include filtered-out types, so the summary can list everything the data
            // contains.
            foreach (var (k, v) in p.Counts) counts[k] = counts.GetValueOrDefault(k) + v;
            foreach (var feature in p.Features)
            {
                // Each feature's new keys are appended in ordinal order after the keys already
                // seen.
                AddInfoHeaders(feature.Attributes.Keys.OrderBy(k => k, StringComparer.Ordinal));
                set.Features.Add(feature);
            }
            set.SkippedCount += p.Skipped;
            // Once one parser hits its budget, the remaining files are not parsed.
            if (p.HitLimit) { truncated = true; break; }
        }
        var inv = CultureInfo.InvariantCulture;
        // Coordinates are always latitude/longitude; with no datum found, JGD2011 is assumed and
        // the info text says so.
        set.SourceCRS = new CoordRef(srsDatum ?? Datum.Jgd2011, Zone.Geographic);
        set.SourceCRSOrigin = "srsName";
        set.Headers = firstHeaders;
        // One part names the datum; the other lists every found type with its count, then the
        // selected types, or 全部 when there is no filter.
        List<string> infoParts =
        [
            "srsName: " + (srsDatum is { } d ? d.DisplayName() : "不明（JGD2011 とみなす）") + " 緯度 経度",
            "要素: " + string.Join(", ",
                from kv in counts.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                select kv.Key + " " + kv.Value.ToString(inv))
                + "（読んだ種別: " +
                    (types.Count == 0 ? "全部"
                        : string.Join("・", types.OrderBy(t => t, StringComparer.Ordinal).ToList())) + "）"
        ];
        if (truncated)
        {
            infoParts.Add("件数上限 " + Limit.ToString(inv) + " に達したので止めた");
            // Only this stop sets the note; Info records the same stop.
            LastReadNote = "要素が " + Limit.ToString(inv) + " 件を超えたので途中で止めました。種別を絞るか、ZIP を分けてください";
        }
        // Zero features is an error even when files were parsed; the message puts the selected
        // types beside the types present, and that list is empty if no file had "<Dataset".
        if (set.Features.Count == 0)
        {
            var typeList = string.Join("・", types.OrderBy(t => t, StringComparer.Ordinal).ToList());
            var inFile = string.Join("・", counts.Keys.OrderBy(k => k, StringComparer.Ordinal));
            throw new GeoFileException(GeoFileErrorKind.ParseFailed,
                "読む種別（" + typeList + "）の要素がありませんでした。含まれる要素: " + inFile);
        }
        set.Info = set.GeometrySummary + "（" + string.Join("・", infoParts) + "）";
        return set;
    }

    /// <summary>
    /// SAX handler for one XML document; depth counts open elements, and the per-feature fields are
    /// meaningful only while featureDepth is not negative.
    /// </summary>
    private sealed class FgdParser : XmlSaxHandler
    {
        private readonly HashSet<string> types;
        private readonly int limit;
        private int depth;
        public int Skipped { get; private set; }
        public bool HitLimit { get; private set; }
        public List<GeoFeatureRecord> Features { get; } = [];
        public Dictionary<string, int> Counts { get; } = [];
        public string? SrsName { get; private set; }

        public FgdParser(HashSet<string> types, int limit)
        {
            this.types = types;
            this.limit = limit;
        }

        // 進行中の要素
        private int featureDepth = -1;
        private string featureType = "", featureID = "";
        private Dictionary<string, string> attrs = [];
        private readonly StringBuilder text = new();
        /// <summary>
        /// Name and depth of the feature's direct child now open, whose text becomes an attribute.
        /// </summary>
        private string childName = "";
        private int childDepth = -1;
        /// <summary>
        /// Set by a direct child named pos, loc or area and kept until the next feature resets it.
        /// </summary>
        private string geomMode = "";   // "pos" | "loc" | "area"
        private string ringMode = "";   // area のとき: 今の posList は exterior/interior のどちらか
        private GeoPointRecord? point;
        private List<GeoPointRecord> outer = []; private List<List<GeoPointRecord>> holes = []; private List<GeoPointRecord> line = [];

        // depth==2 で gml:id のある要素が 1 件の地物
        // attrs は pos/loc/area/lfSpanFr/lfSpanTo/devDate 以外の、文字列だけの子要素（alti・name・gcpCode・...）

        public override void StartElement(string elementName, XmlReader attributes)
        {
            depth++;
            var local = XmlSax.Local(elementName);
            // The first srsName on any element wins, whether or not it lies inside a selected
            // feature.
            SrsName ??= attributes.GetAttribute("srsName");
            if (featureDepth < 0)
            {
                // Only depth-2 elements with gml:id start a feature, that is, direct children of
                // the root element.
                if (depth != 2) return;
                var id = attributes.GetAttribute("gml:id");
                if (id == null) return;
                // Counted before the type filter, so unselected types still appear in Counts.
                Counts[local] = Counts.GetValueOrDefault(local) + 1;
                if (types.Count != 0 && !types.Contains(local)) return;
                featureDepth = depth;
                featureType = local;
                featureID = id;
                attrs = [];
                outer = [];
                holes = [];
                line = [];
                point = null;
                geomMode = "";
                ringMode = "";
                return;
            }
            if (depth == featureDepth + 1)
            {
                childName = local;
                childDepth = depth;
                text.Clear();
                if (local is "pos" or "loc" or "area") geomMode = local;
            }
            if (geomMode == "area")
            {
                // An exterior restarts the outer ring; each interior opens a new hole.
                if (local == "exterior") { ringMode = "exterior"; outer = []; }
                else if (local == "interior") { ringMode = "interior"; holes.Add([]); }
            }
            // Clearing here keeps text from enclosing elements out of the coordinate string.
            if (local is "pos" or "posList" or "timePosition") text.Clear();
        }

        public override void Characters(string s) => text.Append(s);

        private static List<GeoPointRecord> ParsePairs(string s)
        {
            var nums = XmlSax.Numbers(s);
            List<GeoPointRecord> r = [];
            // Numbers are read as latitude then longitude pairs; an odd trailing number is
            // dropped, so "35 139 36" gives one point.
            for (var i = 0; i + 1 < nums.Count; i += 2) r.Add(new GeoPointRecord { Lat = nums[i], Lon = nums[i + 1] });
            return r;
        }
        private static bool Same(GeoPointRecord a, GeoPointRecord b) => a.Lat == b.Lat && a.Lon == b.Lon;

        private static List<GeoPointRecord> CloseRing(List<GeoPointRecord> x)
        {
            var y = x.ToList();
            // Drops a repeated closing point, so [A,B,C,A] becomes [A,B,C].
            if (y.Count >= 2 && Same(y[0], y[^1])) y.RemoveAt(y.Count - 1);
            return y;
        }

        public override void EndElement(string elementName)
        {
            var local = XmlSax.Local(elementName);
            try
            {
                if (featureDepth < 0) return;
                // A point feature uses only the first pair of its pos text.
                if (local == "pos" && geomMode == "pos")
                {
                    var c = ParsePairs(text.ToString());
                    if (c.Count > 0) point = c[0];
                }
                else if (local == "posList" || (local == "pos" && geomMode != "pos"))
                {
                    var c = ParsePairs(text.ToString());
                    switch (geomMode)
                    {
                        case "loc":
                            // A segment that starts where the line ended joins without repeating
                            // the shared point: [A,B] then [B,C] gives [A,B,C].
                            if (line.Count > 0 && c.Count > 0 && Same(line[^1], c[0])) line.AddRange(c.Skip(1));
                            else line.AddRange(c);
                            break;
                        // Interior coordinates go to the newest hole and are appended without the
                        // shared-point join.
                        case "area" when ringMode == "interior" && holes.Count > 0:
                            holes[^1].AddRange(c);
                            break;
                        case "area":
                            if (outer.Count > 0 && c.Count > 0 && Same(outer[^1], c[0])) outer.AddRange(c.Skip(1));
                            else outer.AddRange(c);
                            break;
                    }
                }
                else if (local == "timePosition" && depth == childDepth + 1)
                {
                    // A timePosition nested directly in a child such as lfSpanFr is stored under
                    // that child's name; the name exclusion below keeps the child's own close from
                    // overwriting it.
                    attrs[childName] = text.ToString().Trim();
                }
                else if (depth == childDepth && local is not ("pos" or "loc" or "area" or "lfSpanFr" or "lfSpanTo" or "devDate"))
                {
                    var v = text.ToString().Trim();
                    // Empty values are not stored; the buffer is cleared only at child start and
                    // coordinate elements, so nested text accumulates.
                    if (v.Length > 0 && !v.Contains('<')) attrs[local] = v;
                }
                if (local is "exterior" or "interior") ringMode = "";
                // At the feature's close the geometry is chosen in order: point, line of 2+
                // points, then polygon with 3+ outer points. Holes under 3 points after closing
                // are dropped, and a feature with no geometry only adds to Skipped.
                if (depth == featureDepth)
                {
                    Geometry<GeoPointRecord>? geom = null;
                    if (point is { } pt) geom = Geometry<GeoPointRecord>.Point(pt);
                    else if (line.Count >= 2) geom = Geometry<GeoPointRecord>.Line(line);
                    else if (outer.Count >= 3)
                        geom = Geometry<GeoPointRecord>.Polygon(CloseRing(outer), holes.Select(CloseRing).Where(h => h.Count >= 3));
                    if (geom != null)
                    {
                        // A numeric alti becomes the Height of every vertex.
                        if (attrs.TryGetValue("alti", out var alt) && SwiftDouble.Parse(alt) is { } h)
                            geom = geom.Map(p => p with { Height = h });
                        attrs["種別"] = featureType;
                        // Name falls back from name to gcpCode to the type and gml:id joined by
                        // "_".
                        var name = attrs.GetValueOrDefault("name") ?? attrs.GetValueOrDefault("gcpCode")
                            ?? featureType + "_" + featureID;
                        // ポイントのときは、点自身にも名前と attrs の写しを持たせる
                        var rec = new GeoFeatureRecord(geom, name, attrs, featureType);
                        if (geom.IsPoint)
                            rec.Geometry = Geometry<GeoPointRecord>.Point(geom.Points[0] with { Name = name, Attributes = new Dictionary<string, string>(attrs) });
                        Features.Add(rec);
                        // Reaching the budget aborts parsing; the finally still decrements depth.
                        if (Features.Count >= limit)
                        {
                            HitLimit = true;
                            AbortParsing();
                        }
                    }
                    else Skipped++;
                    // Ends the feature so the next depth-2 element can start one.
                    featureDepth = -1;
                }
            }
            finally { depth--; }
        }
    }
}
