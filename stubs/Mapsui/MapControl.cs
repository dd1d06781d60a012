/*
 * Stand-in for Mapsui.UI.Avalonia.MapControl (Mapsui is not served by any package registry). A plain
 * Avalonia control that holds its Map (layers and navigator), tells the navigator its size, raises
 * Info when a point is tapped, and draws only a plain background: no tiles, no features.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Mapsui.Layers;

namespace Mapsui.UI
{
}

namespace Mapsui.UI.Avalonia
{
    /// <summary>地図を持つコントロール。代用品は何も描かない</summary>
    public class MapControl : Control
    {
        public MapControl()
        {
            ClipToBounds = true;
            PointerReleased += OnPointerReleased;
        }

        public Map Map { get; set; } = new();

        /// <summary>地物の層（IsMapInfoLayer）の上をタップした</summary>
        public event EventHandler<MapInfoEventArgs>? Info;

        public void Refresh(ChangeType changeType = ChangeType.Discrete) => InvalidateVisual();

        public void RefreshGraphics() => InvalidateVisual();

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            Map.Navigator.SetSize(e.NewSize.Width, e.NewSize.Height);
        }

        public override void Render(DrawingContext context)
        {
            context.FillRectangle(Brushes.LightGray, new Rect(Bounds.Size));
        }

        private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            var pos = e.GetPosition(this);
            var viewport = Map.Navigator.Viewport;
            var world = viewport.ScreenToWorld(pos.X, pos.Y);
            var info = new MapInfo { ScreenPosition = new MPoint(pos.X, pos.Y) };
            // 上の層から、点は 10 画素以内、形は外接矩形に入るものを拾う
            var tolerance = 10 * viewport.Resolution;
            foreach (var layer in Map.Layers.OfType<MemoryLayer>().Where(l => l.IsMapInfoLayer).Reverse())
            {
                var hit = layer.Features.LastOrDefault(f => f.Extent is { } r
                    && world.X >= r.MinX - tolerance && world.X <= r.MaxX + tolerance
                    && world.Y >= r.MinY - tolerance && world.Y <= r.MaxY + tolerance);
                if (hit == null) continue;
                info.Feature = hit;
                break;
            }
            Info?.Invoke(this, new MapInfoEventArgs { MapInfo = info });
        }
    }
}
