/*
 * Code-behind for the alignment dialog: it edits the view model's list of point pairs, asks the
 * view model to fit, and renders the result. A successful fit is cached in _fitted and enables
 * Apply. Every edit to the pairs calls ClearResult, so a stale fit cannot be applied. Fitting
 * failures arrive as InvalidOperationException and are shown as an error line.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using GeoConverterJP.Formats;
using GeoConverterJP.ViewModels;
using Projektanker.Icons.Avalonia;

namespace GeoConverterJP.Views.Dialogs;

public partial class HelmertWindow : Window
{
    /// <summary>
    /// Null when the window is built by the parameterless constructor, and then every handler
    /// returns without acting.
    /// </summary>
    private readonly FileConversionViewModel? _vm;
    /// <summary>
    /// Non-null exactly while applyButton is enabled, because ShowResult and ClearResult always set
    /// the two together.
    /// </summary>
    private Helmert2D? _fitted;

    public HelmertWindow() : this(null) { }

    public HelmertWindow(FileConversionViewModel? vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        // A fit the view model already holds is shown on opening, so Apply can reuse it without
        // refitting.
        if (vm?.Helmert is { } h) ShowResult(h);
        if (vm is not null && vm.HelmertPairs.Count == 0)
        {
            vm.HelmertPairs.Add(new HelmertPairRow());
            vm.HelmertPairs.Add(new HelmertPairRow());
        }
    }

    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator; for example, "+0.000;-0.000"
    /// turns 1.2345 into "+1.235" and -0.5 into "-0.500".
    /// </summary>
    private static string F(double v, string fmt) =>
        v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);

    private void ShowResult(Helmert2D h)
    {
        _fitted = h;
        applyButton.IsEnabled = true;
        errorText.IsVisible = false;
        resultPanel.IsVisible = true;
        paramText.Text =
            $"縮尺 {F(h.Scale, "F6")}・回転 {F(h.RotationDegrees, "F4")}°・平行移動 X {F(h.Tx, "+0.000;-0.000")} / Y {F(h.Ty, "+0.000;-0.000")}";
        // Each line is the name padded to 12 characters (an empty name becomes "-"), the signed
        // deltas and the distance, with a warning mark when the distance exceeds 0.05.
        residualList.ItemsSource = h.Residuals.Select(r =>
            $"{(r.Name.Length == 0 ? "-" : r.Name),-12} " +
            $"ΔX {F(r.Dx, "+0.000;-0.000")}  ΔY {F(r.Dy, "+0.000;-0.000")}  {F(r.Dist, "F3")} m" +
            (r.Dist > 0.05 ? " ⚠️" : "")).ToList();
        bigResidualText.IsVisible = h.MaxResidual > 0.05;
        twoPointsText.IsVisible = h.Residuals.Count < 3;
    }

    /// <summary>
    /// errorText is left as it is here, so a previous error message stays visible.
    /// </summary>
    private void ClearResult()
    {
        _fitted = null;
        applyButton.IsEnabled = false;
        resultPanel.IsVisible = false;
    }

    private void OnFit(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        try { ShowResult(_vm.FitHelmert()); }
        catch (InvalidOperationException ex)
        {
            ClearResult();
            errorText.Text = "⚠️ " + ex.Message;
            errorText.IsVisible = true;
        }
    }

    private void OnAddPair(object? sender, RoutedEventArgs e)
    {
        _vm?.HelmertPairs.Add(new HelmertPairRow());
        ClearResult();
    }

    private void OnRemovePair(object? sender, RoutedEventArgs e)
    {
        // The remove button sits inside the row template, so its DataContext is the row to delete.
        if (_vm is null || (sender as Button)?.DataContext is not HelmertPairRow row) return;
        _vm.HelmertPairs.Remove(row);
        ClearResult();
    }

    private async void OnPickFromDrawing(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var choices = _vm.FeaturePointChoices();
        if (choices.Count == 0)
        {
            errorText.Text = "図面に点がありません";
            errorText.IsVisible = true;
            return;
        }
        var items = choices.Select(c => new PickerItem
        {
            Label = c.Label,
            Detail = "x " + c.Value.X + "  y " + c.Value.Y,
            Value = c.Value,
        }).ToList();
        var (ok, picked) = await ListPickerWindow.PickAsync<HelmertPairRow>(this, "図面の点から選ぶ", items, "キャンセル");
        if (ok && picked is not null)
        {
            // Reuses the first row whose five fields are all empty instead of appending, so the
            // seeded blank rows get filled; only the name and drawing coordinates are copied.
            var empty = _vm.HelmertPairs.FirstOrDefault(p =>
                p.Name.Length == 0 && p.X.Length == 0 && p.Y.Length == 0 &&
                p.XPublic.Length == 0 && p.YPublic.Length == 0);
            if (empty is not null)
            {
                empty.Name = picked.Name;
                empty.X = picked.X;
                empty.Y = picked.Y;
            }
            else
            {
                _vm.HelmertPairs.Add(picked);
            }
            ClearResult();
        }
    }

    private void OnRemoveHelmert(object? sender, RoutedEventArgs e)
    {
        // Passing null tells the view model to drop its alignment; the local fit is cleared too,
        // so Apply cannot bring it back.
        _vm?.ApplyHelmert(null);
        ClearResult();
    }

    private void OnApply(object? sender, RoutedEventArgs e)
    {
        if (_fitted is not null) _vm?.ApplyHelmert(_fitted);
        Close();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
