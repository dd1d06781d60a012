/*
 * Turns the view model's overlay into three Mapsui vector layers: areas become polygons with
 * holes, paths become line strings, and pins become styled points. It then swaps those features
 * into the layers, moves the view and forces a repaint. OnAttached subscribes to the view model's
 * OverlayChanged event, sets up a snapshot delegate and the base layer, and draws any overlay that
 * already arrived. Each render either uses a fixed centre and zoom or fits a bounding box, and
 * stores that same view as the map's home.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using GeoConverterJP.ViewModels;
using GeoConverterJP.Views.Dialogs;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Providers;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.UI;
using Mapsui.UI.Avalonia;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using BruTile;
using BruTile.Predefined;

namespace GeoConverterJP.Views;

public partial class MapView : UserControl
{
    /// <summary>
    /// Alpha 255 makes these base colours fully opaque.
    /// </summary>
    private static readonly Color Blue  = new(30, 120, 220, 255);
    private static readonly Color Red   = new(220, 30, 30, 255);
    private static readonly Color Green = new(30, 150, 60, 255);
    private static readonly Color Gray  = new(128, 128, 128, 255);

    // ラベルを日本語フォントで描かせるため、OS ごとの代表フォントを指定する。
    private static readonly string LabelFontFamily =
        OperatingSystem.IsMacOS() ? "Hiragino Sans"
        : OperatingSystem.IsWindows() ? "Yu Gothic UI"
        : "Noto Sans CJK JP";

    /// <summary>
    /// Every call builds fresh feature lists and replaces each layer's contents, so an overlay must
    /// carry everything that should stay visible.
    /// </summary>
    private void Render(MapOverlay o)
    {
        var areas = new List<IFeature>();
        foreach (var area in o.Areas)
        {
            var outer = ToCoords(area.Outer, true);
            // An NTS LinearRing needs at least four coordinates, so an area whose outer ring is
            // shorter is skipped entirely.
            if (outer.Length < 4) continue;

            // Holes shorter than four coordinates are dropped one by one, and the area is kept
            // without them.
            var holes = area.Holes
                .Select(h => ToCoords(h, true))
                .Where(h => h.Length >= 4)
                .Select(h => new LinearRing(h))
                .ToArray();
            var ink = InkColor(area.Ink);
            var feature = new GeometryFeature(new Polygon(new LinearRing(outer), holes));
            feature["label"] = area.Label;
            // Hollow areas get a transparent fill and a 3.5 outline, while filled areas get the
            // ink tinted to alpha 60 and a 2 outline.
            feature.Styles.Add(new VectorStyle
            {
                Fill = new Brush(new Color(ink.R, ink.G, ink.B, area.Hollow ? 0 : 60)),
                Outline = new Pen(ink, area.Hollow ? 3.5 : 2),
            });
            areas.Add(feature);
        }

        var paths = new List<IFeature>();
        foreach (var path in o.Paths)
        {
            var points = ToCoords(path.Points, false);
            // A line string needs two points, so single-point or empty paths are skipped.
            if (points.Length < 2) continue;

            var feature = new GeometryFeature(new LineString(points));
            feature.Styles.Add(new VectorStyle { Line = new Pen(InkColor(path.Ink), path.Hollow ? 4 : 2) });
            feature["label"] = path.Label;
            paths.Add(feature);
        }

        // 白抜きを先に、塗りは青・赤・その他の順に重ねる
        var pins = new List<IFeature>();
        // OrderBy is stable, so pins of equal rank keep their input order, and hollow pins rank -1
        // whatever their ink.
        var ordered = o.Pins.OrderBy(p => p.Hollow ? -1 : p.Ink switch
        {
            MapInk.Blue => 0,
            MapInk.Red => 1,
            _ => 2,
        });
        foreach (var pin in ordered)
        {
            // Pins with NaN or infinite coordinates are skipped before projection.
            if (!double.IsFinite(pin.Lat) || !double.IsFinite(pin.Lon)) continue;

            var feature = new PointFeature(ToWorld(pin.Lat, pin.Lon));
            // Marked pins stack a large translucent halo and a small solid dot. They never get a
            // label style, even with ShowLabels on, and continue skips the ordinary styles below.
            if (pin.Mark)
            {
                feature.Styles.Add(new SymbolStyle
                {
                    SymbolType = SymbolType.Ellipse,
                    SymbolScale = 1.4,
                    Fill = new Brush(new Color(255, 255, 255, 90)),
                    Outline = new Pen(InkColor(pin.Ink), 4),
                });
                feature.Styles.Add(new SymbolStyle
                {
                    SymbolType = SymbolType.Ellipse,
                    SymbolScale = 0.45,
                    Fill = new Brush(InkColor(pin.Ink)),
                    Outline = new Pen(Color.White, 2),
                });
                feature["label"] = pin.Label;
                pins.Add(feature);
                continue;
            }

            // Solid pin size is 0.3 when Small, otherwise 0.7 with labels shown and 0.5 without;
            // for example, a normal pin under ShowLabels draws at 0.7.
            feature.Styles.Add(pin.Hollow
                ? new SymbolStyle
                {
                    SymbolType = SymbolType.Ellipse,
                    SymbolScale = 0.6,
                    Fill = new Brush(Color.Transparent),
                    Outline = new Pen(InkColor(pin.Ink), 3),
                }
                : new SymbolStyle
                {
                    SymbolType = SymbolType.Ellipse,
                    SymbolScale = pin.Small ? 0.3 : o.ShowLabels ? 0.7 : 0.5,
                    Fill = new Brush(InkColor(pin.Ink)),
                    Outline = new Pen(Color.White, pin.Small ? 1 : 2),
                });

            // An empty label adds no label box even when labels are on.
            if (o.ShowLabels && pin.Label.Length > 0)
            {
                feature.Styles.Add(new LabelStyle
                {
                    Text = pin.Label,
                    ForeColor = Color.Black,
                    BackColor = new Brush(new Color(255, 255, 255, 220)),
                    Offset = new Offset(0, -18, false),
                    Font = { FontFamily = LabelFontFamily, Size = 11 },
                });
            }
            // The label text is stored on every pin feature, whether or not it is drawn.
            feature["label"] = pin.Label;
            pins.Add(feature);
        }

        _areaLayer.Features = areas;
        _pathLayer.Features = paths;
        _pinLayer.Features = pins;
        // Each layer is told its data changed only after all three feature lists are swapped in.
        _areaLayer.DataHasChanged();
        _pathLayer.DataHasChanged();
        _pinLayer.DataHasChanged();

        var navigator = mapControl.Map.Navigator;
        // A centre takes priority over a box; with neither, the current view and home are left
        // untouched.
        if (o.Center is { } c)
        {
            var center = ToWorld(c.Item1, c.Item2);
            var res = ResolutionForZoom(o.Zoom);
            // Home is set to the same view, so going home restores this overlay's framing.
            mapControl.Map.Home = n => n.CenterOnAndZoomTo(center, res);
            navigator.CenterOnAndZoomTo(center, res);
        }
        else if (o.Box is { } box)
        {
            var min = ToWorld(box.MinLat, box.MinLon);
            var max = ToWorld(box.MaxLat, box.MaxLon);
            // Before layout, Bounds can be zero or tiny, so a 900 x 600 pixel view is assumed.
            var width = Bounds.Width > 50 ? Bounds.Width : 900;
            var height = Bounds.Height > 50 ? Bounds.Height : 600;
            // Map units per pixel for the tighter axis plus a 25% margin; for example, a 9000 x
            // 3000 box in 900 x 600 px gives max(10, 5) * 1.25 = 12.5.
            var res = Math.Max((max.X - min.X) / width, (max.Y - min.Y) / height) * 1.25;
            // Clamping keeps the fitted view between the zoom 18 and zoom 4 resolutions, however
            // small or large the box is.
            res = Math.Clamp(res, ResolutionForZoom(18), ResolutionForZoom(4));
            var center = new MPoint((min.X + max.X) / 2, (min.Y + max.Y) / 2);
            mapControl.Map.Home = n => n.CenterOnAndZoomTo(center, res);
            navigator.CenterOnAndZoomTo(center, res);
        }
        ForceRedraw();
    }

    /// <summary>
    /// Refreshes and invalidates at once, then repeats the graphics refresh and invalidation once
    /// more at Render priority after the current UI-thread work.
    /// </summary>
    private void ForceRedraw()
    {
        mapControl.Refresh(ChangeType.Continuous);
        mapControl.RefreshGraphics();
        mapControl.InvalidateVisual();
        Dispatcher.UIThread.Post(() =>
        {
            mapControl.RefreshGraphics();
            mapControl.InvalidateVisual();
        }, DispatcherPriority.Render);
    }

    private void OnMapInfo(object? sender, MapInfoEventArgs e) => OnMapInfo(e.MapInfo);

    private void OnAttached(object? sender, EventArgs e)
    {
        // Unhooking the previous view model first avoids double subscriptions and leaves it with
        // no capture delegate tied to this control.
        if (_vm != null)
        {
            _vm.OverlayChanged -= Render;
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.CaptureMap = null;
        }
        _vm = DataContext as MapViewModel;
        if (_vm == null) return;

        _vm.OverlayChanged += Render;
        _vm.PropertyChanged += OnVmPropertyChanged;

        // 地図の画像を取り込む（吹き出し・ラベル含む）
        _vm.CaptureMap = () => Services.MapSnapshot.CapturePng(mapControl);

        ReplaceBaseLayer(_vm.MapStyleKind);
        mapControl.Map.Navigator.ViewportChanged += (_, _) => ScheduleGoogleAttribution();

        // 既に届いていた表示を描く
        var last = _vm.LastOverlay;
        // Overlays raised before these handlers were attached can only be reached through
        // LastOverlay.
        if (last != null) Render(last);
    }

    // 地図名を、軸メニューと同じ見た目の行にする（地図名が本体・由来は補足）
    private PickerItem MapItem(string kind, string label, string? detail = null) => new()
    {
        Label = label,
        Detail = detail,
        Value = kind,
        IsSelected = _vm!.MapStyleKind == kind,
    };
}
