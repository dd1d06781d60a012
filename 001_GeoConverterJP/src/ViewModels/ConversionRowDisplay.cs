/*
 * Holds the display state for one converted coordinate row and turns a conversion result into
 * bindable text. The constructor stores the row number and reference and builds the header.
 * SetResult then fills the position and height texts from a result, or clears them when there is
 * none. The header's zone label depends on Result, so RefreshHeader runs after Result changes.
 * Derived properties rely on the NotifyPropertyChangedFor attributes to raise their change events.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using GeoConverterJP.Formats;

namespace GeoConverterJP.ViewModels;

/// <summary>各行の結果表示。</summary>
public sealed partial class ConversionRowDisplay : ObservableObject
{
    public static readonly IBrush Blue = new SolidColorBrush(Avalonia.Media.Color.Parse("#1E78DC"));
    public static readonly IBrush Red = new SolidColorBrush(Avalonia.Media.Color.Parse("#DC1E1E"));
    public static readonly IBrush Green = new SolidColorBrush(Avalonia.Media.Color.Parse("#1E963C"));

    /// <summary>
    /// Row feeds Accent, IconName, UseIcon and NumberText, so a change raises notifications for all
    /// four.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Accent)), NotifyPropertyChangedFor(nameof(IconName)),
     NotifyPropertyChangedFor(nameof(UseIcon)), NotifyPropertyChangedFor(nameof(NumberText))]
    private int row;

    [ObservableProperty]
    private CoordRef coordRef;

    [ObservableProperty]
    private MapCoordinate? result;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PendingText))]
    private bool hasResult;

    [ObservableProperty]
    private bool hasHeight;

    [ObservableProperty]
    private string datumName = "";

    [ObservableProperty]
    private string zoneLabel = "";

    [ObservableProperty]
    private string positionText = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PendingText))]
    private string errorText = "";

    [ObservableProperty]
    private string ellipsoidText = "";

    [ObservableProperty]
    private string geoidText = "";

    [ObservableProperty]
    private string orthometricText = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGap))]
    private string gapText = "";

    public ConversionRowDisplay(int row, CoordRef coordRef)
    {
        // Assigning the backing fields skips change notifications and OnCoordRefChanged during
        // construction, so RefreshHeader is called explicitly.
        this.row = row;
        this.coordRef = coordRef;
        RefreshHeader();
    }

    /// <summary>
    /// Recomputes the header using the current Result's zone, so a reference change keeps an
    /// already resolved zone.
    /// </summary>
    partial void OnCoordRefChanged(CoordRef value) => RefreshHeader();

    public string PendingText => ErrorText.Length > 0 ? $"変換できません: {ErrorText}" : "変換中...";

    public bool HasGap => GapText.Length > 0;

    /// <summary>
    /// Only rows 1 and 2 get distinct colours; every other value, including 0 or negatives, is
    /// green.
    /// </summary>
    public IBrush Accent => Row switch
    {
        1 => Blue, 2 => Red, _ => Green,
    };

    public bool UseIcon => Row is >= 1 and <= 9;

    /// <summary>
    /// Row 3 gives "mdi-numeric-3-circle"; row 12 falls back to the 9-plus icon.
    /// </summary>
    public string IconName => Row is >= 1 and <= 9 ? $"mdi-numeric-{Row}-circle" : "mdi-numeric-9-plus-circle";

    public string NumberText => Row.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>解決済みゾーン番号（ヘッダ表示用）。</summary>
    public int ResolvedZone => Result?.ZoneNumber ?? 0;

    public void RefreshHeader()
    {
        DatumName = CoordRef.Datum.DisplayName();
        ZoneLabel = ZoneLabelFor(CoordRef, ResolvedZone);
    }

    /// <summary>
    /// For the two auto kinds, a resolved zone of 0 means none is known yet, so the bare label is
    /// shown; Auto with zone 9 gives "Auto(9系)".
    /// </summary>
    public static string ZoneLabelFor(CoordRef r, int resolvedZone) => r.Zone.Kind switch
    {
        ZoneKind.Geographic => "地理",
        ZoneKind.Jp => $"{r.Zone.Number}系",
        ZoneKind.JpAuto => resolvedZone > 0 ? $"Auto({resolvedZone}系)" : "Auto",
        ZoneKind.Utm => $"UTM{r.Zone.Number}",
        ZoneKind.UtmAuto => resolvedZone > 0 ? $"UTM Auto({resolvedZone})" : "UTM Auto",
        _ => "地理",
    };

    /// <summary>結果セット（error指定でエラー表示）。</summary>
    public void SetResult(MapCoordinate? c, CoordinateFormat format, string? error = null)
    {
        // A non-null result always clears any earlier error, even if error is passed.
        ErrorText = c == null ? (error ?? "") : "";
        // Must be set before RefreshHeader, which reads ResolvedZone from Result.
        Result = c;
        HasResult = c != null;

        if (c == null)
        {
            PositionText = "";
            HasHeight = false;
            OrthometricText = GeoidText = EllipsoidText = "";
            RefreshHeader();   // ゾーンは保留表示
            return;
        }

        // A projected result missing X or Y falls through to latitude/longitude formatting when
        // HasPosition holds.
        if (c.Ref.IsProjected && c.X is { } ax && c.Y is { } ay)
            PositionText = CoordinateFormatter.FormatPlaneRectangular(ax, ay);
        else if (c.HasPosition)
            PositionText = CoordinateFormatter.Format(c.Latitude!.Value, c.Longitude!.Value, format);
        else
            PositionText = "---";

        if (c.Height is { } h)
        {
            HasHeight = true;
            if (c.GeoidHeight is { } g)
            {
                // Height is orthometric, so ellipsoidal height is h + g; h = 10 and g = 36.5 give
                // "46.50m", always with '.' as the decimal mark.
                EllipsoidText = string.Format(System.Globalization.CultureInfo.InvariantCulture, "楕円体高: {0:F2}m", h + g);
                GeoidText = string.Format(System.Globalization.CultureInfo.InvariantCulture, "ジオイド: {0:F2}m", g);
            }
            else
            {
                // Without a geoid height only the orthometric line is shown.
                GeoidText = EllipsoidText = "";
            }
            OrthometricText = string.Format(System.Globalization.CultureInfo.InvariantCulture, "標高: {0:F2}m", h);
        }
        else
        {
            HasHeight = false;
            OrthometricText = GeoidText = EllipsoidText = "";
        }
        RefreshHeader();
    }
}
