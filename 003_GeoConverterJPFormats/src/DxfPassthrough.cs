/*
 * Rewrites the X, Y and optional Z values of DXF coordinates in place. MakePlan splits the raw
 * bytes at every LF, pairs group-code lines with their value lines, and walks the sections to
 * record a Job for each coordinate in HEADER point variables and in supported ENTITIES. Identical
 * spellings collapse into one entry of Plan.Points. The caller converts Plan.Points and passes the
 * results to Apply, indexed the same way. Apply formats new text only for the lines the jobs name
 * and rebuilds the file from those replacements and the untouched original byte ranges; the Plan
 * is the only state the two calls share.
 */
using System.Globalization;
using System.Text;

namespace GeoConverterJP.Formats;

/// <summary>
/// DXF の座標値を読み替えて書き戻す、行単位の<b>外科的な</b>書き戻し。
///
/// <para>
/// 文字エンコーディングは判定しない。DXF のグループコード行と座標値の行は ASCII で書かれているため、
/// バイト列を改行で切って座標の行だけを書き換え、<b>それ以外の行のバイトは 1 バイトたりとも触らない</b>。
/// </para>
///
/// <para>
/// 座標が読めない（null）エンティティは触らずそのまま通す。対応外のエンティティ種別は
/// <see cref="Plan.Untouched"/> に数える。
/// </para>
/// </summary>
public static class DxfPassthrough
{
    /// <summary>座標を持つエンティティ: エンティティ名 → 座標グループコードの集合。</summary>
    public static readonly IReadOnlyDictionary<string, HashSet<int>> PointCodes =
        new Dictionary<string, HashSet<int>>
        {
            ["POINT"] = new() { 10 },
            ["LINE"] = new() { 10, 11 },
            ["LWPOLYLINE"] = new() { 10 },
            ["VERTEX"] = new() { 10 },
            ["CIRCLE"] = new() { 10 },
            ["ARC"] = new() { 10 },
            ["ELLIPSE"] = new() { 10 },
            ["TEXT"] = new() { 10, 11 },
            ["ATTRIB"] = new() { 10, 11 },
            ["ATTDEF"] = new() { 10, 11 },
            ["MTEXT"] = new() { 10 },
            ["INSERT"] = new() { 10 },
            ["LEADER"] = new() { 10 },
            ["SPLINE"] = new() { 10, 11 },
            ["DIMENSION"] = new() { 10, 11, 13, 14, 15, 16 },
            ["SOLID"] = new() { 10, 11, 12, 13 },
            ["TRACE"] = new() { 10, 11, 12, 13 },
            ["3DFACE"] = new() { 10, 11, 12, 13 },
            ["XLINE"] = new() { 10 },
            ["RAY"] = new() { 10 },
        };

    /// <summary>座標を持たない、あるいは子の VERTEX で座標を持つエンティティ。数えない。</summary>
    public static readonly HashSet<string> NoCoordinate = new() { "POLYLINE", "SEQEND", "VIEWPORT" };

    /// <summary>HEADER セクションで座標を担う変数名。</summary>
    public static readonly HashSet<string> HeaderPoints = new()
    {
        "$EXTMIN", "$EXTMAX", "$LIMMIN", "$LIMMAX", "$INSBASE",
    };

    /// <summary>
    /// グループコード行の整数解釈。前後の空白を除き、符号付きの 10 進数だけを受け付ける。
    /// 18 桁を超えるものと int の範囲外は null。
    /// </summary>
    private static int? ParseInt(string s)
    {
        // Whitespace around the code is dropped first, so " 10" and "10 " both give 10; a lone
        // sign such as "-" is turned into null by the length check below.
        s = CsvParser.TrimWhitespaces(s);
        if (s.Length == 0) return null;
        var pos = 0;
        var negative = false;
        if (s[0] == '-' || s[0] == '+')
        {
            negative = s[0] == '-';
            pos = 1;
        }
        // At most 18 digits keeps the long accumulator from overflowing; a value that still
        // exceeds int.MaxValue is rejected after the loop.
        if (pos >= s.Length || s.Length - pos > 18) return null;
        long value = 0;
        for (; pos < s.Length; pos++)
        {
            var ch = s[pos];
            if (ch < '0' || ch > '9') return null;
            value = value * 10 + (ch - '0');
        }
        if (value > int.MaxValue) return null;
        return (int)(negative ? -value : value);
    }

