/*
 * Every zoom action (wheel, buttons, first fit) goes through SetZoom, which clamps the factor,
 * scales the LayoutTransformControl, updates the label and moves the scroll offset so the point
 * under the anchor stays put. The bitmap is opened from the item's bundled asset once, in the
 * constructor; if that fails or there is no item, the image stays empty and fitting falls back to
 * 1.0. Panning keeps the press position and the starting offset in _panStart and _panOffset, and
 * EndPan clears them on release or on lost capture.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using GeoConverterJP.Services;
using GeoConverterJP.ViewModels;
using IxbeVo.Logging;

namespace GeoConverterJP.Views.Dialogs;

public partial class HeatmapWindow : Window
{
    // 地図向きヒートマップの表示窓: 拡大縮小・ドラッグ移動
    // _item が無い場合は、画像を表示しない。
    private readonly HeatmapItem? _item;
    private Bitmap? _bitmap;
    private bool _fitted;                    // ウィンドウ表示直後の「全体」合わせ済みか
    private double _zoom = 1.0;
    private const double ZoomMin = 0.1;
    private const double ZoomMax = 8.0;
    private Point? _panStart;
    private Vector _panOffset;

    // XAML表示用
    public string Heading => _item?.Title ?? "";
    public string Description => _item?.Description ?? "";
    public bool HasArticle => !string.IsNullOrEmpty(_item?.ArticleUrl);

    /// <summary>画像無しの表示（_item 無し）。</summary>
    public HeatmapWindow() : this(null) { }

    // 地図向きヒートマップ（同梱の画像）の表示窓
    // _item が無い場合は、画像を表示しない
    public HeatmapWindow(HeatmapItem? item)
    {
        _item = item;
        DataContext = this;
        InitializeComponent();
        if (item is null) return;
        try
        {
            using var stream = AssetLoader.Open(item.ImageUri);
            _bitmap = new Bitmap(stream);
            image.Source = _bitmap;
        }
        catch (Exception ex) { Log.Error($"ヒートマップ画像を開けません: {item.ImageName} {ex.Message}"); }
    }

    // ズーム率を変更。anchor（窓内の点）を中心に拡大・縮小する
    private void SetZoom(double z, Point? anchor = null)
    {
        z = Math.Clamp(z, ZoomMin, ZoomMax);
        // A clamped value equal to the current zoom returns early, so zooming in at 8.0 leaves the
        // offset untouched.
        if (Math.Abs(z - _zoom) < 1e-9) return;
        var a = anchor ?? new Point(scroller.Bounds.Width / 2, scroller.Bounds.Height / 2);
        var off = scroller.Offset;
        // Worked example: offset 100, anchor 200 and zoom 2 give px 150; at zoom 4 the new offset
        // is 150×4−200 = 400, so the same image point stays under the anchor. Max(0) stops
        // negative offsets near the top-left edge.
        double px = (off.X + a.X) / _zoom, py = (off.Y + a.Y) / _zoom;  // アンカー下の画像座標（ズーム前）
        _zoom = z;
        zoomHost.LayoutTransform = new ScaleTransform(z, z);
        zoomLabel.Text = $"{z:0.00}×";
        zoomHost.UpdateLayout();    // 拡大後サイズを即時反映してからスクロール量を設定
        scroller.Offset = new Vector(Math.Max(0, px * z - a.X), Math.Max(0, py * z - a.Y));
    }

    // マウスホイール: 回転量に応じて等比に拡大・縮小
    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        // One wheel step of +1 multiplies by 1.15 and −1 divides by it, so repeated steps scale
        // geometrically.
        double factor = Math.Pow(1.15, e.Delta.Y);
        SetZoom(_zoom * factor, e.GetPosition(scroller));
        e.Handled = true;
    }

    // 「全体」に合わせる倍率（窓内に画像全体がちょうど収まる大きさ）
    private double FitScale()
    {
        // Before the first layout the bounds are near zero, so 1.0 is returned instead of a tiny
        // or infinite scale.
        if (_bitmap is null || scroller.Bounds.Width < 10 || scroller.Bounds.Height < 10) return 1.0;
        // A 4-pixel margin is kept. An 800×600 area and a 1600×900 image give sx 0.4975 and sy
        // 0.662, and the smaller, 0.4975, is used.
        double sx = (scroller.Bounds.Width - 4) / _bitmap.PixelSize.Width, sy = (scroller.Bounds.Height - 4) / _bitmap.PixelSize.Height;
        return Math.Clamp(Math.Min(sx, sy), ZoomMin, ZoomMax);
    }

    // 表示直後（初回レイアウト確定時）に「全体」で表示する
    private void OnScrollerSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (_fitted || _bitmap is null || e.NewSize.Width < 10) return;
        // The flag is set first, so later window resizes never refit.
        _fitted = true;
        SetZoom(FitScale());
    }

    // ドラッグ移動（左ボタンを押しながらドラッグでスクロール移動）
    private void OnPanPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(scroller).Properties.IsLeftButtonPressed) return;
        _panStart = e.GetPosition(this);
        _panOffset = scroller.Offset;
        // Capture keeps move and release events coming even when the pointer leaves the scroller.
        e.Pointer.Capture(scroller);
        scroller.Cursor = new Cursor(StandardCursorType.SizeAll);
    }

    private void OnPanMoved(object? sender, PointerEventArgs e)
    {
        if (_panStart is null) return;
        var p = e.GetPosition(this);
        var d = p - _panStart.Value;
        // Subtracting the drag distance makes the content follow the pointer.
        scroller.Offset = new Vector(Math.Max(0, _panOffset.X - d.X), Math.Max(0, _panOffset.Y - d.Y));
    }

    private void OnPanReleased(object? sender, PointerReleasedEventArgs e) => EndPan(e.Pointer);
    /// <summary>
    /// No pointer is passed because capture is already gone.
    /// </summary>
    private void OnPanLost(object? sender, PointerCaptureLostEventArgs e) => EndPan(null);

    private void EndPan(IPointer? pointer)
    {
        _panStart = null;
        if (pointer is not null) pointer.Capture(null);
        scroller.Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>
    /// The offset is reset even when SetZoom returned early, so the top-left always comes into
    /// view.
    /// </summary>
    private void OnZoomFit(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { SetZoom(FitScale()); scroller.Offset = new Vector(0, 0); }
    private void OnZoomIn(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetZoom(_zoom * 1.25);
    private void OnZoomOut(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetZoom(_zoom / 1.25);
    private void OnZoomReset(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetZoom(1.0);

    private void OnOpenArticle(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_item?.ArticleUrl)) AppPaths.OpenUrl(_item!.ArticleUrl!);
    }

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
