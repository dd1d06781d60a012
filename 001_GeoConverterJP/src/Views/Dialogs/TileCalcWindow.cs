/*
 * Shows map tile results that recompute whenever an input changes, with the window serving as its
 * own binding source. Inputs are kept as raw strings and parsed on every read of an output
 * property. If parsing fails, that output shows a prompt or an empty string instead of throwing.
 * Each input setter raises its own change and then calls Recalc, so every output binding re-reads.
 * The clamped zoom Z is shared by the position-to-tile section and the tile-to-bounds section.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GeoConverterJP.Formats;

namespace GeoConverterJP.Views.Dialogs;

/// <summary>タイル計算機。緯度経度→タイル番号・GSI URL と、タイル番号→範囲を出す。</summary>
public partial class TileCalcWindow : Window, INotifyPropertyChanged
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private string _latText = "35.681236", _lonText = "139.767125", _txText = "29105", _tyText = "12903";
    private decimal _zoom = 15;

    public TileCalcWindow()
    {
        // Set before InitializeComponent so the compiled bindings in the markup resolve against
        // this window.
        DataContext = this;
        InitializeComponent();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// Notifies all five outputs whatever input changed, so editing TxText also refreshes TileText
    /// at no harm.
    /// </summary>
    private void Recalc() { foreach (var n in new[] { nameof(TileText), nameof(MercatorText), nameof(PixelText), nameof(GsiUrl), nameof(BoundsText) }) Raise(n); }

    public string LatText { get => _latText; set { _latText = value; Raise(); Recalc(); } }
    public string LonText { get => _lonText; set { _lonText = value; Raise(); Recalc(); } }
    public decimal Zoom { get => _zoom; set { _zoom = value; Raise(); Recalc(); } }
    public string TxText { get => _txText; set { _txText = value; Raise(); Recalc(); } }
    public string TyText { get => _tyText; set { _tyText = value; Raise(); Recalc(); } }

    /// <summary>
    /// Invariant culture fixes the decimal point to '.', whatever the system locale;
    /// NumberStyles.Float has no thousands flag, so "35,68" yields null.
    /// </summary>
    private static double? D(string s) { return double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var v) ? v : null; }
    private static int? I(string s) { return int.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var v) ? v : null; }
    /// <summary>
    /// The decimal is clamped before the cast truncates it: 15.7 gives 15, 30 gives 22, and -1
    /// gives 0.
    /// </summary>
    private int Z => (int)Math.Clamp(_zoom, 0, 22);

    public string TileText
    {
        get
        {
            var la = D(_latText); var lo = D(_lonText);
            if (la == null || lo == null) return "タイル: （緯度・経度を数値で）";
            var (x, y) = TileMath.Tile(la.Value, lo.Value, Z);
            return $"タイル x={x} y={y}（TMS y={TileMath.TmsY(y, Z)}）";
        }
    }

    public string MercatorText
    {
        get
        {
            var la = D(_latText); var lo = D(_lonText);
            if (la == null || lo == null) return "";
            var (mx, my) = TileMath.Mercator(la.Value, lo.Value);
            return $"EPSG:3857 x={mx.ToString("F3", Inv)} y={my.ToString("F3", Inv)}";
        }
    }

    public string PixelText
    {
        get { var la = D(_latText); return la == null ? "" : $"この緯度・ズームの 1 画素 ≈ {TileMath.PixelMeters(la.Value, Z, 256).ToString("F3", Inv)} m"; }
    }

    public string GsiUrl
    {
        get
        {
            var la = D(_latText); var lo = D(_lonText);
            if (la == null || lo == null) return "";
            // Uses the same Tile call and Z as TileText, so the URL always matches the displayed
            // tile.
            var (x, y) = TileMath.Tile(la.Value, lo.Value, Z);
            return $"地理院タイル: https://cyberjapandata.gsi.go.jp/xyz/std/{Z}/{x}/{y}.png";
        }
    }

    public string BoundsText
    {
        get
        {
            var tx = I(_txText); var ty = I(_tyText);
            if (tx == null || ty == null) return "（x・y を整数で）";
            // Takes its zoom from the upper section's Z, because this section has no zoom input of
            // its own.
            var (s, w, n, e) = TileMath.Bounds(tx.Value, ty.Value, Z);
            return $"南 {s.ToString("F6", Inv)} 北 {n.ToString("F6", Inv)} / 西 {w.ToString("F6", Inv)} 東 {e.ToString("F6", Inv)}";
        }
    }

    /// <summary>
    /// Wired to the header button's Click in the markup.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
