/*
 * Rewrites the coordinate numbers in UTF-8 LandXML text while copying every other character
 * unchanged. MakePlan decodes the bytes and records where each coordinate number sits in the text.
 * Each token is linked to a deduplicated source point and tagged as X, Y or Z. The caller converts
 * Plan.Points and passes the results, in the same order, to Apply. Apply splices the new numbers
 * into the original text, using NumberText for formatting, and rewrites the first CoordinateSystem
 * tag.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GeoConverterJP.Formats;

/// <summary>
/// LandXML の座標要素（CgPoint/Start/End/Center/PI/PntList2D/3D）に含まれる
/// 数値トークンだけを変換後の座標で差し替え、それ以外の元テキストはそのまま保持する。
///
/// 同じ数値列を持つ座標は 1 点にまとめ、Key で参照する。
/// CoordinateSystem タグの name/horizontalDatum/epsgCode 属性も差し替える。
/// </summary>
public static class LandXmlPassthrough
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary> 差し替え候補の 1 数値トークン（元テキスト範囲 + 点参照）。 </summary>
    public readonly record struct Token(int Start, int Length, int Key, int Role);

    public sealed class Plan
    {
        public string Text { get; init; } = "";
        public List<Token> Tokens { get; } = [];
        /// <summary> Key 参照する重複排除済みソース座標。 </summary>
        public List<(double X, double Y, double? Z)> Points { get; } = [];
        public int ElementCount { get; set; }
    }

    /// <summary>
    /// Matches only elements whose body has no child markup, so these matches never overlap each
    /// other or the list matches.
    /// </summary>
    private static readonly Regex PointElement = new(
        @"<(CgPoint|Start|End|Center|PI)\b([^>]*)>([^<]*)</\1>",
        RegexOptions.CultureInvariant);
    private static readonly Regex ListElement = new(
        @"<(PntList2D|PntList3D)\b([^>]*)>([^<]*)</\1>",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// 座標テキスト中の数値トークン。
    /// </summary>
    private static readonly Regex Number = new(
        @"[-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?",
        RegexOptions.CultureInvariant);
    private static readonly Regex CoordinateSystemTag = new(
        @"<CoordinateSystem\b([^>]*?)(/?)>", RegexOptions.CultureInvariant);

    public static Plan? MakePlan(byte[] data)
    {
        string text;
        try
        {
            text = TextEncodings.Utf8NoBom.GetString(data);
        }
        catch (DecoderFallbackException)
        {
            // Text that cannot be decoded yields no plan at all, rather than a partial one.
            return null;
        }

        var plan = new Plan { Text = text };
        var keyOf = new Dictionary<string, int>();

        foreach (Match element in PointElement.Matches(text))
        {
            var numbers = NumbersIn(text, element.Groups[3]);
            // Elements with fewer than two numbers are skipped. Only the first three numbers are
            // used, and any further numbers stay as they are.
            if (numbers.Count >= 2)
            {
                plan.ElementCount++;
                AddPoint(numbers, 0, Math.Min(numbers.Count, 3));
            }
        }

        foreach (Match element in ListElement.Matches(text))
        {
            var stride = element.Groups[1].Value == "PntList3D" ? 3 : 2;
            var numbers = NumbersIn(text, element.Groups[3]);
            // Counted even when the list holds no numbers. A trailing group shorter than the
            // stride gets no tokens and is left unchanged.
            plan.ElementCount++;
            for (var start = 0; start + stride <= numbers.Count; start += stride)
                AddPoint(numbers, start, stride);
        }

        return plan;

        static List<Match> NumbersIn(string text, Group body)
        {
            var numbers = new List<Match>();
            // The start and length arguments keep matching inside the element body.
            for (var match = Number.Match(text, body.Index, body.Length); match.Success;
                match = match.NextMatch())
                numbers.Add(match);
            return numbers;
        }

        void AddPoint(List<Match> numbers, int start, int count)
        {
            var values = new string[count];
            for (var i = 0; i < count; i++)
                values[i] = numbers[start + i].Value;

            // If X or Y fails to parse, no tokens are added, so those numbers pass through
            // unchanged.
            if (SwiftDouble.Parse(values[0]) is not { } x
                || SwiftDouble.Parse(values[1]) is not { } y)
                return;
            double? z = count > 2 ? SwiftDouble.Parse(values[2]) : null;

            // The key uses the original spellings, so "1.0|2" and "1.00|2" become separate points.
            var key = string.Join("|", values);
            if (!keyOf.TryGetValue(key, out var index))
            {
                index = plan.Points.Count;
                plan.Points.Add((x, y, z));
                keyOf[key] = index;
            }

            for (var i = 0; i < count; i++)
                plan.Tokens.Add(new Token(numbers[start + i].Index, numbers[start + i].Length, index, i));
        }
    }

    /// <returns>output bytes, 置換数, 無置換数</returns>
    public static (byte[] Bytes, int Repl, int Miss) Apply(
        Plan plan,
        IReadOnlyList<(double X, double Y, double? Z)?> converted,
        (string? Name, string? Datum, int? EpsgCode) coordinateSystem)
    {
        var source = plan.Text;
        var result = new StringBuilder(source.Length + 64);
        var pos = 0;
        var repl = new HashSet<int>();
        var miss = new HashSet<int>();

        // Tokens are sorted because point elements were collected before list elements, and
        // copying the gaps needs ascending, non-overlapping ranges.
        foreach (var token in plan.Tokens.OrderBy(t => t.Start))
        {
            result.Append(source, pos, token.Start - pos);
            var original = source.Substring(token.Start, token.Length);
            var output = original;
            // A point missing from converted, or null, keeps its text and counts as a miss. Repl
            // and miss count distinct keys, not tokens.
            if (token.Key < converted.Count
                && converted[token.Key] is { } point)
            {
                if ((token.Role == 0 ? point.X
                    : token.Role == 1 ? point.Y
                    : point.Z) is { } value)
                {
                    // A null component, such as an unparsed Z, keeps its original text, yet the
                    // key still counts as replaced.
                    output = NumberText(value, original);
                }
                repl.Add(token.Key);
            }
            else
            {
                miss.Add(token.Key);
            }
            result.Append(output);
            pos = token.Start + token.Length;
        }
        result.Append(source, pos, source.Length - pos);

        var text = result.ToString();
        var tag = CoordinateSystemTag.Match(text);
        if (tag.Success)
        {
            var attrs = tag.Groups[1].Value;
            SetAttribute("name", coordinateSystem.Name);
            SetAttribute("horizontalDatum", coordinateSystem.Datum);
            SetAttribute("epsgCode",
                coordinateSystem.EpsgCode?.ToString(CultureInfo.InvariantCulture));
            // Group 2 keeps the self-closing slash, if there was one.
            var rebuilt = "<CoordinateSystem" + attrs + tag.Groups[2].Value + ">";
            text = text[..tag.Index] + rebuilt + text[(tag.Index + tag.Length)..];

            void SetAttribute(string key, string? value)
            {
                // Drops any existing double-quoted attribute with this name. A null value
                // therefore removes the attribute instead of keeping the old one.
                attrs = Regex.Replace(attrs, @"\s" + key + @"=""[^""]*""", "");
                if (value != null) attrs += $@" {key}=""{value}""";
            }
        }

        // GetBytes adds no byte-order mark.
        return (Encoding.UTF8.GetBytes(text), repl.Count, miss.Count);
    }

    /// <summary>
    /// 元の小数桁を保持する（3～10 桁に調整）。元の桁数が 3 未満なら末尾 0 を
    /// 元の桁数まで除去する。"-0" は "0" にする。
    /// </summary>
    public static string NumberText(double v, string original)
    {
        var decimals = 0;
        var dot = original.IndexOf('.');
        if (dot >= 0)
        {
            var index = dot + 1;
            while (index < original.Length && char.IsNumber(original[index])) index++;
            // Counts the digits right after the dot. For "12.50" this gives 2, and a number with
            // no dot gives 0.
            decimals = index - dot - 1;
        }
        var digits = Math.Min(Math.Max(decimals, 3), 10);
        var text = v.ToString("F" + digits.ToString(Inv), Inv);
        // Short originals drop padding zeros, but never below their own decimal count. With
        // original "100" and value 100.5, F3 gives "100.500", which becomes "100.5". With value
        // 100 the result is "100".
        if (decimals < 3 && text.Contains('.'))
        {
            while (text.EndsWith('0'))
            {
                var dotIndex = text.IndexOf('.');
                if (text.Length - dotIndex - 1 <= decimals) break;
                text = text[..^1];
            }
            if (text.EndsWith('.')) text = text[..^1];
        }
        // With original "5" and value -0.0004, F3 gives "-0.000", which is trimmed to "-0" and
        // returned as "0".
        return text == "-0" ? "0" : text;
    }
}