    #region Plan / Apply

    /// <summary>一度の走査で決まる変換計画。<see cref="Apply"/> がこれを読んで書き戻す。</summary>
    public sealed class Plan
    {
        /// <summary>
        /// The original file bytes; Apply copies every line it does not replace from here
        /// unchanged.
        /// </summary>
        public byte[] Data { get; }

        /// <summary>行の開始位置（添字はすべて 0 起点）と終了位置（改行直前）。</summary>
        public int[] LineStart { get; }
        /// <summary>
        /// LineEnd is exclusive: it is the index of the LF, or data.Length for a last line without
        /// one, so a CRLF line still has its CR inside the range.
        /// </summary>
        public int[] LineEnd { get; }

        public int LineCount => LineStart.Length;

        /// <summary>
        /// One entry per coordinate occurrence in the file; several jobs share a Key when their
        /// text is identical.
        /// </summary>
        public List<Job> Jobs { get; } = new();
        public int JobCount => Jobs.Count;

        /// <summary>変換する座標列（X, Y, Z?）。同じ表記の座標は 1 件に集約する。</summary>
        public List<(double X, double Y, double? Z)> Points { get; } = new();

        /// <summary>末尾の改行（書き戻し時に再現する）。</summary>
        public bool EndsWithNewline { get; init; } = true;
        public bool HasGeodata { get; set; }
        public int EntityCount { get; set; }
        /// <summary>
        /// Entity name → count for ENTITIES members that are in neither PointCodes nor
        /// NoCoordinate; those entities pass through unchanged.
        /// </summary>
        public Dictionary<string, int> Untouched { get; } = new();

        internal Plan(byte[] data, int[] start, int[] end)
        {
            Data = data;
            LineStart = start;
            LineEnd = end;
        }

        /// <summary>i 行目（0 起点）の文字列。末尾の CR は含めない。</summary>
        public string Text(int i)
        {
            var end = LineEnd[i];
            if (end > LineStart[i] && Data[end - 1] == (byte)'\r') end--;
            // Decoding as UTF-8 is enough because only ASCII codes and numbers are interpreted; no
            // other text from this string is written back.
            return Encoding.UTF8.GetString(Data, LineStart[i], end - LineStart[i]);
        }
    }

    /// <summary>
    /// X, Y and Z are indices of value lines, not values; Key indexes both Plan.Points and the
    /// converted list given to Apply.
    /// </summary>
    public readonly record struct Job(int X, int Y, int? Z, int Key);

