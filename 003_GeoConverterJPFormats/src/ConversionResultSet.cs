/*
 * Holds the converted features together with the input and output coordinate systems and the
 * display settings, and turns a point or feature into labelled key/value annotations. The feature
 * overload delegates to the point overload, passing the feature's CCQ. GisFieldName turns those
 * labels into field names. OutputRefs and each point's Results are matched by index, so both lists
 * must keep the same order. Points and CompleteFeatures are new lists built on each access.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace GeoConverterJP.Formats;

/// <summary>
/// 変換結果の一式（地物・入出力の座標系・表示設定）。
/// </summary>
public sealed class ConversionResultSet
{
    /// <summary>入力ファイルに付いていた座標系情報。</summary>
    public CrsSidecar? InputSidecar { get; set; }

    /// <summary>全地物の頂点を並べた一覧（<see cref="GeoFeatureRecord.VerticesReferencePoints"/> の地物は除く）。</summary>
    public List<ConvertedPoint> Points =>
        Features.Where(f => !f.Source.VerticesReferencePoints).SelectMany(f => f.Vertices).ToList();

    public List<ConvertedFeature> Features { get; set; } = new();

    public List<string> SourceHeaders { get; set; } = new();

    /// <summary>入力の座標系。</summary>
    public CoordRef InputRef { get; set; } = CoordRef.Wgs84;

    /// <summary>
    /// 出力の座標系（<see cref="ConvertedPoint.Results"/> と同じ並び）。
    /// </summary>
    public List<CoordRef> OutputRefs { get; set; } = new();

    /// <summary>全体の CCQ。</summary>
    public Ccq TotalCcq { get; set; } = Ccq.Zero;

    /// <summary>座標の表示形式（既定は "DD"）。</summary>
    public string CoordinateDisplayMode { get; set; } = "DD";
    public DmsSubFormat DmsSubFormat { get; set; } = DmsSubFormat.Space;

    /// <summary>使用するジオイドモデル。</summary>
    public GeoidModel GeoidModel { get; set; } = GeoidModel.Geoid2024;

    /// <summary>
    /// 1 ファイル 1 座標参照系の形式（Shapefile・GeoPackage）が書く出力座標系と、系を自動にしたときに固定する系番号。
    /// </summary>
    public (int RefIndex, CoordRef Crs, int? FixedZone) SingleCrs(FileWriteOptions options, string formatName)
    {
        // Clamps the index into the list. For example, 5 with two refs becomes 1, and −1 becomes
        // 0. With no refs it stays 0, and the next line throws.
        var refIndex = Math.Min(Math.Max(options.TargetRefIndex, 0), Math.Max(OutputRefs.Count - 1, 0));
        if (refIndex >= OutputRefs.Count) throw new GeoFileException(GeoFileErrorKind.ParseFailed, "出力座標系が指定されていません");
        var crs = OutputRefs[refIndex];
        // 1 ファイル 1 座標参照系（自動で系を混ぜない）
        int? fixedZone = null;
        // With an automatic zone, every vertex result for this ref must share one zone number.
        // Zero or several distinct zones throw, and exactly one is fixed for the .prj.
        if (crs.Zone.IsAuto)
        {
            var zones = new HashSet<int>();
            foreach (var f in CompleteFeatures)
                foreach (var v in f.Geometry.AllVertices)
                    if (refIndex < v.Results.Count && v.Results[refIndex] is { } cv && cv.ZoneNumber > 0) zones.Add(cv.ZoneNumber);
            if (zones.Count != 1) throw new GeoFileException(GeoFileErrorKind.ParseFailed, formatName + " は 1 ファイル 1 座標参照系です。系を自動にすると頂点ごとに系が変わる（[" + string.Join(", ", zones.OrderBy(z => z).Select(z => z.ToString(CultureInfo.InvariantCulture))) + "]）ので、系を固定してください");
            fixedZone = zones.First();
        }
        return (refIndex, crs, fixedZone);
    }

    /// <summary>
    /// Every occurrence of "CCQ " is removed from the plain display text, not only a leading one.
    /// </summary>
    public static string CcqValue(Ccq ccq) => ccq.DisplayPlain.Replace("CCQ ", "");

    /// <summary>
    /// 1点分の注記（入力座標・出力座標系ごとの座標・CCQ）をキーと値の組で返す。
    /// 投影座標系は X・Y、それ以外は緯度・経度を書き、楕円体高があれば付け加える。
    /// </summary>
    public List<(string Key, string Value)> Annotations(ConvertedPoint point, Ccq? ccq = null)
    {
        CultureInfo invariant = CultureInfo.InvariantCulture;
        List<(string, string)> annotations = new List<(string, string)>();
        // The input line is added only when the source yields a pair for InputRef. Projected input
        // is written with 3 decimals, and geographic input with 9.
        if (point.Source.InputPair(InputRef) is { } input)
        {
            annotations.Add(($"入力（{InputRef.DisplayName()}）", input.Item1.ToString(InputRef.Zone.IsProjected ? "F3" : "F9", invariant) + ", " + input.Item2.ToString(InputRef.Zone.IsProjected ? "F3" : "F9", invariant)));
        }
        for (int i = 0; i < OutputRefs.Count; i++)
        {
            // A Results list shorter than OutputRefs, or a null slot, just skips that output.
            // Index i keeps each label tied to its own OutputRefs entry.
            if (i >= point.Results.Count || point.Results[i] is not { } result)
            {
                continue;
            }
            CoordRef cr = OutputRefs[i];
            // A missing component is shown as "-" so that the other half is still written.
            string coords = ((!cr.Zone.IsProjected) ? ((result.Latitude?.ToString("F9", invariant) ?? "-") + ", " + (result.Longitude?.ToString("F9", invariant) ?? "-")) : ("X=" + (result.X?.ToString("F3", invariant) ?? "-") + ", Y=" + (result.Y?.ToString("F3", invariant) ?? "-")));
            string height = ((!(result.EllipsoidalHeight is { } h)) ? "" : " / ellH=" + h.ToString("F3", invariant));
            // The zone number is passed only when positive, because 0 means unset.
            annotations.Add((cr.DisplayName(result.ZoneNumber > 0 ? new int?(result.ZoneNumber) : default(int?)), coords + height));
        }
        // An explicit ccq replaces the point's own value, so the feature overload can show the
        // feature-level CCQ.
        annotations.Add(("CCQ", CcqValue(ccq ?? point.Ccq)));
        return annotations;
    }

    /// <summary>
    /// 地物の注記。線・面では先頭に幾何の種類と頂点数を加える。頂点が無いときは CCQ のみ。
    /// </summary>
    public List<(string Key, string Value)> Annotations(ConvertedFeature feature)
    {
        ConvertedPoint point = feature.Representative;
        List<(string, string)> result;

        if (point == null)
        {
            // A feature with no vertices still gets a CCQ entry.
            return new List<(string, string)> { ("CCQ", CcqValue(feature.Ccq)) };
        }

        result = Annotations(point, feature.Ccq);
        if (!feature.Geometry.IsPoint)
        {
            // The geometry entry is inserted at index 0, so it comes before the input line.
            result.Insert(0, ("幾何", $"{feature.Geometry.KindName} {feature.Geometry.AllVertices.Count}頂点"));
        }

        return result;
    }

    /// <summary>
    /// 注記のキーを GIS のフィールド名に使える形にする（括弧・スラッシュ・空白を "_" に寄せる）。
    /// </summary>
    public static string GisFieldName(string key)
    {
        string s = key;
        (string, string)[] replacements =
        {
            (" / ", "_"), ("（", "_"), ("）", ""), ("(", "_"), (")", ""), ("/", "_"), (" ", "_"), ("\u3000", "_"),
        };
        // The order matters: " / " is replaced before "/" and " ". For example, "WGS84 (ellH)"
        // becomes "WGS84__ellH" here, and the loop below turns it into "WGS84_ellH".
        foreach (var (from, to) in replacements)
        {
            s = s.Replace(from, to);
        }
        // This loop runs until no double underscores are left. Leading and trailing underscores
        // are kept.
        while (s.Contains("__"))
        {
            s = s.Replace("__", "_");
        }
        return s;
    }

    /// <summary>点に展開して出力する線・面を含むか。</summary>
    public bool HasNonPointFeaturesToFlatten =>
        Features.Any(f => !f.Geometry.IsPoint && !f.Source.VerticesReferencePoints);

    /// <summary>全頂点の変換に成功した地物。</summary>
    public List<ConvertedFeature> CompleteFeatures => Features.Where(f => f.IsComplete).ToList();

    /// <summary>
    /// 点以外の地物を含むか。
    /// </summary>
    public bool HasNonPointFeatures => Features.Any(f => !f.Geometry.IsPoint);
}
