/*
 * Stand-in for BruTile (not served by any package registry). Holds only the tile-source types that
 * GeoConverterJP's MapView calls: HttpTileSource, GlobalSphericalMercator and Attribution. Nothing
 * here fetches tiles; the source only keeps its schema, name and attribution.
 */
namespace BruTile
{
    /// <summary>タイルの並び</summary>
    public interface ITileSchema
    {
    }

    /// <summary>タイルの出所</summary>
    public interface ITileSource
    {
        ITileSchema Schema { get; }
        string Name { get; }
        Attribution Attribution { get; }
    }

    /// <summary>出典表示（文と案内先）</summary>
    public class Attribution
    {
        public Attribution(string? text = null, string? url = null)
        {
            Text = text ?? "";
            Url = url ?? "";
        }

        public string Text { get; }
        public string Url { get; }
    }
}

namespace BruTile.Cache
{
    /// <summary>タイルの置き場（アプリはこの名前空間を取り込むだけ）</summary>
    public interface ITileCache<T>
    {
    }
}

namespace BruTile.Predefined
{
    /// <summary>Web メルカトルの全球タイル並び</summary>
    public class GlobalSphericalMercator : ITileSchema
    {
        public GlobalSphericalMercator(int minZoomLevel = 0, int maxZoomLevel = 19)
        {
        }
    }
}

namespace BruTile.Web
{
    /// <summary>URL の型（{x}{y}{z}）で表すタイルの出所。代用品は取りに行かない</summary>
    public class HttpTileSource : ITileSource
    {
        public HttpTileSource(ITileSchema tileSchema, string urlFormatter,
            string? name = null, Attribution? attribution = null, string? userAgent = null)
        {
            Schema = tileSchema;
            Name = name ?? "";
            Attribution = attribution ?? new Attribution();
        }

        public ITileSchema Schema { get; }
        public string Name { get; }
        public Attribution Attribution { get; }
    }
}
