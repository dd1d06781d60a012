/*
 * Reads a DM survey file into point, line and polygon features. The first line is a header from
 * which the sheet origin is taken. After it, an element line opens a new feature, and the
 * coordinate lines that follow add X/Y pairs, each scaled by UnitMeters and offset by the origin.
 * FlushDmElement closes the open feature when the next element starts and once more at the end,
 * choosing the geometry from the shape digit. LastReadNote is reset for the calling thread at the
 * start of each Read.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace GeoConverterJP.Formats;

/// <summary>
/// DM(数値地形図データ)の読み込み(暫定実装)。
/// - 要素行は 分類コード(数字4桁) + 図形区分(数字1桁)。
/// - 座標行は数値の組だけから成る行。
/// - 座標値に単位(UnitMeters、既定 0.1 m)を掛け、図郭原点を加えて地物を生成する。
/// </summary>
public static class DmFormat
{
    /// <summary>直近の読み込みに関する注記(スレッドごと)。</summary>
    [ThreadStatic]
    public static string? LastReadNote;

    public const string DefaultReadNote =
        "DM は系番号を持ちません。入力座標系（系番号）と測地成果の世代を指定してください（第4巻 10 章）。DM の読み込みは暫定実装です";

    /// <summary>座標単位(m)。既定 0.1(暫定)。</summary>
    public static double UnitMeters = 0.1;

    /// <summary>
    /// Matches signed integers or decimals without exponents; NumberScan returns them in order of
    /// appearance.
    /// </summary>
    private static readonly Regex NumberRe =
        new(@"[-+]?\d+(?:\.\d+)?", RegexOptions.CultureInvariant);
    /// <summary>要素行: 分類コード(数字4桁) + 図形区分(数字1桁)。</summary>
    private static readonly Regex ElemRe =
        new(@"^[E ]?\s*(\d{4})\s*(\d)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Requires at least two whitespace-separated numbers at the start of the line.
    /// </summary>
    private static readonly Regex CoordRe =
        new(@"^\s*[-+]?\d+(?:\.\d+)?\s+[-+]?\d+(?:\.\d+)?", RegexOptions.CultureInvariant);

    /// <summary>文字列中の数値を順に取り出す。</summary>
    internal static List<double> NumberScan(string s) =>
        NumberRe.Matches(s).Select(m => SwiftDouble.Parse(m.Value)).Where(v => v.HasValue).Select(v => v!.Value).ToList();

    public static GeoFeatureSet Read(byte[] data)
    {
        LastReadNote = DefaultReadNote;
        var (text, enc) = TextEncodings.DecodeData(data);
        if (text == null)
            throw new GeoFileException(GeoFileErrorKind.DecodeFailed, "");
        // SplitLines always returns at least one line, so lines[0] exists; empty text gives an
        // empty header and the ParseFailed error below.
        var lines = SplitLines(text);

        string header = lines[0];
        if (header.Length == 0)
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "DM: 空のファイル");

        var set = new GeoFeatureSet { EncodingName = enc };

        double u = UnitMeters;                                  // 単位は読み込み開始時に一度だけ読み取る
        var sc = new System.Globalization.StringInfo(header);
        // Numbers are read only after the first 20 text elements of the header, or from the whole
        // header when it is shorter. The first two, times the unit, become the origin: numbers
        // 12345 and 678 with unit 0.1 give X = 1234.5 and Y = 67.8. With fewer than two numbers
        // the origin is 0, 0.
        var hData = NumberScan(sc.LengthInTextElements > 20 ? sc.SubstringByTextElements(20) : header);
        double geoX = (hData.Count >= 2) ? hData[0] * u : 0;
        double geoY = (hData.Count >= 2) ? hData[1] * u : 0;

        (string cat, string code, List<GeoPointRecord> pts, int n)? cur = null;   // (分類コード, 図形区分, 座標, 通し番号)
        // Every element line is numbered from 1, including elements later skipped, so feature
        // names can have gaps.
        int counter = 0;

        foreach (string line in lines.Skip(1))
        {
            string s = TrimWhitespaces(line);
            if (s.Length == 0) continue;

            // A line counts as coordinates when it starts with two numbers, holds an even count of
            // numbers, and every space-separated token parses as a number.
            bool isCoord = CoordRe.IsMatch(line)
                && NumberScan(line).Count is int n && n >= 2 && n % 2 == 0
                && TrimWhitespaces(s).Split(' ', StringSplitOptions.RemoveEmptyEntries).All(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out _));
            var em = ElemRe.Match(line);
            // Coordinate detection wins, so 1234 1 is read as a coordinate pair, while 12341 or
            // E1234 1 opens an element with classification code 1234 and shape digit 1.
            if (!isCoord && em is { Success: true })
            {
                FlushDmElement(ref cur, set);   // 前の地物を確定してから開く
                counter++;
                cur = (em.Groups[1].Value, em.Groups[2].Value,
                       new List<GeoPointRecord>(), counter);
                continue;
            }

            // Coordinate lines before the first element, and lines of neither kind, are ignored.
            if (cur != null && isCoord)
            {
                var nums = NumberScan(line);
                for (int k = 0; k + 1 < nums.Count; k += 2)
                    cur.Value.pts.Add(new GeoPointRecord { X = geoX + nums[k] * u, Y = geoY + nums[k + 1] * u });
            }
        }

        // Flushes the last open element, which no later element line would close.
        FlushDmElement(ref cur, set);

        set.Headers = new List<string> { "分類コード", "図形区分" };
        if (set.Features.Count == 0)
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "DM: 要素が見つかりませんでした（暫定実装。実データでの確認が要ります）");

        // The geometry summary is followed by the origin and unit used.
        set.Info = set.GeometrySummary +
            $"（DM 暫定: 図郭原点 X={SwiftDescription(geoX)} Y={SwiftDescription(geoY)}・単位 {SwiftDescription(u)} m）";
        return set;
    }

    /// <summary>
    /// DM の行分割(Swift の Character.isNewline と同じ改行文字で分割し、
    /// CRLF は 1 つの改行とする)。
    /// </summary>
    private static List<string> SplitLines(string text)
    {
        var lines = new List<string>();
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A CRLF pair counts as one break, and every other listed character, including a lone
            // CR, ends a line on its own; a trailing break leaves a final empty line, which Read
            // skips.
            if (c is '\n' || c is '\u000B' or '\u000C' or '\r' or '\u0085' or '\u2028' or '\u2029')
            {
                lines.Add(text[start..i]);
                // CRLF は 1 つの改行終端
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                start = i + 1;
            }
        }
        lines.Add(text[start..]);        // 末尾の残りを加える（常に 1 行以上返す）
        return lines;
    }

    /// <summary>タブと空白区切り文字(Unicode の SpaceSeparator)でのトリム。</summary>
    private static string TrimWhitespaces(string s)
    {
        // Only tabs and space-separator characters, including the full-width space, are trimmed;
        // other control characters stay.
        static bool Ws(char c) => c == '\t' || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.SpaceSeparator;
        int a = 0, b = s.Length;
        while (a < b && Ws(s[a])) a++;
        while (b > a && Ws(s[b - 1])) b--;
        return s[a..b];
    }

    /// <summary>Swift の String(Double) と同じ最小桁表現にする（小数 .0 の付与・指数表記形式）。</summary>
    private static string SwiftDescription(double d)
    {
        var inv = CultureInfo.InvariantCulture;
        // Integral values below 1e16 print with a trailing .0, so 12 gives 12.0.
        if (d == Math.Floor(d) && Math.Abs(d) < 1e16)
            return ((long)d).ToString(inv) + ".0";
        // Otherwise the round-trip form is used with its exponent rewritten: 1E-05 becomes 1e-05
        // and 1E+20 becomes 1e+20, always with at least two exponent digits.
        string s = d.ToString("R", inv);
        int i = s.IndexOf('E');
        if (i < 0) return s;
        string mant = s[..i], exp = s[(i + 1)..];
        char sign = exp[0] == '-' ? '-' : '+';
        string digits = exp.TrimStart('+', '-').TrimStart('0');
        if (digits.Length < 2) digits = digits.PadLeft(2, '0');
        return mant + "e" + sign + digits;
    }

    /// <summary>進行中の DM 要素を確定して追加する。</summary>
    private static void FlushDmElement(
        ref (string cat, string code, List<GeoPointRecord> pts, int n)? cur,
        GeoFeatureSet set)
    {
        if (cur == null) return;
        var (cat, code, pts, n) = cur.Value;
        // Clearing cur here means a second flush without a new element adds nothing.
        cur = null;
        var points = pts.ToList();
        var attrs = new Dictionary<string, string> { ["分類コード"] = cat, ["図形区分"] = code };
        string idx = n.ToString(CultureInfo.InvariantCulture);

        // Shape digit 1 keeps only the first point, and that point carries its own copy of the
        // attributes.
        if (code == "1" && points.Count > 0)
        {
            var p = points[0] with { Name = cat + "-" + idx, Attributes = new Dictionary<string, string>(attrs) };
            set.Features.Add(new GeoFeatureRecord(Geometry<GeoPointRecord>.Point(p), p.Name, attrs, cat));
        }
        else if (code == "3" && points.Count >= 3)
        {
            // 始点と終点が同じなら終点を除く
            if (points[0].X == points[^1].X && points[0].Y == points[^1].Y) points.RemoveAt(points.Count - 1);
            // A ring given with its start repeated at the end stores that vertex only once.
            set.Features.Add(new GeoFeatureRecord(Geometry<GeoPointRecord>.Polygon(points), cat + "-" + idx, attrs, cat));
        }
        else if (points.Count >= 2)
        {
            // Every other shape digit, and digit 3 with only two points, becomes a line when it
            // has at least two points.
            set.Features.Add(new GeoFeatureRecord(Geometry<GeoPointRecord>.Line(points), cat + "-" + idx, attrs, cat));
        }
        else
        {
            // Elements with too few points for their geometry, including digit 1 with no points,
            // are only counted.
            set.SkippedCount++;
        }
    }
}