    /// <summary>文字コードに依存しない（改行で行を切るだけの）走査。</summary>
    public static Plan MakePlan(byte[] data)
    {
        // The capacity guesses about one line per 8 bytes; the lists grow as needed.
        var ls = new List<int>(data.Length / 8 + 1);
        var le = new List<int>(data.Length / 8 + 1);

        var pos = 0;
        while (true)
        {
            // Only LF splits lines, so LF and CRLF files are both handled, and a CR stays inside
            // its line's range to be restored later.
            var nl = Array.IndexOf(data, (byte)'\n', pos);
            if (nl < 0) { ls.Add(pos); le.Add(data.Length); break; }
            ls.Add(pos); le.Add(nl);
            pos = nl + 1;
        }

        // 末尾が改行なら最後の空の行は捨て、書き戻し時に改行を再現する。
        var endsWithNewline = data.Length > 0 && data[^1] == (byte)'\n';
        // For empty data the single empty line is removed too, leaving zero lines, so Apply
        // returns an empty array.
        if (ls.Count > 0 && ls[^1] == le[^1]) { ls.RemoveAt(ls.Count - 1); le.RemoveAt(le.Count - 1); }

        var p = new Plan(data, ls.ToArray(), le.ToArray()) { EndsWithNewline = endsWithNewline };
        var n = p.LineCount;

        // ---- 走査 ----------------------------------------------------------
        var keyOf = new Dictionary<string, int>();
        // Each entry is a group code and the index of its value line; the state machine reads
        // these pairs instead of raw lines.
        var pairs = new List<(int Code, int Line)>(n / 2 + 1);

        // 座標対 + 付随する Z から Job を起こし、重複 Key を集約する。
        // 戻り値は次に走査を続ける添字（in: 座標 X の添字 / out: 処理済みの最終添字の次）。
        int AddJob(int xLine, int xCode, int i)
        {
            // The Y code is always the X code plus 10 (10→20, 11→21) and the Z code the X code
            // plus 20 (10→30); without a matching Y pair the X line is left alone and the scan
            // resumes at the next pair.
            if (i + 1 >= pairs.Count || pairs[i + 1].Code != xCode + 10) return i + 1;
            var yLine = pairs[i + 1].Line;
            int? zLine = null;
            var j = i + 2;
            if (j < pairs.Count && pairs[j].Code == xCode + 20) { zLine = pairs[j].Line; j++; }

            var xs = CsvParser.TrimWhitespaces(p.Text(xLine));
            var ys = CsvParser.TrimWhitespaces(p.Text(yLine));
            var zs = zLine is { } z ? CsvParser.TrimWhitespaces(p.Text(z)) : null;

            // 座標が読めない行は触らない。
            if (SwiftDouble.Parse(xs) is not { } x || SwiftDouble.Parse(ys) is not { } y) return j;
            // An unreadable Z does not drop the point: X and Y are still converted, and Z is
            // stored as null, so Apply has no Z value to write.
            var zv = zs is null ? null : SwiftDouble.Parse(zs);

            // 集約は X, Y, Z の表記で行う。表記が違う（例: 0.1 と .1）場合は別点になる。
            var key = $"{xs}|{ys}|{zs ?? ""}";
            // New spellings are appended to Points, so Keys are dense 0-based indices in
            // first-seen order; for example, two POINTs both written 100.0 / 200.0 share Key 0.
            if (!keyOf.TryGetValue(key, out var k))
            {
                k = p.Points.Count;
                p.Points.Add((x, y, zv));
                keyOf[key] = k;
            }
            p.Jobs.Add(new Job(xLine, yLine, zLine, k));
            return j;
        }

        // ① グループコードの段だけを先に数える（数値でない行＝名前行・値行はスキップ）。
        for (var i = 0; i + 1 < n; i++)
        {
            // When a line parses as an integer, the next line is taken as its value and skipped,
            // so a numeric value such as "10" is never mistaken for a code; a non-integer line
            // only advances the scan by one.
            if (ParseInt(p.Text(i)) is { } s) { pairs.Add((s, i + 1)); i++; }
        }

        // ② ステートマシン
        var section = "";
        var inSection = false;
        var curE = "";
        var curVar = "";
        for (var i = 0; i < pairs.Count; i++)
        {
            var (code, vL) = pairs[i];
            var val = CsvParser.TrimWhitespaces(p.Text(vL));

            if (code == 0 && val == "SECTION") { inSection = true; section = ""; continue; }
            if (inSection && code == 2) { section = val; inSection = false; continue; }
            if (code == 0 && val == "ENDSEC") { section = ""; curE = ""; continue; }

            // --- HEADER ---
            if (section == "HEADER")
            {
                if (code == 9) { curVar = val; continue; }
                // AddJob returns the next pair to examine, and the -1 offsets the loop's i++, so
                // the Y and Z pairs it consumed are not seen again.
                if (HeaderPoints.Contains(curVar) && code == 10) i = AddJob(vL, 10, i) - 1;
                continue;
            }

            // --- エンティティ ---
            if (section == "OBJECTS" && code == 0 && val == "GEODATA") p.HasGeodata = true;
            if (section != "ENTITIES") continue;

            if (code == 0)
            {
                curE = val;
                // Every code 0 inside ENTITIES is counted, including POLYLINE and SEQEND.
                p.EntityCount++;
                if (!PointCodes.ContainsKey(val) && !NoCoordinate.Contains(val))
                    p.Untouched[val] = p.Untouched.GetValueOrDefault(val) + 1;
                continue;
            }
            // curE lasts until the next code 0, so every allowed code of one entity, such as the
            // repeated 10/20 vertices of an LWPOLYLINE, becomes its own job.
            if (PointCodes.TryGetValue(curE, out var allowed) && allowed.Contains(code))
                i = AddJob(vL, code, i) - 1;
        }

        return p;
    }

