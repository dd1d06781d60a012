/*
 * One converted feature. Its geometry holds converted points, and it tracks how many vertices
 * failed. Vertices gives export-ready points, and Representative supplies the first vertex for
 * annotations.
 */
namespace GeoConverterJP.Formats;

/// <summary>
/// 地物 1 件の変換結果（点・線・面）。
/// </summary>
public sealed class ConvertedFeature
{
    public GeoFeatureRecord Source { get; set; }

    public Geometry<ConvertedPoint> Geometry { get; set; }

    public Ccq Ccq { get; set; } = Ccq.Zero;

    /// <summary>座標系変換に失敗した頂点の数。</summary>
    public int FailedVertexCount { get; set; }
    /// <summary>
    /// A feature counts as complete only when no vertex failed.
    /// </summary>
    public bool IsComplete => FailedVertexCount == 0;

    public ConvertedFeature(GeoFeatureRecord source, Geometry<ConvertedPoint> geometry)
    {
        Source = source;
        this.Geometry = geometry;
    }

    /// <summary>
    /// 地物の頂点一覧。点ではそのまま返す。線・面では名前の無い頂点に
    /// 「地物名#番号」の名前を付けた複製を返す。
    /// </summary>
    public List<ConvertedPoint> Vertices
    {
        get
        {
            var rawVertices = Geometry.AllVertices;
            if (Geometry.IsPoint)
            {
                // For point geometry the list from AllVertices is returned as is, with no
                // renaming.
                return rawVertices;
            }

            var result = new List<ConvertedPoint>(rawVertices.Count);
            for (int i = 0; i < rawVertices.Count; i++)
            {
                var v = rawVertices[i];
                // An unnamed vertex is cloned, so the shared point is never renamed. The number is
                // its 1-based position among all vertices, named ones included. For example, the
                // third vertex of feature "A" becomes "A#3".
                if (v.Source.Name.Length == 0)
                {
                    var copy = v.Clone();
                    copy.Source = v.Source with { Name = $"{Source.Name}#{i + 1}" };
                    result.Add(copy);
                }
                else
                {
                    result.Add(v);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// 先頭の頂点。頂点が無いときは null。
    /// </summary>
    public ConvertedPoint? Representative => Geometry.AllVertices.FirstOrDefault();
}
