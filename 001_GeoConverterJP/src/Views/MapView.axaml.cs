/*
 * Shows conversion results over a switchable tile background and handles the map controls, clicks
 * and label callouts. The constructor builds one base tile layer plus three overlay layers and
 * fixes the zoom scale to 24 steps. It then wires itself to a MapViewModel whenever DataContext
 * changes. The view model pushes overlays through Render and style changes through MapStyleKind.
 * Base layer swaps go through ReplaceBaseLayer, which for Google styles must first fetch a session
 * asynchronously and then refreshes the attribution text after the viewport settles.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using BruTile;
using BruTile.Cache;
using BruTile.Predefined;
using BruTile.Web;
using GeoConverterJP.Services;
using GeoConverterJP.ViewModels;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Logging;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Avalonia;
using NetTopologySuite.Geometries;

namespace GeoConverterJP.Views;

/// <summary>地図作業画面。経緯度の点・域・線を Mapsui に重ねる</summary>
public partial class MapView : UserControl
{
    /// <summary>地理院タイルへの要求に従う（利用規約）User-Agent</summary>
    private const string UserAgent = "GeoConverterJP";

    // 種類ごとに重ねる
    private readonly MemoryLayer _areaLayer, _pathLayer, _pinLayer;
    // 接続中の ViewModel
    private MapViewModel? _vm;
    // 現在重ねている背景。別の種類へ変えたときだけ層を差し替える
    private string _baseKind = "";
    /// <summary>
    /// Cancels the previous attribution fetch, so only the most recent viewport change produces a
    /// request.
    /// </summary>
    private CancellationTokenSource? _attributionCts;

    public MapView()
    {
        // The layer style is null, so features draw only with the styles they carry.
        // IsMapInfoLayer makes taps on these layers raise Info events with the hit feature.
        _areaLayer = new MemoryLayer { Name = "areas", Style = null, IsMapInfoLayer = true };
        _pathLayer = new MemoryLayer { Name = "paths", Style = null, IsMapInfoLayer = true };
        _pinLayer = new MemoryLayer { Name = "pins", Style = null, IsMapInfoLayer = true };
        InitializeComponent();

        // Mapsui の ERROR／WARN を自製ログへ（別スレッドから呼ばれるので UI 触らぬ Log を使う）
        Logger.LogDelegate = (level, msg, ex) =>
        {
            // Only Error and Warning messages are forwarded; every other level is dropped.
            if (level == LogLevel.Error) IxbeVo.Logging.Log.Error($"[Mapsui] {msg} {ex?.GetType().Name}: {ex?.Message}");
            else if (level == LogLevel.Warning) IxbeVo.Logging.Log.Warn($"[Mapsui] {msg}");
        };

        // Layer order sets draw order: base tiles at index 0, then areas, paths and pins, so pins
        // end up on top.
        var map = mapControl.Map;
        // 背景は国土地理院タイル（規約：出典表示「地理院タイル」＋検索ページへのリンク）。
        // 初期は標準地図。他の種類が欲しければ DataContext が来たとき差し替える。
        map.Layers.Add(CreateBaseLayer("std"));
        // Records the kind now shown, so ReplaceBaseLayer("std") from a view model that already
        // uses it does nothing.
        _baseKind = "std";
        map.Layers.Add(_areaLayer);
        map.Layers.Add(_pathLayer);
        map.Layers.Add(_pinLayer);

        // 表示対象タップ → CalloutLabel（詳細ポップアップは置かない）
        mapControl.Info += (_, e) => OnMapInfo(e.MapInfo);
        // Tunnel routing lets this handler see a right-button press before the map control handles
        // it.
        AddHandler(InputElement.PointerPressedEvent, OnMapPointerPressed, RoutingStrategies.Tunnel);
        // 視点が動いたら説明を消す（古い ScreenPosition のまま残さない）
        map.Navigator.ViewportChanged += (_, _) => HideCallout();

        // ズームは24目盛り固定（0〜23）。解像度はこの目盛りを覆え、止まる幅もこの範囲に収める
        map.Navigator.OverrideResolutions = Enumerable.Range(0, 24).Select(z => ResolutionForZoom(z)).ToList();
        // Zoom 23 gives the smallest resolution (about 0.0187 m/px) and zoom 0 the largest, so
        // zoom cannot go past either end of the 24 steps.
        map.Navigator.OverrideZoomBounds = new MMinMax(ResolutionForZoom(23), ResolutionForZoom(0));

        // 初期視点は z13（出力面と同じ見立て）
        var (cx, cy) = SphericalMercator.FromLonLat(AppSettings.DefaultManualLongitude, AppSettings.DefaultManualLatitude);
        // 156543.034 / 2^13 is about 19.11 m per pixel.
        var res = ResolutionForZoom(13);
        // Home is stored for OnFit to reuse; the next line applies the same view now.
        map.Home = n => n.CenterOnAndZoomTo(new MPoint(cx, cy), res);
        map.Navigator.CenterOnAndZoomTo(new MPoint(cx, cy), res);

        // DataContext が来たら ViewModel の「重ねる依頼」に繋ぐ
        DataContextChanged += (_, _) =>
        {
            // Detaches the previous view model, so it can no longer render into or capture this
            // control.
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
            // 地図コントロール（タイルのキャッシュ済み分も含む）を画像にする。UI スレッド上で呼ばれる
            _vm.CaptureMap = () => MapSnapshot.CapturePng(mapControl);
            ReplaceBaseLayer(_vm.MapStyleKind);
            mapControl.Map.Navigator.ViewportChanged += (_, _) => ScheduleGoogleAttribution();
            // Replays an overlay produced before this view was attached, so it shows at once.
            if (_vm.LastOverlay != null) Render(_vm.LastOverlay);
        };
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only style changes matter here; other properties are ignored.
        if (e.PropertyName == nameof(MapViewModel.MapStyleKind) && _vm != null) ReplaceBaseLayer(_vm.MapStyleKind);
    }

    /// <summary>地理院タイルの背景（種類：std・pale・seamlessphoto・relief・ort）</summary>
    private static TileLayer CreateBaseLayer(string kind)
    {
        // The OpenStreetMap layer comes from the library helper and gets no GSI URL or
        // attribution.
        if (kind == "osm") return OpenStreetMap.CreateTileLayer(UserAgent); // 規約外の参考用
        // 淡色地図は 17 まで、他は 18 まで
        var srcMax = kind == "pale" ? 17 : 18;
        // Only seamlessphoto is fetched as jpg; every other GSI kind is png.
        var ext = kind == "seamlessphoto" ? "jpg" : "png";
        var layer = new TileLayer(new HttpTileSource(
            new GlobalSphericalMercator(2, srcMax),
            $"https://cyberjapandata.gsi.go.jp/xyz/{kind}/{{z}}/{{x}}/{{y}}.{ext}",
            name: "GSI:" + kind,
            attribution: new Attribution("地理院タイル", "https://maps.gsi.go.jp/development/ichiran.html"),
            userAgent: UserAgent));
        layer.Name = "GSI:" + kind;
        return layer;
    }

    /// <summary>背景を別の種類へ替える（重ねた結果の層は残す）</summary>
    private void ReplaceBaseLayer(string kind)
    {
        // Repeating the current kind is a no-op, so no layer is rebuilt.
        if (kind == _baseKind) return;
        // Set before the async Google path starts, so ReplaceWithGoogleAsync can tell whether the
        // user switched again while it waited.
        _baseKind = kind;
        if (GoogleMapTiles.IsGoogleKind(kind)) { _ = ReplaceWithGoogleAsync(kind); return; }
        SwapBaseLayer(CreateBaseLayer(kind));
    }

    private void SwapBaseLayer(TileLayer layer)
    {
        var map = mapControl.Map;
        // The old tile layers are listed before the insert, so the new layer is never removed.
        // Memory overlay layers are not TileLayer and survive.
        var stale = map.Layers.OfType<TileLayer>().ToList();
        // Inserting before removing keeps a base layer at index 0, below the overlays, the whole
        // time.
        map.Layers.Insert(0, layer);
        foreach (var s in stale) map.Layers.Remove(s);
        mapControl.Refresh();
    }

    /// <summary>Google の背景へ替える（セッションを得てからタイルを載せる）</summary>
    private async Task ReplaceWithGoogleAsync(string kind)
    {
        var vm = _vm;
        var key = vm?.GoogleMapsApiKey ?? "";
        var session = await GoogleMapTiles.GetSessionAsync(key, kind);
        // Another kind was chosen while the session request ran, so this result is thrown away.
        if (_baseKind != kind) return; // この間に別の種類へ替えられた
        if (session == null)
        {
            // 失敗を知らせ、標準地図へ戻す
            vm?.Notify("Google の地図を開けません（API キーか Map Tiles API の設定を確かめてください）", true);
            // Clearing the kind keeps the fallback to std from being skipped by the equality check
            // in ReplaceBaseLayer. Index 0 is expected to raise a MapStyleKind change that comes
            // back through OnVmPropertyChanged; with no view model, std is loaded directly.
            _baseKind = "";
            if (vm != null) vm.MapStyleIndex = 0;
            else ReplaceBaseLayer("std");
            return;
        }
        // Google tiles use zoom levels 0 to 22, wider than the GSI range of 2 to 17 or 18.
        var source = new HttpTileSource(
            new GlobalSphericalMercator(0, 22),
            GoogleMapTiles.TileUrlTemplate(session, key),
            name: "Google:" + kind,
            attribution: new Attribution("© Google", "https://www.google.com/intl/ja/help/terms_maps/"),
            userAgent: UserAgent);
        var layer = new TileLayer(source) { Name = "Google:" + kind };
        SwapBaseLayer(layer);
        ScheduleGoogleAttribution();
    }

    /// <summary>表示中の領域に重なる、Google のタイルの出典行。地図が動いたら取り直す</summary>
    private void ScheduleGoogleAttribution()
    {
        var vm = _vm;
        // Nothing is fetched unless a Google style is active.
        if (vm == null || !vm.IsGoogleStyle) return;
        _attributionCts?.Cancel();
        var cts = _attributionCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            // 地図を動かしている間は取りに行かない（止まるまで待つ）
            try { await Task.Delay(800, cts.Token); } catch (OperationCanceledException) { return; }
            // Runs only if 800 ms passed with no newer call cancelling it.
            var vp = mapControl.Map.Navigator.Viewport;
            var ext = vp.ToExtent();
            var (west, south) = SphericalMercator.ToLonLat(ext.MinX, ext.MinY);
            var (east, north) = SphericalMercator.ToLonLat(ext.MaxX, ext.MaxY);
            // This inverts ResolutionForZoom. For example, 19.11 m/px gives log2(8192) = 13.
            var zoom = (int)Math.Round(Math.Log2(156543.03392804097 / vp.Resolution));
            var key = vm.GoogleMapsApiKey;
            var session = await GoogleMapTiles.GetSessionAsync(key, vm.MapStyleKind);
            // Cancellation is checked after each await, so a viewport change during the network
            // calls drops the stale text.
            if (session == null || cts.IsCancellationRequested) return;
            var text = await GoogleMapTiles.GetAttributionAsync(session, key, zoom, north, south, east, west);
            if (text == null || cts.IsCancellationRequested) return;
            // The style may have changed while the request ran, so it is checked again on the UI
            // thread before the text is stored.
            await Dispatcher.UIThread.InvokeAsync(() => { if (vm.IsGoogleStyle) vm.GoogleAttribution = text; });
        });
    }

    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    private void OnToggleGeoid(object? sender, RoutedEventArgs e) => _vm?.ToggleGeoidModel();

    private async void OnPickDatum(object? sender, RoutedEventArgs e)
    {
        // Nothing opens unless there is both a view model and an owning Window for the dialog.
        if (_vm is { } vm && Owner is { } owner) await vm.PickDatumAsync(owner);
    }

    private async void OnPickZone(object? sender, RoutedEventArgs e)
    {
        if (_vm is { } vm && Owner is { } owner) await vm.PickZoneAsync(owner);
    }

    private async void OnPickMode(object? sender, RoutedEventArgs e)
    {
        if (_vm is { } vm && Owner is { } owner) await vm.PickModeAsync(owner);
    }

    private void OnToggleTracking(object? sender, RoutedEventArgs e) => _vm?.ToggleTracking();

    /// <summary>地図を画像（PNG）に保存</summary>
    private void OnSaveMap(object? sender, RoutedEventArgs e) => _vm?.SaveMapScreenshot();

    /// <summary>1 目盛り拡大する</summary>
    private void OnZoomIn(object? sender, RoutedEventArgs e)
    {
        // Animates one zoom step over 200 ms.
        mapControl.Map.Navigator.ZoomIn(200);
        mapControl.Refresh();
    }

    private void OnZoomOut(object? sender, RoutedEventArgs e)
    {
        mapControl.Map.Navigator.ZoomOut(200);
        mapControl.Refresh();
    }

    private void OnFileSideInput(object? sender, RoutedEventArgs e) => _vm?.SetFileSide(FileSide.Input);

    private void OnFileSideOutput(object? sender, RoutedEventArgs e) => _vm?.SetFileSide(FileSide.Output);

    private void OnFileSideBoth(object? sender, RoutedEventArgs e) => _vm?.SetFileSide(FileSide.Both);

    private void OnCycleMaxItems(object? sender, RoutedEventArgs e) => _vm?.CycleMaxItems();

    private void OnOpenFileConversion(object? sender, RoutedEventArgs e) => _vm?.OpenFileConversion?.Invoke();

    /// <summary>地図上の右クリック →「この地点を調べる」を出す</summary>
    private void OnMapPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm == null) return;
        // Only a right-button press opens the menu; other presses go on to the map.
        if (!e.GetCurrentPoint(mapControl).Properties.IsRightButtonPressed) return;
        var pos = e.GetPosition(mapControl);
        // Screen pixels → spherical Mercator metres → longitude/latitude.
        var world = mapControl.Map.Navigator.Viewport.ScreenToWorld(pos.X, pos.Y);
        var (lon, lat) = SphericalMercator.ToLonLat(world.X, world.Y);
        var item = new MenuItem { Header = $"この地点を調べる（{lat:F5}, {lon:F5}）" };
        // The coordinates are captured when the button is pressed, so the menu item inspects that
        // spot even if the map moves later.
        item.Click += (_, _) => _vm?.InspectRequested?.Invoke(lat, lon);
        new ContextMenu { ItemsSource = new[] { item } }.Open(mapControl);
        // Marks the press handled, so the map does not also act on the right click.
        e.Handled = true;
    }

    /// <summary>地図オブジェクトをタップ → 名前＋座標を CalloutLabel に出す（詳細ポップアップなし）</summary>
    private void OnMapInfo(MapInfo? info)
    {
        // Only features that have a non-empty "label" attribute show a callout; a tap on empty map
        // or on an unlabeled feature hides it.
        var name = info?.Feature?["label"] as string;
        if (info == null || string.IsNullOrEmpty(name))
        {
            HideCallout();
            return;
        }

        calloutText.Text = name;
        var sp = info.ScreenPosition;
        callout.IsVisible = true;
        // Measuring within 360×400 bounds the size; the width and height floors below are 120 and
        // 40.
        callout.Measure(new Size(360, 400));
        var cw = Math.Max(callout.DesiredSize.Width, 120);
        var ch = Math.Max(callout.DesiredSize.Height, 40);
        // 対象点の真上に出す。はみ出すときは下へ反転し、左右は地図内に収める
        var x = Math.Clamp((sp?.X ?? 0) - cw / 2, 4, Math.Max(4, Bounds.Width - cw - 4));
        var y = (sp?.Y ?? 0) - ch - 18;
        // Example: a tap at Y 30 with height 40 gives 30 − 40 − 18 = −28, so the callout flips
        // below the point to 48.
        if (y < 4) y = (sp?.Y ?? 0) + 18;
        Canvas.SetLeft(callout, x);
        Canvas.SetTop(callout, y);
    }

    /// <summary>吹き出しを畳む</summary>
    private void HideCallout()
    {
        if (callout.IsVisible) callout.IsVisible = false;
    }

    private void OnCalloutClose(object? sender, RoutedEventArgs e) => HideCallout();

    /// <summary>一覧の選択 → 地図がその点を中心に移り、吹き出しで印す</summary>
    private void OnUgcItemSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_vm is { } vm && ugcList.SelectedItem is UgcListItem item) vm.FocusUgcItemCommand.Execute(item);
    }

    private void OnFit(object? sender, RoutedEventArgs e)
    {
        // While a file conversion is shown, fitting is left to the view model instead of returning
        // to Home.
        if (_vm is { IsShowingFileConversion: true } fileVm) { fileVm.FitFileConversion(); return; }
        // 初期視点（z13）に戻す
        mapControl.Map.Home?.Invoke(mapControl.Map.Navigator);
        ForceRedraw();
    }

    /// <summary>目盛番号 z の解像度（m／画素。Web メルカトルの等式解像度）</summary>
    private static double ResolutionForZoom(double zoom)
        => 156543.03392804097 / Math.Pow(2, zoom);

    /// <summary>
    /// Any ink other than Blue, Red or Green is drawn Gray.
    /// </summary>
    private static Color InkColor(MapInk ink) => ink switch
    {
        MapInk.Blue => Blue, MapInk.Red => Red, MapInk.Green => Green, _ => Gray,
    };

    private static MPoint ToWorld(double lat, double lon)
    {
        var p = SphericalMercator.FromLonLat(lon, lat);
        return new MPoint(p.x, p.y);
    }

    private static Coordinate[] ToCoords(IReadOnlyList<(double Lat, double Lon)> pts, bool close)
    {
        var list = pts.Select(p => { var w = ToWorld(p.Lat, p.Lon); return new Coordinate(w.X, w.Y); }).ToList();
        // A closed ring needs its first point repeated, so A,B,C becomes A,B,C,A. An already
        // closed list or an empty one is left unchanged.
        if (close && list.Count > 0 && !list[0].Equals2D(list[^1])) list.Add(list[0].Copy());
        return list.ToArray();
    }
}