    /// <summary>
    /// <paramref name="converted"/> は <see cref="Plan.Points"/> に対して 1 件ずつ（欠測は null）。
    /// 戻り値は書き戻したバイト列、書き換えたジョブ数、変換結果が無く飛ばしたジョブ数。
    /// </summary>
    public static (byte[] Data, int Replaced, int SkippedNoConvert) Apply(
        Plan plan, IReadOnlyList<(double X, double Y, double? Z)?> converted)
    {
        var data = plan.Data;
        // Indexed by line; a null entry means the original bytes are copied.
        var replaced = new byte[plan.LineCount][];

        void Put(int line, double value)
        {
            var start = plan.LineStart[line];
            var end = plan.LineEnd[line];
            var hasCr = end > start && data[end - 1] == (byte)'\r';
            if (hasCr) end--;
            var old = Encoding.UTF8.GetString(data, start, end - start);

            // 左側の空白を保つ（"111.1" / " 111.1" の左寄せを保つ）。
            var lead = 0;
            while (lead < old.Length && old[lead] == ' ') lead++;

            // 小数の桁をもとの行から数え、3〜10 桁に収めて印字する。
            var trimmed = CsvParser.TrimWhitespaces(old);
            // Counts the digits after the first '.': " 123.45" gives 2, "1.5E+02" gives 1, and
            // with no '.' the count stays 0.
            var s = trimmed.IndexOf('.');
            var old_decimals = 0;
            if (s >= 0)
            {
                var e = s + 1;
                while (e < trimmed.Length && char.IsNumber(trimmed[e])) e++;
                old_decimals = e - s - 1;
            }
            // Clamped to 3..10, so an original with 2 decimals prints with 3 first, and one with
            // 12 decimals prints with 10.
            var decimals = Math.Min(Math.Max(old_decimals, 3), 10);
            var str = value.ToString("F" + decimals, CultureInfo.InvariantCulture);

            // もとの小数桁が 3 未満なら、末尾の 0 をもとの桁数まで削る（整数は整数のまま）。
            if (old_decimals < 3 && str.Contains('.'))
            {
                while (str.EndsWith('0') && str.Length - str.IndexOf('.') - 1 > old_decimals) str = str[..^1];
                // Trace: old "100" and value 105.0 give "105.000", which is cut to "105." and then
                // to "105"; old "100" and value 105.25 give "105.250" → "105.25", because only
                // trailing zeros are cut.
                if (str.EndsWith('.')) str = str[..^1];
            }
            // 丸めた結果が 0 なら、負の値でも -0 は提示しない（符号を捨てる）。
            if (str == "-0") str = "0";

            // Only leading spaces are restored; trailing whitespace of the original line is not
            // written back.
            var text = old[..lead] + str;
            var bytes = Encoding.UTF8.GetBytes(text);
            // The CR removed before decoding is appended again, so CRLF endings stay
            // byte-identical.
            if (hasCr)
            {
                Array.Resize(ref bytes, bytes.Length + 1);
                bytes[^1] = (byte)'\r';
            }
            replaced[line] = bytes;
        }

        var replacedCount = 0;
        var skipped = 0;
        // A Key beyond converted.Count is counted as skipped, the same as a null entry; jobs that
        // share a Key each rewrite their own lines with the same value, formatted to each line's
        // own decimals.
        foreach (var job in plan.Jobs)
        {
            // 変換結果が無い点は書き換えない。Z は行と値の両方があるときだけ書き換える。
            if (job.Key >= converted.Count || converted[job.Key] is not { } pt) { skipped++; continue; }
            Put(job.X, pt.X);
            Put(job.Y, pt.Y);
            // Without a Z line or without a converted Z, the Z text stays as it was while X and Y
            // are rewritten.
            if (job.Z is { } zl && pt.Z is { } zv) Put(zl, zv);
            replacedCount++;
        }

        // ③ 書き戻し
        var ms = new MemoryStream(data.Length + 1024);
        for (var i = 0; i < plan.LineCount; i++)
        {
            var r = replaced[i];
            if (r is not null) ms.Write(r, 0, r.Length);
            else ms.Write(data, plan.LineStart[i], plan.LineEnd[i] - plan.LineStart[i]);
            // An LF follows every line but the last, which gets one only when the input ended with
            // an LF, so a plan with no jobs reproduces the input byte for byte.
            if (i < plan.LineCount - 1 || plan.EndsWithNewline) ms.WriteByte((byte)'\n');
        }

        // Replaced counts jobs, not lines.
        return (ms.ToArray(), replacedCount, skipped);
    }
    #endregion
}
