/*
 * Supplies three shared text brushes whose colours follow the application's light or dark theme.
 * The first read of any brush creates all three and, once an Application exists, subscribes to its
 * theme-change event; after that only their Color values change.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;

namespace GeoConverterJP.Services;

/// <summary>
/// 地図に重ねる注記の文字色。明るいテーマと暗いテーマで色を切り替える。
/// </summary>
public static class ThemeInk
{
    private static SolidColorBrush? _text;
    private static SolidColorBrush? _warn;
    private static SolidColorBrush? _missing;
    private static Application? _hooked;

    /// <summary>
    /// With no Application yet this is false, so the light colours apply.
    /// </summary>
    public static bool IsDark => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    public static IBrush Text
    {
        get
        {
            Ensure();
            return _text!;
        }
    }

    public static IBrush Warn
    {
        get
        {
            Ensure();
            return _warn!;
        }
    }

    // 見つからなかったことを示す色。
    public static IBrush Missing
    {
        get
        {
            Ensure();
            return _missing!;
        }
    }

    private static readonly Color LightText = Color.Parse("#111111");
    private static readonly Color DarkText = Color.Parse("#F2F2F2");

    private static readonly Color LightWarn = Color.Parse("#9A6B18");
    private static readonly Color DarkWarn = Color.Parse("#E0B060");

    private static readonly Color LightMissing = Colors.DarkRed;
    private static readonly Color DarkMissing = Color.Parse("#FF6060");

    // ブラシは一度だけ作り、アプリのテーマ切替に追随させる。
    private static void Ensure()
    {
        if (_text is null)
        {
            _text = new SolidColorBrush();
            _warn = new SolidColorBrush();
            _missing = new SolidColorBrush();
            Apply();
        }
        // Brushes can be created before an Application exists; the subscription is then retried on
        // each later read until Application.Current is set, and it happens only once.
        if (_hooked is null && Application.Current is { } app)
        {
            _hooked = app;
            app.ActualThemeVariantChanged += (_, _) => Apply();
            Apply();
        }
    }

    private static void Apply()
    {
        var d = IsDark;
        // The same brush instances are updated in place, so controls already holding them pick up
        // the new colour.
        _text!.Color = d ? DarkText : LightText;
        _warn!.Color = d ? DarkWarn : LightWarn;
        _missing!.Color = d ? DarkMissing : LightMissing;
    }
}
