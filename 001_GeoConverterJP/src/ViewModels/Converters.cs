/*
 * Wraps domain values for Avalonia bindings. The choice and output-reference records expose a
 * Label and return it from ToString. HelmertPairRow holds a control-point pair as five editable
 * strings and converts it to and from Helmert2D.Pair, and Converters supplies a bool-to-brush
 * converter. A row is built with From, edited through its generated observable properties, and
 * turned back with ToPair, which parses each numeric cell on its own.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;

namespace GeoConverterJP.ViewModels;

/// <summary>
/// A labelled member of a combo-box choice list. The label is what the UI shows; the
/// @code Value@code is the underlying code.
/// </summary>
public sealed record Choice<T>(T Value, string Label)
{
    /// <summary>
    /// Any display that falls back on ToString shows the label instead of the record's generated
    /// text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// A member of the output reference combo, labelled with the reference's display name.
/// </summary>
public sealed record OutputRefItem(GeoConverterJP.Formats.CoordRef Ref)
{
    public string Label => Ref.DisplayName();
    public override string ToString() => Label;
}

/// <summary>
/// A Helmert 2D registry row, in the editor box's strings (numeric cells are parsed only when
/// converted back to a pair, keeping half-typed text). The numeric fields use InvariantCulture
/// so formatting and parsing do not depend on the machine locale.
/// </summary>
public sealed partial class HelmertPairRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The toolkit generates the properties Name, X, Y, XPublic and YPublic from these fields, and
    /// each raises a change notification when it is set.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string name = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string x = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string y = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string xPublic = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string yPublic = "";

    public static HelmertPairRow From(GeoConverterJP.Formats.Helmert2D.Pair p) => new()
    {
        Name = p.Name, X = Fmt(p.X), Y = Fmt(p.Y), XPublic = Fmt(p.XPublic), YPublic = Fmt(p.YPublic),
    };

    /// <summary>
    /// Name is copied unchanged, and each blank or unreadable cell becomes null on its own, so one
    /// bad cell does not stop the others from converting.
    /// </summary>
    public GeoConverterJP.Formats.Helmert2D.Pair ToPair() => new()
    {
        Name = Name, X = Parse(X), Y = Parse(Y), XPublic = Parse(XPublic), YPublic = Parse(YPublic),
    };

    /// <summary>
    /// The value is rounded to at most four decimals with trailing zeros dropped, so 12.34567 gives
    /// "12.3457" and 5.0 gives "5". This means From followed by ToPair keeps only four decimals,
    /// and a null value gives an empty cell.
    /// </summary>
    private static string Fmt(double? v) => v?.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Float style accepts a sign, a decimal point and an exponent but no thousands separator, so
    /// "1,5" yields null.
    /// </summary>
    private static double? Parse(string s) => double.TryParse(s.Trim(),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
        out var d) ? d : null;
}

public static class Converters
{
    /// Missing rows render in the theme's missing-value ink, all others in the normal text ink.
    /// The brush is looked up on every conversion, so it follows the current theme.
    public static readonly IValueConverter MissingBrush = new FuncValueConverter<bool, IBrush>(missing =>
        missing ? ThemeInk.Missing : ThemeInk.Text);
}
