/*
 * Rewrites the coordinate columns of A01 records in two passes. MakePlan splits the bytes on LF
 * into lines, notes which lines hold parseable A01 records and collects one point per distinct
 * coordinate text. The caller converts Plan.Points and passes the results to Apply in the same
 * index order. Apply splices each converted value into its record through FormatLike, then rejoins
 * the lines with LF. Other lines, line endings and fields other than 3, 4 and 5 pass through byte
 * for byte, and a Plan can be applied again because Apply replaces lines in its own copy of the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GeoConverterJP.Formats;

/// <summary>
/// SIMA passthrough: the X, Y and height columns of each A01 record are rewritten with converted values
/// while every other byte, the file header and each record's line ending survive unchanged, and the rewritten fields
/// keep the decimal scale of their original text.
/// </summary>
public static class SimaPassthrough
{
    /// <summary>
    /// With throwOnInvalidBytes false, GetString turns malformed UTF-8 into replacement characters
    /// instead of throwing, so a bad byte in a field never aborts planning.
    /// </summary>
    static readonly Encoding Utf8Lossy = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);

    public sealed class Plan
    {
        /// <summary>How many A01 records were counted, including the ones whose coordinate columns were unparseable.</summary>
        public int A01Count { get; init; }
        /// <summary>Parsed (x, y, height) of each distinct A01 coordinate text, in order of first appearance.</summary>
        public List<(double X, double Y, double? Z)> Points { get; init; } = new();
        /// <summary>
        /// Source lines split on LF, each still carrying any trailing CR; the empty piece after a
        /// final LF is not kept.
        /// </summary>
        internal List<byte[]> Lines { get; init; } = new();
        /// <summary>
        /// Tells Apply whether to write an LF after the last line, since that terminator is not
        /// kept in Lines.
        /// </summary>
        internal bool EndsWithNewline { get; init; } = true;
        /// <summary>(line index in Lines, index in Points) for each rewritable A01 record.</summary>
        internal List<(int Line, int Pt)> Jobs { get; init; } = new();
    }

    public sealed record ApplyResult(byte[] Data, int Rewritten, int Failed);

    /// <summary>
    /// There is always one more piece than there are separators: "a,,b" gives three pieces, and an
    /// empty span gives one empty piece.
    /// </summary>
    static List<byte[]> Split(ReadOnlySpan<byte> data, byte separator)
    {
        var lines = new List<byte[]>();
        var start = 0;
        for (var offset = 0; offset < data.Length; ++offset)
        {
            if (data[offset] != separator) continue;
            lines.Add(data.Slice(start, offset - start).ToArray());
            start = offset + 1;
        }
        lines.Add(data[start..].ToArray());
        return lines;
    }

    /// <summary>
    /// Fields of one record with its carriage return stripped (LF-only files are the other valid spelling).
    /// </summary>
    static List<byte[]> Fields(byte[] line)
    {
        var span = line.AsSpan();
        if (span.Length > 0 && span[^1] == (byte)'\r') span = span[..^1];
        return Split(span, (byte)',');
    }

    static string Str(byte[] d) => CsvParser.TrimWhitespaces(Utf8Lossy.GetString(d));

    public static Plan MakePlan(byte[] source)
    {
        var lines = Split(source, (byte)'\n');
        // Example: "x\ny\n" splits into x, y and an empty piece, and that last piece is dropped
        // and remembered through endsWithNewline; "x\ny" keeps two lines and no final LF.
        var endsWithNewline = source.Length != 0 && source[^1] == (byte)'\n';
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1); // term. no more next line

        var points = new List<(double, double, double?)>();
        var jobs = new List<(int, int)>();
        var a01Count = 0;
        var seen = new Dictionary<string, int>();
        for (var i = 0; i < lines.Count; ++i)
        {
            var f = Fields(lines[i]);
            // At least five fields are needed so that indexes 3 and 4 exist; the tag is trimmed
            // and upper-cased first, so " a01" also counts.
            if (f.Count < 5 || Str(f[0]).ToUpperInvariant() != "A01") continue;
            ++a01Count;
            var xs = Str(f[3]);
            var ys = Str(f[4]);
            var hs = f.Count > 5 ? Str(f[5]) : "";
            // A record whose field 3 or 4 fails to parse still counts in A01Count but gets no job,
            // so Apply leaves its line untouched; a height that is missing or unparseable does not
            // skip the record.
            if (SwiftDouble.Parse(xs) is not {} x || SwiftDouble.Parse(ys) is not {} y) continue;
            // Identical texts share one conversion; differing texts convert once apiece.
            var key = $"{xs}|{ys}|{hs}";
            if (!seen.TryGetValue(key, out var pt))
            {
                pt = points.Count;
                points.Add((x, y, SwiftDouble.Parse(hs)));
                seen[key] = pt;
            }
            // Several jobs may point at one shared point index.
            jobs.Add((i, pt));
        }
        return new() { A01Count = a01Count, Points = points, Lines = lines, EndsWithNewline = endsWithNewline, Jobs = jobs };
    }

    /// <summary>
    /// converted is indexed like Plan.Points; an index past its end or a null entry counts as
    /// failed and keeps that record's original text.
    /// </summary>
    public static ApplyResult Apply(Plan plan, IReadOnlyList<(double X, double Y, double? Z)?> converted)
    {
        var lines = plan.Lines.ToList();
        var rewritten = 0;
        var failed = 0;
        foreach (var (line, pt) in plan.Jobs)
        {
            if (pt >= converted.Count || converted[pt] is not {} c) { failed++; continue; }
            var whole = lines[line].AsSpan();
            // The CR is detached before splitting so it doesn't cling to the last field, and it is
            // re-appended after joining.
            var hasCR = whole.Length > 0 && whole[^1] == (byte)'\r';
            if (hasCR) whole = whole[..^1];
            var fs = Split(whole, (byte)',');
            fs[3] = FormatLike(c.X, fs[3]);
            fs[4] = FormatLike(c.Y, fs[4]);
            if (fs.Count > 5)
            {
                // Without a converted height the original text stays; a converted NaN spells empty.
                fs[5] = c.Z is {} h
                    ? (double.IsNaN(h) ? [] : FormatLike(h, fs[5]))
                    : fs[5];
            }
            var joined = new List<byte>();
            for (var k = 0; k < fs.Count; ++k)
            {
                if (k > 0) joined.Add((byte)',');
                joined.AddRange(fs[k]);
            }
            if (hasCR) joined.Add((byte)'\r');
            lines[line] = joined.ToArray();
            ++rewritten;
        }
        using var ms = new MemoryStream();
        for (var i = 0; i < lines.Count; ++i)
        {
            ms.Write(lines[i].AsSpan());
            // LF goes between lines, and after the last one only when the source ended with it; a
            // plan with no jobs reproduces the source bytes exactly, including empty input.
            if (i < lines.Count - 1 || plan.EndsWithNewline) ms.WriteByte((byte)'\n');
        }
        return new ApplyResult(ms.ToArray(), rewritten, failed);
    }

    /// <summary>
    /// Spells <paramref name="value"/> with the scale of the field's original text (at least three and at most ten
    /// decimals), keeping the field's leading and trailing blanks.
    /// </summary>
    static byte[] FormatLike(double value, byte[] original)
    {
        // Example: original " 35.12" has one leading space and scale 2, so 36.5 is spelled with F3
        // as "36.500", trimmed to "36.50", giving " 36.50"; original "140" gives "139.877" for
        // 139.8765 but "140" for 140.0.
        var s = Utf8Lossy.GetString(original);
        var lead = 0;
        while (lead < s.Length && s[lead] == ' ') ++lead;
        var trail = 0;
        while (trail < s.Length && s[^(1 + trail)] == ' ') ++trail;
        var core = CsvParser.TrimWhitespaces(s);
        var scale = 0;
        var dot = core.IndexOf('.');
        if (dot >= 0)
            for (var i = dot + 1; i < core.Length && char.IsNumber(core[i]); ++i) ++scale;
        var spelled = Math.Min(Math.Max(scale, 3), 10);
        var text = value.ToString("F" + spelled.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        if (scale < 3 && text.Contains('.'))
        {
            // Trailing zeros beyond the original scale are trimmed, and a bare decimal point with them.
            var dot2 = text.IndexOf('.');
            while (text.EndsWith('0') && text.Length - 1 - dot2 > scale) text = text[..^1];
            if (text.EndsWith('.')) text = text[..^1];
        }
        // A small negative value rounded to zero is spelled without its sign.
        if (text == "-0") text = "0";
        // Leading and trailing spaces are restored by count, so the field's width holds when the
        // new text is as long as the old.
        return Encoding.UTF8.GetBytes(new string(' ', lead) + text + new string(' ', trail));
    }
}
