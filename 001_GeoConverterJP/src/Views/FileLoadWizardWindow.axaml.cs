/*
 * Maps a bool to a brush: orange for missing entries and the theme's text brush otherwise.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using GeoConverterJP.Services;

namespace GeoConverterJP.Views;

public static class FcConverters
{
    private static readonly IBrush Orange = new SolidColorBrush(Color.Parse("#F08C1E"));

    /// <summary>
    /// True returns the one shared orange brush; false falls back to ThemeInk.Text.
    /// </summary>
    public static readonly IValueConverter MissingOrangeBrush =
        new FuncValueConverter<bool, IBrush>(m => m ? Orange : ThemeInk.Text);
}
