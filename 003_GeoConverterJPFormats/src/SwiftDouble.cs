/*
 * Converts text to a double under stricter rules than double.TryParse alone. Surrounding
 * whitespace is rejected, and inf, infinity and nan in any case give the special values. Text with
 * a 0x prefix goes through ParseHex, and everything else uses invariant-culture float parsing.
 */
using System.Globalization;

namespace GeoConverterJP.Formats;

/// <summary>
/// Swift の <c>Double(String)</c> に倣った数値パーサー。inf/nan・16 進浮動小数点を受け付け、
/// 前後に空白がある文字列は拒否する。
/// </summary>
public static class SwiftDouble
{
    /// <summary>
    /// 文字列を浮動小数点数として解析する。解釈できなければ null。
    /// </summary>
    public static double? Parse(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // 先頭/末尾に空白があれば null とする
        if (char.IsWhiteSpace(s[0]) || char.IsWhiteSpace(s[^1])) return null;
        // Lower-casing makes the special words and the 0x prefix case-insensitive, while the
        // original string is what reaches TryParse.
        string t = s.ToLowerInvariant();
        switch (t)
        {
            case "inf" or "+inf" or "infinity" or "+infinity": return double.PositiveInfinity;
            case "-inf" or "-infinity": return double.NegativeInfinity;
            case "nan" or "+nan" or "-nan": return double.NaN;
        }
        if (t.StartsWith("0x") || t.StartsWith("-0x") || t.StartsWith("+0x")) return ParseHex(t);
        return double.TryParse(s, NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v) ? v : null;
    }

    /// <summary>16 進浮動小数点 [+-]0x&lt;digits&gt;[.&lt;digits&gt;][p[+-]&lt;digits&gt;] を解析する(指数は 2 の冪)。</summary>
    private static double? ParseHex(string t)
    {
        bool negative = t[0] == '-';
        // The leading sign and the 0x are stripped; the mantissa is split at the point, and the
        // exponent follows p, defaulting to 0.
        string body = t.TrimStart('+', '-')[2..];
        int p = body.IndexOf('p');
        string mant = p >= 0 ? body[..p] : body;
        string expPart = p >= 0 ? body[(p + 1)..] : "0";
        int dot = mant.IndexOf('.');
        string intPart = dot >= 0 ? mant[..dot] : mant;
        string fracPart = dot >= 0 ? mant[(dot + 1)..] : "";
        // A bare 0x or 0x. has no digits and fails.
        if (intPart.Length == 0 && fracPart.Length == 0) return null;
        double value = 0;
        foreach (char c in intPart)
        {
            if (!Uri.IsHexDigit(c)) return null;
            value = value * 16 + Convert.ToInt32(c.ToString(), 16);
        }
        double scale = 1.0 / 16.0;
        foreach (char c in fracPart)
        {
            if (!Uri.IsHexDigit(c)) return null;
            value += Convert.ToInt32(c.ToString(), 16) * scale;
            scale /= 16.0;
        }
        if (!int.TryParse(expPart, out int e)) return null;
        // Example 0x1.8p1: integer part 1 plus fraction 8/16 = 0.5 gives 1.5, and times 2^1 gives
        // 3.
        value *= Math.Pow(2.0, e);
        return negative ? -value : value;
    }
}
