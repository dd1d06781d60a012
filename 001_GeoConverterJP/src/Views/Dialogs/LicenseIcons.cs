/*
 * Sizes a license badge image and keeps its source set to the PNG for the app's current light or
 * dark theme, reloading on each theme change while attached; bitmaps are shared through a static
 * cache.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace GeoConverterJP.Views.Dialogs;

/// <summary>
/// Loads the license icon glyphs (one PNG per name, per theme).
/// </summary>
internal static class LicenseIcons
{
    public const double Size = 22;
    private static readonly Dictionary<string, Bitmap> Cache = [];

    public static void Apply(Avalonia.Controls.Image image, string name)
    {
        image.Width = Size;
        image.Height = Size;
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);

        // Shaped as an event handler, so the same method can be added on attach and removed on
        // detach.
        void ApplyFor(object? sender, EventArgs e)
            => image.Source = Load(name, Application.Current?.ActualThemeVariant == ThemeVariant.Dark);

        ApplyFor(null, EventArgs.Empty);
        image.AttachedToVisualTree += (_, _) =>
        {
            // Re-applies, since the theme may have changed while the image was detached.
            ApplyFor(null, EventArgs.Empty);
            if (Application.Current is { } app)
                app.ActualThemeVariantChanged += ApplyFor;
        };
        image.DetachedFromVisualTree += (_, _) =>
        {
            if (Application.Current is { } app)
                app.ActualThemeVariantChanged -= ApplyFor;
        };
    }

    private static Bitmap Load(string name, bool dark)
    {
        // For name "by" in dark theme, the key "dark/by" loads Assets/LicenseIcons/dark/by.png.
        var key = (dark ? "dark/" : "light/") + name;
        if (!Cache.TryGetValue(key, out var bmp))
        {
            // Entries are never removed, so each asset is opened at most once.
            Cache[key] = bmp = new Bitmap(AssetLoader.Open(
                new Uri($"avares://GeoConverterJP/Assets/LicenseIcons/{key}.png")));
        }
        return bmp;
    }
}
