/*
 * Stand-in for Mapsui (not served by any package registry). Holds only the members GeoConverterJP's
 * MapView calls: a Map with its layers, navigator and viewport; memory and tile layers; features and
 * styles; the spherical-Mercator projection; the logger hook. It keeps state and raises events but
 * renders nothing and fetches no tiles (see Mapsui.UI.Avalonia.MapControl).
 */
using BruTile;
using Mapsui.Layers;
using Mapsui.Styles;

namespace Mapsui
{
    /// <summary>点（地図座標）</summary>
    public class MPoint
    {
        public MPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>矩形（地図座標）</summary>
    public class MRect
    {
        public MRect(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }
    }

    /// <summary>下限と上限</summary>
    public class MMinMax
    {
        public MMinMax(double min, double max)
        {
            Min = Math.Min(min, max);
            Max = Math.Max(min, max);
        }

        public double Min { get; }
        public double Max { get; }
    }

    /// <summary>描き直しの種類</summary>
    public enum ChangeType
    {
        Discrete,
        Continuous,
    }

    /// <summary>画面の見え方（中心・解像度・大きさ）</summary>
    public readonly record struct Viewport(double CenterX, double CenterY, double Resolution, double Width, double Height)
    {
        /// <summary>画面の画素 → 地図座標</summary>
        public MPoint ScreenToWorld(double screenX, double screenY)
            => new(CenterX + (screenX - Width / 2) * Resolution, CenterY - (screenY - Height / 2) * Resolution);
    }

    /// <summary>視点を動かす</summary>
    public class Navigator
    {
        private Viewport _viewport = new(0, 0, 156543.03392804097, 0, 0);

        public event EventHandler? ViewportChanged;

        public Viewport Viewport => _viewport;

        /// <summary>止まる解像度の目盛り（大きい順でも小さい順でもよい）</summary>
        public IReadOnlyList<double>? OverrideResolutions { get; set; }

        /// <summary>ズームの下限・上限（解像度）</summary>
        public MMinMax? OverrideZoomBounds { get; set; }

        /// <summary>
        /// CenterOnAndZoomTo, ZoomIn and ZoomOut all ignore the duration argument in this stub. The
        /// viewport changes at once, with a single ViewportChanged, whereas Mapsui's Navigator
        /// animates the change when given a positive duration.
        /// </summary>
        public void CenterOnAndZoomTo(MPoint center, double resolution, long duration = -1)
            => SetViewport(_viewport with { CenterX = center.X, CenterY = center.Y, Resolution = Clamp(resolution) });

        public void ZoomIn(long duration = -1) => SetViewport(_viewport with { Resolution = Step(-1) });

        public void ZoomOut(long duration = -1) => SetViewport(_viewport with { Resolution = Step(+1) });

        /// <summary>画面の大きさ（MapControl が知らせる）</summary>
        public void SetSize(double width, double height)
            => SetViewport(_viewport with { Width = width, Height = height });

        private void SetViewport(Viewport viewport)
        {
            if (viewport == _viewport) return;
            _viewport = viewport;
            ViewportChanged?.Invoke(this, EventArgs.Empty);
        }

        private double Clamp(double resolution)
            => OverrideZoomBounds is { } b ? Math.Clamp(resolution, b.Min, b.Max) : resolution;

        // 目盛りがあれば隣の目盛りへ、無ければ倍／半分（dir −1 で拡大）
        private double Step(int dir)
        {
            var current = _viewport.Resolution;
            if (OverrideResolutions is { Count: > 0 } list)
            {
                var sorted = list.OrderBy(r => r).ToList();
                var next = dir < 0
                    ? sorted.LastOrDefault(r => r < current * 0.999, sorted[0])
                    : sorted.FirstOrDefault(r => r > current * 1.001, sorted[^1]);
                return Clamp(next);
            }
            return Clamp(dir < 0 ? current / 2 : current * 2);
        }
    }

    /// <summary>地図（層の並びと視点）</summary>
    public class Map
    {
        public LayerCollection Layers { get; } = new();

        public Navigator Navigator { get; } = new();

