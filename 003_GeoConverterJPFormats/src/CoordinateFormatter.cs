/*
 * Formats latitude/longitude pairs as text in three styles (decimal degrees, degrees and decimal
 * minutes, degrees-minutes-seconds) and parses typed input back to decimal degrees. Display
 * methods pass each value to a per-style formatter, which adds an N/S/E/W letter from the sign.
 * The map variant prints magnitudes only. The DMS and map-DMS paths share Split to break an
 * absolute value, rounded to a thousandth of a second first, into whole degrees, whole minutes
 * and fractional seconds, so minutes and seconds never reach 60. All numbers use
 * invariant culture so the decimal separator is always a period. No state is kept between calls.
 */
using System.Globalization;

namespace GeoConverterJP.Formats;

/// <summary>
/// 座標フォーマッタ(port of CoordinateFormatter.swift)。
/// 3 フォーマットのラウンド/相互変換と入力パーサ。成果はすべて静的メソッド。
/// </summary>
public static class CoordinateFormatter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Only the exact strings "DD" and "DM" are recognised; anything else, including lowercase or
    /// empty text, falls back to DMS.
    /// </summary>
    public static CoordinateFormat ParseFormat(string rawValue) => rawValue switch
    {
        "DD" => CoordinateFormat.Dd,
        "DM" => CoordinateFormat.Dm,
        _ => CoordinateFormat.Dms, // default DMS
    };

    /// <summary>
    /// Inverse of ParseFormat, so a stored format string survives a round trip.
    /// </summary>
    public static string RawValue(CoordinateFormat f) => f switch
    {
        CoordinateFormat.Dd => "DD",
        CoordinateFormat.Dm => "DM",
        _ => "DMS",
    };

    #region Single-value conversions

    /// <summary>
    /// Zero counts as positive, so 0.0 gets "N" or "E".
    /// </summary>
    private static string Direction(double degrees, bool isLatitude) =>
        isLatitude ? (degrees >= 0 ? "N" : "S") : (degrees >= 0 ? "E" : "W");

    /// <summary>
    /// The sign is carried only by the direction letter, because Split works on the absolute value;
    /// for example -35.675 gives 35°40'30.000"S.
    /// </summary>
    public static string ToDms(double degrees, bool isLatitude)
    {
        var (d, m, s) = Split(degrees);
        return string.Format(Inv, "{0}°{1}'{2:F3}\"{3}", d, m, s, Direction(degrees, isLatitude));
    }

    public static string ToDd(double degrees, bool isLatitude)
    {
        // Seven decimals of a degree is roughly centimetre-level on the ground.
        return string.Format(Inv, "{0:F7}°{1}", Math.Abs(degrees), Direction(degrees, isLatitude));
    }

    /// <summary>
    /// Truncation to int drops the fraction toward zero after Math.Abs, so 139.5 gives d=139 and
    /// min=30.000.
    /// </summary>
    public static string ToDm(double degrees, bool isLatitude)
    {
        var a = Math.Abs(degrees);
        int d = (int)a;
        var min = (a - d) * 60;
        return string.Format(Inv, "{0}°{1:F3}'{2}", d, min, Direction(degrees, isLatitude));
    }

    /// <summary>UI 表示用フォーマット(N/S/E/W 付き)。Swift 名は `format`。</summary>
    public static string Format(double latitude, double longitude, CoordinateFormat format)
    {
        return format switch
        {
            CoordinateFormat.Dd => $"{ToDd(latitude, true)}, {ToDd(longitude, false)}",
            CoordinateFormat.Dm => $"{ToDm(latitude, true)}, {ToDm(longitude, false)}",
            _ => $"{ToDms(latitude, true)}, {ToDms(longitude, false)}",
        };
    }

    /// <summary>地図 JS boundary 用 (N/S/E/W を含まない数値のみフォーマット)。</summary>
    public static string FormatForMap(double latitude, double longitude, CoordinateFormat format)
    {
        // The sign is dropped in every branch, so southern and western values print the same as
        // their mirror points.
        switch (format)
        {
            case CoordinateFormat.Dd:
                return string.Format(Inv, "{0:F8} {1:F8}",
                    Math.Abs(latitude), Math.Abs(longitude));

            case CoordinateFormat.Dm:
            {
                var latAbs = Math.Abs(latitude);
                var lonAbs = Math.Abs(longitude);
                var latDeg = (int)latAbs;
                var lonDeg = (int)lonAbs;
                var latMin = (latAbs - latDeg) * 60;
                var lonMin = (lonAbs - lonDeg) * 60;
                return string.Format(Inv, "{0}°{1:F3}' {2}°{3:F3}'",
                    latDeg, latMin, lonDeg, lonMin);
            }

            // Two decimals of seconds here, not three as in ToDms.
            default: // DMS
            {
                var (latD, latM, latS) = Split(latitude);
                var (lonD, lonM, lonS) = Split(longitude);
                return string.Format(Inv, "{0}°{1}'{2:F2}\" {3}°{4}'{5:F2}\"",
                    latD, latM, latS, lonD, lonM, lonS);
            }
        }
    }

    public static string FormatHeight(double? height, string unit = "m")
    {
        // A null height prints as "---" rather than a number with the unit.
        return height is double h ? $"{h.ToString("F2", Inv)}{unit}" : "---";
    }

    public static string FormatPlaneRectangular(double? x, double? y)
    {
        // If either coordinate is missing the whole pair prints as "---".
        if (x is not double xv || y is not double yv) return "---";
        return string.Format(Inv, "X={0:F2}m, Y={1:F2}m", xv, yv);
    }

    #endregion

    #region Input parsers

    /// <summary>
    /// 10 進度は単一値としてパース。DMS は最大 3 値(度分秒)の和として。
    /// </summary>
    public static double? ParseDms(string input)
    {
        // Degree, minute, second and colon marks all act as separators, so "35°40'30\"",
        // "35:40:30" and "35 40 30" tokenise the same way.
        var tokens = input.Split(new[] { ' ', ':', '°', '\'', '"' }, StringSplitOptions.RemoveEmptyEntries);
        var values = new List<double>(3);
        foreach (var t in tokens)
        {
            // Tokens that are not numbers, such as a trailing hemisphere letter, are skipped
            // instead of failing the parse.
            if (double.TryParse(t.Trim(), NumberStyles.Float, Inv, out var v) && !double.IsNaN(v))
                values.Add(v);
        }

        // Values past the third are ignored; "35 40 30" gives 35 + 40/60 + 30/3600 = 35.675.
        if (values.Count == 0) return null;
        var deg = values[0];
        var min = values.Count > 1 ? values[1] : 0;
        var sec = values.Count > 2 ? values[2] : 0;
        return deg + min / 60 + sec / 3600;
    }

    #endregion

    #region Private helpers

    /// <summary>
    /// Worked through with 35.675: total=128430000 thousandths of a second, d=35, m=40, s=30.0;
    /// 141.35 gives d=141, m=21, s=0.0 rather than 20'60.000". The result is always non-negative.
    /// </summary>
    private static (int d, int m, double s) Split(double degrees)
    {
        long total = (long)Math.Round(Math.Abs(degrees) * 3600 * 1000, MidpointRounding.AwayFromZero);
        int d = (int)(total / 3600000);
        int m = (int)(total / 60000 % 60);
        var s = total % 60000 / 1000.0;
        return (d, m, s);
    }

    #endregion
}
