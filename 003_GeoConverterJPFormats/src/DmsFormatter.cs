/*
 * Converts between decimal degrees and several degree-minute-second notations. A bare number is
 * classified by its integer digit count: six or more digits mean DDDMMSS.ssss, four or five mean
 * DDDMM.mmmm, and three or fewer mean decimal degrees. Any other text is split on separators.
 * DetectFormat and Parse share this rule through IntegerDigits, and Format rounds to one fixed
 * unit before splitting so minutes and seconds never reach 60.
 */
using System.Globalization;

namespace GeoConverterJP.Formats;

/// <summary>
/// 度分秒と 10 進度の相互変換(Swift DmsFormatter 移植)。
/// </summary>
public static class DmsFormatter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// 入力文字列から度分秒の書式を推定する。
    /// </summary>
    public static DmsSubFormat DetectFormat(string input)
    {
        string t = CsvParser.TrimWhitespaces(input);
        // 数値として解釈できる場合は整数部の桁数で判定
        var num = SwiftDouble.Parse(t);
        // Three or fewer integer digits fall through; without °, ' or " the result is Space, so
        // 35.5 is reported as Space.
        if (num is double v)
        {
            if (IntegerDigits(t) is int nd)
            {
                if (nd >= 6) return DmsSubFormat.Compact;       // DDDMMSS.ssss
                if (nd >= 4) return DmsSubFormat.DegMin;        // DDDMM.mmmm(NMEA)
            }
        }
        if (t.Contains('°') || t.Contains('\'') || t.Contains('"')) return DmsSubFormat.Symbol;
        return DmsSubFormat.Space;
    }

    /// <summary>符号を除いた整数部の桁数を返す(ASCII 数字と小数点のみで構成されない場合は null)。</summary>
    public static int? IntegerDigits(string trimmed)
    {
        var span = trimmed.AsSpan();
        if (span.Length > 0)
        {
            if (span[0] == '-' || span[0] == '+') span = span[1..];
        }
        string t = span.ToString();
        string[] parts = t.Split('.', 2);
        if (parts.Length > 2) return null;
        // Digits are counted before the point after one optional sign: -35.5 gives 2, .5 gives 0,
        // and 1e5 or inf give null because of their letters.
        if (!t.Any(c => char.IsAsciiDigit(c))) return null;
        if (!parts.All(p => p.All(char.IsAsciiDigit))) return null;
        return parts[0].Length;
    }

    /// <summary>度分秒を 10 進度へ変換する(解釈できない形式は null)。</summary>
    public static double? Parse(string input)
    {
        string t = CsvParser.TrimWhitespaces(input);

        // 単一の数値: 整数部の桁数で書式を判定する
        var inputNum = SwiftDouble.Parse(t);
        if (inputNum is double v)
        {
            // Inputs such as inf, nan and exponent forms like 1e5 parse as numbers but are
            // rejected here rather than read as separated text.
            if (!double.IsFinite(v)) return null;
            if (IntegerDigits(t) is not int preNum) return null;
            if (preNum > 7) return null;
            bool preNegative = t.StartsWith('-');
            double pu = Math.Abs(v);
            if (preNum is >= 4 and <= 5)                 // DDDMM.mmmm・NMEA
            {
                // Example 13945.5: 139 degrees and 45.5 minutes give 139.758333.
                long preDeg = (long)pu / 100;
                double preMin = pu - preDeg * 100;
                if (preMin >= 60) return null;
                double preDec = preDeg + preMin / 60;
                return preNegative ? -preDec : preDec;
            }
            if (preNum >= 6)                             // DDDMMSS.ssss
            {
                // Example 1394530.25: seconds 30.25, minutes 45 and degrees 139 give 139.7584028;
                // minutes or seconds of 60 or more fail.
                long pu2 = (long)pu;
                double pSec = pu2 % 100 + (pu - pu2);
                long pMin = (pu2 / 100) % 100;
                long pDeg = pu2 / 10000;
                if (pMin >= 60 || pSec >= 60) return null;
                double pDec = pDeg + pMin / 60.0 + pSec / 3600.0;
                return preNegative ? -pDec : pDec;
            }
            // 整数部 3 桁以下は 10 進度として扱う
            if (Math.Abs(v) > 180) return null;
            return v;
        }

        bool negative = false;
        string body = t;
        if (body.StartsWith('-')) { negative = true; body = body[1..]; }
        else if (body.StartsWith('+')) { body = body[1..]; }

        // Parts may be split by spaces, colons, ASCII marks or prime symbols: 35°40'12.5" gives
        // 35, 40 and 12.5, and 35 30 gives 35.5. A sign is allowed only before the whole value.
        var parts = body.Split(new[] { ' ', ':', '°', '\'', '"', '′', '″' })
                        .Select(CsvParser.TrimWhitespaces).Where(p => p.Length > 0).ToList();
        var nums = parts.Select(SwiftDouble.Parse).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // Two or three parts are needed, and all must be numeric, finite and non-negative.
        if (parts.Count is < 2 or > 3 || nums.Count != parts.Count ||
            !nums.All(v => double.IsFinite(v) && v >= 0))
            return null;

        double sec = nums.Count > 2 ? nums[2] : 0;
        if (nums[1] >= 60 || sec >= 60) return null;             // 分秒が 60 以上は解釈不能

        double dec = nums[0] + nums[1] / 60 + sec / 3600;
        return negative ? -dec : dec;
    }

    /// <summary>10 進度を指定の書式へ変換する。</summary>
    public static string Format(double decimalDegrees, DmsSubFormat subFormat)
    {
        string sign = decimalDegrees < 0 ? "-" : "";
        double abs = Math.Abs(decimalDegrees);

        if (subFormat == DmsSubFormat.DegMin)
        {
            // 丸めてから分割し、60 分への繰り上がりを防ぐ
            long mmTotal = (long)Math.Round(abs * 60 * 10000, MidpointRounding.AwayFromZero);   // 10000 分の 1
            // Example 139.758333: 83854999.8 ten-thousandths of a minute rounds to 83855000,
            // giving 139 degrees and 45.5 minutes, printed as 13945.5000. A value just under a
            // whole degree rounds up to the next degree with 00.0000 minutes.
            long dd = mmTotal / (60 * 10000);
            double mm = (mmTotal % (60 * 10000)) / 10000.0;
            string s = dd.ToString("00", Inv) + mm.ToString("00.0000", Inv);   // 分の小数4桁
            return mmTotal == 0 ? s : sign + s;
        }

        // Everything is counted in thousandths of a second: 139.7584028 gives 503130250, which
        // splits into 139 degrees, 45 minutes and 30.250 seconds, so Compact prints 1394530.250.
        long total = (long)Math.Round(abs * 3600 * 1000, MidpointRounding.AwayFromZero); // 1000 分の 1 秒
        long d = total / 3600000;
        long mi = (total / 60000) % 60;
        double s2 = (total % 60000) / 1000.0;

        // Degrees are padded to two digits in Compact and left unpadded in the separated forms; an
        // unknown format gives an empty body.
        string body = subFormat switch
        {
            DmsSubFormat.Compact =>
                d.ToString("00", Inv) + mi.ToString("00", Inv) + s2.ToString("00.000", Inv),
            DmsSubFormat.Space =>
                d.ToString(Inv) + " " + mi.ToString("00", Inv) + " " + s2.ToString("00.000", Inv),
            DmsSubFormat.Symbol =>
                d.ToString(Inv) + "°" + mi.ToString("00", Inv) + "'" + s2.ToString("00.000", Inv) + "\"",
            _ => "",
        };
        return total == 0 ? body : sign + body;          // 「-0.00」系を避ける
    }

    /// <summary>
    /// Throws for any value outside the four defined formats.
    /// </summary>
    public static string Description(DmsSubFormat f) => f switch
    {
        DmsSubFormat.Compact => "コンパクト(DDDMMSS.ssss)",
        DmsSubFormat.Space => "スペース区切り(DDD MM SS.ss)",
        DmsSubFormat.Symbol => "記号区切り(DDD°MM'SS.sss)",
        DmsSubFormat.DegMin => "度分(DDDMM.mmmm・NMEA)",
        _ => throw new ArgumentOutOfRangeException(nameof(f)),
    };
}