        /// <summary>「初期視点へ戻る」の動き</summary>
        public Action<Navigator>? Home { get; set; }
    }

    /// <summary>タップした所の情報</summary>
    public class MapInfo
    {
        public IFeature? Feature { get; set; }
        public MPoint? ScreenPosition { get; set; }
    }

    /// <summary>MapControl.Info の引数</summary>
    public class MapInfoEventArgs : EventArgs
    {
        public MapInfo? MapInfo { get; set; }
    }

    /// <summary>地物（属性と描き方）</summary>
    public interface IFeature
    {
        object? this[string key] { get; set; }
        ICollection<IStyle> Styles { get; }
        MRect? Extent { get; }
    }
}

namespace Mapsui.Extensions
{
    public static class ViewportExtensions
    {
        /// <summary>画面に見えている範囲</summary>
        public static MRect ToExtent(this Viewport viewport)
        {
            var halfW = viewport.Width * viewport.Resolution / 2;
            var halfH = viewport.Height * viewport.Resolution / 2;
            return new MRect(viewport.CenterX - halfW, viewport.CenterY - halfH,
                viewport.CenterX + halfW, viewport.CenterY + halfH);
        }
    }
}

namespace Mapsui.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Information,
        Debug,
        Trace,
    }

    public static class Logger
    {
        /// <summary>
        /// Nothing in this stub ever calls this delegate, so a hook set here receives no messages.
        /// Mapsui itself reports its log entries through it.
        /// </summary>
        public static Action<LogLevel, string, Exception?>? LogDelegate { get; set; }
    }
}

namespace Mapsui.Projections
{
    /// <summary>経緯度 ↔ Web メルカトル（EPSG:3857）</summary>
    public static class SphericalMercator
    {
        private const double Radius = 6378137;
        private const double D2R = Math.PI / 180;

        public static (double x, double y) FromLonLat(double lon, double lat)
        {
            var x = lon * D2R * Radius;
            var y = Math.Log(Math.Tan(Math.PI / 4 + lat * D2R / 2)) * Radius;
            return (x, y);
        }

        public static (double lon, double lat) ToLonLat(double x, double y)
        {
            var lon = x / Radius / D2R;
            var lat = (2 * Math.Atan(Math.Exp(y / Radius)) - Math.PI / 2) / D2R;
            return (lon, lat);
        }
    }
}

namespace Mapsui.Layers
{
    /// <summary>層</summary>
    public interface ILayer
    {
        string Name { get; set; }
        bool Enabled { get; set; }
    }

    /// <summary>層の並び（先頭がいちばん下）</summary>
    public class LayerCollection : IEnumerable<ILayer>
    {
        private readonly List<ILayer> _layers = new();

        public ILayer this[int index] => _layers[index];

        public void Add(ILayer layer) => _layers.Add(layer);

        public void Insert(int index, ILayer layer) => _layers.Insert(index, layer);

        public bool Remove(ILayer layer) => _layers.Remove(layer);

        public IEnumerator<ILayer> GetEnumerator() => _layers.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>手元の地物を持つ層</summary>
    public class MemoryLayer : ILayer
    {
        public string Name { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public IStyle? Style { get; set; } = new VectorStyle();
        public bool IsMapInfoLayer { get; set; }
        public IEnumerable<IFeature> Features { get; set; } = Array.Empty<IFeature>();

        /// <summary>地物が変わった（代用品は描かないので何もしない）</summary>
        public void DataHasChanged() { }
    }

    /// <summary>地物の土台（属性を名前で持つ）</summary>
    public abstract class BaseFeature : IFeature
    {
        private readonly Dictionary<string, object?> _fields = new();

        public object? this[string key]
        {
            get => _fields.TryGetValue(key, out var v) ? v : null;
            set => _fields[key] = value;
        }

        public ICollection<IStyle> Styles { get; } = new List<IStyle>();

        public abstract MRect? Extent { get; }
    }

    /// <summary>点の地物</summary>
    public class PointFeature : BaseFeature
    {
        public PointFeature(MPoint point)
        {
            Point = point;
        }

        public MPoint Point { get; }

