/*
 * Holds what was read from one input file as a list of feature records, plus the source coordinate
 * system, sidecar, encoding, headers and skipped count. Points, VertexCount, GeometrySummary and
 * HasNonPointFeatures are rebuilt from Features on every access, so they always match the current
 * list.
 */
using System.Linq;

namespace GeoConverterJP.Formats;

/// <summary>
/// 変換元ファイルの読み込み結果（共通中間表現）。
/// </summary>
public sealed class GeoFeatureSet
{
    public List<GeoFeatureRecord> Features { get; set; } = new();

    /// <summary>入力の座標系。CRS が無いファイルでは null（既定値は置かない）。</summary>
    public CoordRef? SourceCRS { get; set; }

    /// <summary>
    /// 入力ファイルに付いていた座標系情報。
    /// </summary>
    public CrsSidecar? Sidecar { get; set; }

    /// <summary>入力の文字コード名（CSV / GeoJSON など）。</summary>
    public string EncodingName { get; set; } = "";

    /// <summary>
    /// 属性ヘッダ名（点のとき。線・面は地物ごとの <see cref="GeoFeatureRecord.HeaderNames"/> に載る）。
    /// </summary>
    public List<string> Headers { get; set; } = new();

    public string Info { get; set; } = "";

    /// <summary>人が読む入力座標系の由来。</summary>
    public string SourceCRSOrigin { get; set; } = "";

    /// <summary>出力から落とされたレコードの件数。</summary>
    public int SkippedCount { get; set; }

    public GeoFeatureSet() { }

    /// <summary>点の一覧から組み立てる。</summary>
    public GeoFeatureSet(IEnumerable<GeoPointRecord> points)
    {
        // Each point becomes its own feature, in the same order, and the sequence is enumerated
        // only once.
        Features = points.Select(p => new GeoFeatureRecord(p)).ToList();
    }

    /// <summary>全地物の点レコード（順序保持）。</summary>
    public List<GeoPointRecord> Points =>
        Features.Select(f => f.PointRecord).Where(p => p is not null).Select(p => p!).ToList();

    public int VertexCount => Features.Sum(f => f.VertexCount);

    /// <summary>「点 123・線 4・面 2」のような内訳（種類が1つならその表示のみ）。</summary>
    public string GeometrySummary
    {
        get
        {
            int pts = 0, lines = 0, polys = 0;
            foreach (var f in Features)
            {
                switch (f.Geometry.Kind)
                {
                    // Point and MultiPoint count as points, and Line and MultiLine count as
                    // lines.
                    case GeometryKind.Point or GeometryKind.MultiPoint: pts++; break;
                    case GeometryKind.Line or GeometryKind.MultiLine: lines++; break;
                    // Every other kind falls through to the face count.
                    default: polys++; break;
                }
            }
            var parts = new List<string>();
            if (pts > 0) parts.Add($"点 {pts}");
            if (lines > 0) parts.Add($"線 {lines}");
            if (polys > 0) parts.Add($"面 {polys}");
            // Kinds with a zero count are left out. For example, 3 points and 2 faces give "点 3・面
            // 2", and an empty Features list gives "0件".
            return parts.Count > 0 ? string.Join("・", parts) : "0件";
        }
    }

    /// <summary>点以外を含むか。</summary>
    public bool HasNonPointFeatures => Features.Any(f => !f.Geometry.IsPoint);
}
