/*
 * Exposes bundled Japanese fonts as shared FontFamily instances, built once from avares resource
 * URIs.
 */
using Avalonia.Media;

namespace GeoConverterJP.Services;

/// <summary>
/// アプリ全体で使う日本語フォント（同梱 Noto Sans JP）。
/// </summary>
public static class AppFonts
{
    public const string JaName   = "avares://GeoConverterJP/Assets/Fonts#Noto Sans JP";
    /// <summary>
    /// Comma-separated fallbacks: Noto Sans JP fills glyphs the mono face lacks.
    /// </summary>
    public const string MonoName = "avares://GeoConverterJP/Assets/Fonts#Noto Sans Mono CJK JP, avares://GeoConverterJP/Assets/Fonts#Noto Sans JP";

    public static readonly FontFamily Ja   = new(JaName);
    public static readonly FontFamily Mono = new(MonoName);
}