        public override MRect? Extent => new(Point.X, Point.Y, Point.X, Point.Y);
    }
}

namespace Mapsui.Nts
{
    /// <summary>NTS の形を持つ地物</summary>
    public class GeometryFeature : BaseFeature
    {
        public GeometryFeature(NetTopologySuite.Geometries.Geometry? geometry = null)
        {
            Geometry = geometry;
        }

        public NetTopologySuite.Geometries.Geometry? Geometry { get; set; }

        public override MRect? Extent => Geometry is { IsEmpty: false } g
            ? new MRect(g.EnvelopeInternal.MinX, g.EnvelopeInternal.MinY, g.EnvelopeInternal.MaxX, g.EnvelopeInternal.MaxY)
            : null;
    }
}

namespace Mapsui.Providers
{
    /// <summary>地物の出所（アプリはこの名前空間を取り込むだけ）</summary>
    public interface IProvider
    {
    }
}

namespace Mapsui.Tiling
{
    /// <summary>OpenStreetMap の背景層。代用品は取りに行かない</summary>
    public static class OpenStreetMap
    {
        public static Mapsui.Tiling.Layers.TileLayer CreateTileLayer(string? userAgent = null)
            => new(new BruTile.Web.HttpTileSource(new BruTile.Predefined.GlobalSphericalMercator(0, 18),
                "https://tile.openstreetmap.org/{z}/{x}/{y}.png", name: "OpenStreetMap",
                attribution: new Attribution("© OpenStreetMap contributors", "https://www.openstreetmap.org/copyright"),
                userAgent: userAgent)) { Name = "OpenStreetMap" };
    }
}

namespace Mapsui.Tiling.Layers
{
    /// <summary>タイルの層。代用品はタイルを描かない</summary>
    public class TileLayer : ILayer
    {
        /// <summary>
        /// Only the source's name is copied. The source itself is not kept, so unlike Mapsui's
        /// TileLayer this layer holds no schema, attribution or tiles.
        /// </summary>
        public TileLayer(ITileSource tileSource)
        {
            Name = tileSource.Name;
        }

        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
    }
}

namespace Mapsui.Styles
{
    /// <summary>描き方</summary>
    public interface IStyle
    {
        bool Enabled { get; set; }
    }

    public abstract class Style : IStyle
    {
        public bool Enabled { get; set; } = true;
    }

    /// <summary>色（0〜255）</summary>
    public readonly record struct Color(int R, int G, int B, int A = 255)
    {
        public static Color White => new(255, 255, 255);
        public static Color Black => new(0, 0, 0);
        public static Color Transparent => new(255, 255, 255, 0);
    }

    /// <summary>塗り</summary>
    public class Brush
    {
        public Brush(Color color)
        {
            Color = color;
        }

        public Color? Color { get; set; }
    }

    /// <summary>線</summary>
    public class Pen
    {
        public Pen(Color color, double width = 1)
        {
            Color = color;
            Width = width;
        }

        public Color Color { get; set; } = Color.Black;
        public double Width { get; set; } = 1;
    }

    /// <summary>ずらし（画素）</summary>
    public class Offset
    {
        public Offset() { }

        public Offset(double x, double y, bool isRelative = false)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>書体</summary>
    public class Font
    {
        public string FontFamily { get; set; } = "";
        public double Size { get; set; } = 10;
    }

    /// <summary>面・線の描き方</summary>
    public class VectorStyle : Style
    {
        public Brush? Fill { get; set; }
        public Pen? Outline { get; set; }
        public Pen? Line { get; set; }
    }

    public enum SymbolType
    {
        Ellipse,
    }

    /// <summary>点の記号</summary>
    public class SymbolStyle : VectorStyle
    {
        public SymbolType SymbolType { get; set; } = SymbolType.Ellipse;
        public double SymbolScale { get; set; } = 1;
    }

    /// <summary>文字ラベル</summary>
    public class LabelStyle : Style
    {
        public string? Text { get; set; }
        public Color ForeColor { get; set; } = Color.Black;
        public Brush? BackColor { get; set; }
        public Offset Offset { get; set; } = new();
        public Font Font { get; set; } = new();
    }
}
