/*
 * Exposes the Japanese fonts as shared FontFamily instances, built once from the system font names
 * (Noto Sans CJK JP through fontconfig; a missing family falls back to the default font).
 */
using Avalonia.Media;

namespace GeoConverterJP.Services;

/// <summary>
/// アプリ全体で使う日本語フォント（OS の Noto Sans CJK JP）。
/// </summary>
public static class AppFonts
{
    public const string JaName   = "Noto Sans CJK JP";
    /// <summary>
    /// Comma-separated fallbacks: Noto Sans CJK JP fills glyphs the mono face lacks.
    /// </summary>
    public const string MonoName = "Noto Sans Mono CJK JP, Noto Sans CJK JP";

    public static readonly FontFamily Ja   = new(JaName);
    public static readonly FontFamily Mono = new(MonoName);
}
