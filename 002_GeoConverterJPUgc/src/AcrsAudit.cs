/*
 * Audits the small .acrs files that declare the coordinate system for neighbouring data files, and
 * writes answers back into them. Audit expands the patterns and runs AuditOne on each file.
 * AuditOne samples vertices while the file is checked, compares the file's own declaration with
 * its .acrs, validates the .acrs fields, and may add candidates from nearby .acrs or .prj files
 * that Plausible keeps. The per-file statuses are tallied into an exit code and printed as a JSON
 * page or human lines, or saved by WriteReport. Apply reads that JSON report plus an answers file
 * and hands each matched result to ApplyOne.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GeoConverterJP.Formats;

namespace GeoConverterJP.Ugc;

/// <summary>
/// 本体だけでは座標系が分からないファイルの、座標系を書いた <c>.acrs</c> を点検する。
/// 回答を <c>.acrs</c> に書くのは <see cref="Apply"/> だけ。
/// </summary>
public static partial class AcrsAudit
{
    /// <summary>
    /// Caps the human listing at 20 files and is also the default JSON page size passed to
    /// Paging.Limit.
    /// </summary>
    private const int StdoutLimit = 20;

    // ---- audit ----

    public static UgcExit Audit(UgcArgs a, List<string> patterns)
    {
        a.Allow("acrs audit", "--report", "--suggest", "--offset", "--limit");
        var offset = Paging.Offset(a);
        var limit = Paging.Limit(a, StdoutLimit);
        // Paging options are parsed first, but an empty pattern list is still rejected before any
        // file is touched.
        if (patterns.Count == 0) throw new UsageException("ugc acrs audit \"<パターン>\"… [--report <file.json|csv>] [--suggest]");
        var report = a.Value("--report");
        // The report path is vetted before any auditing, so a bad extension or an existing file
        // fails fast instead of after a long run; existing files are refused, never overwritten.
        if (report is not null)
        {
            var ext = Path.GetExtension(report).ToLowerInvariant();
            if (ext != ".json" && ext != ".csv") throw new UsageException("--report は .json か .csv のファイルです");
            UgcSandbox.Check(report, "レポート");
            if (File.Exists(report)) throw new UsageException("レポートのファイルが既にあります（上書きしません）: " + report);
        }
        var inputs = ConvertCommand.ExpandInputs(patterns, a.Json, "acrs");
        if (inputs is null) return UgcExit.Usage;

        var files = new List<JsonObject>();
        foreach (var input in inputs) files.Add(AuditOne(input, a.Flag("--suggest")));

        // Any status other than the three named ones, including a missing status that S turns into
        // "", counts as failed.
        var ok = files.Count(f => S(f) == "ok");
        var missing = files.Count(f => S(f) == "missing_parameters");
        var invalid = files.Count(f => S(f) == "invalid_input");
        var failed = files.Count - ok - missing - invalid;
        // Worked cases: ok 3 and invalid 1 gives Partial; invalid 2 alone gives InputRejected; ok
        // 2 and missing 1 gives ActionRequired; only ok gives Ok.
        var exit = invalid + failed > 0 ? (ok + missing > 0 ? UgcExit.Partial : UgcExit.InputRejected) : missing > 0 ? UgcExit.ActionRequired : UgcExit.Ok;
        var full = JsonOut.Envelope("acrs", exit);
        full["operation"] = "audit";
        full["summary"] = new JsonObject { ["files"] = files.Count, ["ok"] = ok, ["missing"] = missing, ["invalid"] = invalid, ["failed"] = failed };
        // Deep clones are needed because a JsonNode can have only one parent, and the same file
        // objects are reused for paging and the CSV rows.
        full["files"] = new JsonArray(files.Select(f => (JsonNode?)f.DeepClone()).ToArray());
        // The report always holds every file, whatever offset and limit say.
        if (report is not null) WriteReport(report, full, files);

        if (a.Json)
        {
            var env = (JsonObject)full.DeepClone();
            // Paging example: 45 files, offset 0, limit 20 gives 20 entries, truncated 25 and
            // nextOffset 20; offset 40 gives the last 5 with no truncated field.
            // UgcOpen.FullOutput turns paging off.
            if (files.Count > limit || offset > 0)
            {
                if (!UgcOpen.FullOutput)
                {
                    var page = files.Skip(offset).Take(limit).ToList();
                    var dropped = Math.Max(0, files.Count - offset - page.Count);
                    env["files"] = new JsonArray(page.Select(f => (JsonNode?)f.DeepClone()).ToArray());
                    env["offset"] = offset;
                    if (dropped > 0) { env["truncated"] = dropped; env["nextOffset"] = offset + page.Count; }
                }
            }
            if (report is not null) env["report"] = Path.GetFullPath(report);
            JsonOut.Print(env);
        }
        else
        {
            // Human output ignores offset and limit and always shows the first StdoutLimit files.
            foreach (var f in files.Take(StdoutLimit)) PrintHuman(f);
            if (files.Count > StdoutLimit) UgcConsole.Out.WriteLine($"…ほか {files.Count - StdoutLimit} 件（全件は --report <file>）");
            UgcConsole.Out.WriteLine($"点検 {files.Count} 件: 合格 {ok}・不足 {missing}・食い違い／値の誤り {invalid}・読めない {failed}");
            if (report is not null) UgcConsole.Out.WriteLine("レポート: " + Path.GetFullPath(report));
        }
        return exit;
    }

    private static string S(JsonObject f) => f["status"]?.GetValue<string>() ?? "";

    /// <summary>
    /// Builds one file's result on top of the object CheckFile returns, adding fingerprints, the
    /// .acrs verdict and optional suggestions; a later step only overrides status with
    /// invalid_input and never overrides failed.
    /// </summary>
    private static JsonObject AuditOne(string input, bool suggest)
    {
        // 本体の自己申告と、座標値の見本（最初の 2000 点）
        CoordRef? declared = null;
        // Planar vertices are stored as (X, Y) and geographic ones as (lat, lon); when a vertex
        // has both, the planar pair wins.
        var values = new List<(double No, double Ea)>();
        // Runs as a callback inside CheckFile, so declared and values are only filled once that
        // call returns; Take(2000) counts vertices across all features together.
        void Sample(FileConversionSession s)
        {
            declared = s.FormatDeclaredCRS;
            foreach (var p in s.FeatureSet.Features.SelectMany(x => x.Geometry.AllVertices).Take(2000))
            {
                if (p.X is double x && p.Y is double y) values.Add((x, y));
                else if (p.Lat is double lat && p.Lon is double lon) values.Add((lat, lon));
            }
        }
        var r = ConvertCommand.CheckFile(input, Sample);
        r["fileSha256"] = Sha256(input);   // 本体のフィンガープリント

        // 隣の .acrs は、本体の宣言との食い違いと値の誤りを点検する
        (CrsSidecar Content, string Path)? sc = null;
        // A sidecar that cannot be read marks the file invalid_input and leaves sc null, so
        // acrsPath is written as null below.
        try { sc = CrsSidecarIO.Load(input); }
        catch (GeoFileException e) { r["status"] = "invalid_input"; r["invalid"] = new JsonArray(new JsonObject { ["id"] = "acrs", ["reason"] = ".acrs を読めません（" + e.Message + "）" }); }

        if (declared is CoordRef d) r["declaredCrs"] = CrsArg.Id(d);
        if (sc is not null)
        {
            var (content, path) = sc.Value;
            r["acrsPath"] = path;
            r["acrsSha256"] = Sha256(path);
            if (content.ResolvedCoordRef is CoordRef c) r["acrsCrs"] = CrsArg.Id(c);
            var conflicts = new JsonArray();
            // The full CRS is compared only when both sides have one; a sidecar with only a datum
            // is compared on datum alone. Nothing is compared when the data file declares nothing.
            if (declared is CoordRef dd && content.CoordRef is CoordRef o && !SameCrs(dd, o))
                conflicts.Add(new JsonObject { ["id"] = "crs", ["file"] = CrsArg.Id(dd), ["acrs"] = CrsArg.Id(o) });
            else if (declared is CoordRef ddd && content.CoordRef is null && content.DatumOnly is Datum datum && !SameDatum(ddd.Datum, datum))
                conflicts.Add(new JsonObject { ["id"] = "crs.datum", ["file"] = DatumExtensions.RawValue(ddd.Datum), ["acrs"] = DatumExtensions.RawValue(datum) });
            var invalid = Validate(content);
            if (conflicts.Count > 0) r["conflicts"] = conflicts;
            if (invalid.Count > 0) r["invalid"] = invalid;
            // A failed status from CheckFile is kept so a file that could not be read is not
            // reported as a mere mismatch.
            if ((conflicts.Count > 0 || invalid.Count > 0) && S(r) != "failed") r["status"] = "invalid_input";
        }
        else r["acrsPath"] = null;

        // 候補（本体の数値に合うものだけ）
        if (suggest && S(r) is "missing_parameters" or "invalid_input")
        {
            // If sampling produced no values, RawValues supplies them so Plausible has something
            // to test.
            if (values.Count == 0) values = RawValues(input);
            var sug = Suggestions(input, values, out var dropped);
            if (dropped > 0) r["suggestionsDropped"] = dropped;
            if (sug.Count > 0) r["suggestions"] = sug;
        }
        return r;
    }

    /// <summary>
    /// Zones must match exactly, while datums match by Family.
    /// </summary>
    private static bool SameCrs(CoordRef a, CoordRef b) => SameDatum(a.Datum, b.Datum) && a.Zone == b.Zone;
    private static bool SameDatum(Datum a, Datum b) => Family(a) == Family(b);

    // JGD2024 の版違いは同じ測地系として比べる
    private static string Family(Datum d) => DatumExtensions.RawValue(d).StartsWith("jgd2024", StringComparison.Ordinal) ? "jgd2024" : DatumExtensions.RawValue(d);

    /// <summary>
    /// Collects every bad field rather than stopping at the first; each entry carries id, the value
    /// as text and a reason. Empty datum, order and unit strings count as not given.
    /// </summary>
    private static JsonArray Validate(CrsSidecar sc)
    {
        var bad = new JsonArray();
        void Bad(string id, object? value, string reason) => bad.Add(new JsonObject { ["id"] = id, ["value"] = value?.ToString(), ["reason"] = reason });
        if (sc.Crs is { } crs)
        {
            if (crs.Datum.Length > 0 && CrsSidecar.DatumFrom(crs.Datum) is null) Bad("crs.datum", crs.Datum, "知らない測地系です（Tokyo・JGD2000・JGD2011・JGD2024・WGS84）");
            // System is compared case-insensitively, but the error quotes it as written.
            var sys = crs.System?.ToLowerInvariant();
            if (crs.System is not null && sys is not ("geographic" or "plane_rectangular" or "utm" or "local")) Bad("crs.system", crs.System, "geographic・plane_rectangular・utm・local のどれかです");
            // A null zone also fails these range patterns, so plane_rectangular with no zone is
            // reported.
            if (sys == "plane_rectangular" && crs.Zone is not (>= 1 and <= 19)) Bad("crs.zone", crs.Zone, "平面直角座標の系番号は 1〜19 です");
            if (sys == "utm" && crs.Zone is not (>= 51 and <= 56)) Bad("crs.zone", crs.Zone, "UTM の帯は 51〜56 です");
            if (crs.Epsg is int epsg)
            {
                // An EPSG code is reported when it is unknown, or when it is known but SameCrs
                // says it disagrees with the datum, system and zone.
                if (CrsWkt.CoordRefFromEpsg(epsg) is not CoordRef er) Bad("crs.epsg", epsg, "知らない EPSG 番号です");
                else if (sc.CoordRef is CoordRef o && !SameCrs(er, o)) Bad("crs.epsg", epsg, $"EPSG {epsg} は {CrsArg.Id(er)} で、datum・system・zone（{CrsArg.Id(o)}）と合いません");
            }
        }
        if (sc.AxisInfo is { } ax)
        {
            if (ax.Order.Length > 0 && ax.Order is not ("north,east" or "east,north" or "lat,lon" or "lon,lat")) Bad("axis.order", ax.Order, "north,east・east,north・lat,lon・lon,lat のどれかです");
            if (ax.Unit.Length > 0 && ax.Unit is not ("m" or "deg")) Bad("axis.unit", ax.Unit, "m か deg です");
        }
        if (sc.HeightInfo is { } h)
        {
            // Any other height datum is accepted only when offset_to_TP is given.
            if (h.Datum is not (null or "" or "ellipsoidal" or "TP" or "none") && h.OffsetToTP is null) Bad("height.datum", h.Datum, "ellipsoidal・TP・none のどれかです（特殊基準面なら offset_to_TP が要ります）");
            if (h.Geoid is not (null or "" or "2011" or "2024")) Bad("height.geoid", h.Geoid, "2011 か 2024 です");
        }
        // Encoding text that yields no StringEncoding is reported as unknown.
        if (sc.Encoding is { Length: > 0 } e && sc.StringEncoding is null) Bad("encoding", e, "知らない文字コードです（Shift_JIS・UTF-8）");
        return bad;
    }

    /// <summary>推定した座標系の範囲に、本体の座標値が入っているか。</summary>
    internal static bool Plausible(CoordRef r, IReadOnlyList<(double No, double Ea)> values)
    {
        bool Pair(Func<double, double, bool> ok) => values.All(v => ok(v.No, v.Ea) || ok(v.Ea, v.No));
        // With no samples there is nothing to contradict, so every candidate passes.
        if (values.Count == 0) return true;
        // UTM only bounds each magnitude below 1,000,000. Geographic tests each point in both
        // orders: (139.7, 35.6) fails the geographic test as given but passes swapped. Other
        // kinds (the plane rectangular zones) always pass.
        return r.Zone.Kind switch
        {
            ZoneKind.Utm => values.All(v => Math.Abs(v.No) < 1_000_000 && Math.Abs(v.Ea) < 1_000_000),
            ZoneKind.Geographic => Pair((la, lo) => In(la, 20, 46.5) && In(lo, 122, 154.5)),   // 両許容（Lat=No / Ea=Lon または逆）
            _ => true,
        };
    }

    // ---- 候補 ----

    private static JsonArray Suggestions(string input, IReadOnlyList<(double No, double Ea)> values, out int dropped)
    {
        dropped = 0;
        var dir = Path.GetDirectoryName(Path.GetFullPath(input))!;
        var found = new JsonArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // An I/O or access error ends the scan but keeps the candidates found so far.
        try
        {
            foreach (var p in Directory.EnumerateFiles(dir).OrderBy(x => x, StringComparer.Ordinal))
            {
                if (found.Count >= 5) break;   // 先の 5 件でよい
                string? id = null, src = null;
                CoordRef? r = null;
                try { UgcSandbox.Check(p, "読み込み"); } catch (UsageException) { continue; }   // 読み込みを許されないファイルは飛ばす
                // 他のファイルの .acrs（自分の .acrs は除く）
                if (p.EndsWith(".acrs", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(p, input + ".acrs", StringComparison.OrdinalIgnoreCase))
                {
                    // An undecodable .acrs yields no candidate instead of aborting the scan.
                    try { r = CrsSidecarIO.Decode(File.ReadAllBytes(p)).ResolvedCoordRef; if (r is CoordRef a) { id = CrsArg.Id(a); src = "acrs"; } } catch (GeoFileException) { }
                }
                // Shapefile の .prj（WKT）
                else if (p.EndsWith(".prj", StringComparison.OrdinalIgnoreCase))
                {
                    r = CrsWkt.CoordRefFromWkt(File.ReadAllText(p));
                    if (r is CoordRef w) { id = CrsArg.Id(w); src = "prj"; }
                }
                if (id is null || !seen.Add(id + "|" + src)) continue;
                if (r is CoordRef cc && !Plausible(cc, values)) { dropped++; continue; }
                found.Add(new JsonObject { ["crs"] = id, ["source"] = src, ["from"] = p });
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* 候補が見つからないに同じ */ }
        return found;
    }

    // ---- 人が読む出力用 ----

    private static void PrintHuman(JsonObject f)
    {
        // Writes one line for ok or missing files, one per conflict and invalid field, or the
        // error for anything else; candidates follow under every status.
        var p = f["file"]!.GetValue<string>();
        var o = UgcConsole.Out;
        switch (S(f))
        {
            case "ok":
                o.WriteLine($"✓ {p}（{f["format"]}・入力 {f["inputCrs"]}{(f["acrsPath"] is null ? "" : "・.acrs あり")}）");
                break;
            case "missing_parameters":
                // Missing items are shown by label, with repeated labels printed once.
                o.WriteLine($"△ {p} 足りない情報: " + string.Join("・", ((JsonArray?)f["missing"] ?? new JsonArray()).Select(m => m?["label"]?.GetValue<string>()).Distinct()));
                break;
            case "invalid_input":
                foreach (var c in (JsonArray?)f["conflicts"] ?? new JsonArray()) o.WriteLine($"✕ {p} 食い違い {c!["id"]}: ファイル {c!["file"]}／.acrs {c!["acrs"]}");
                foreach (var i in (JsonArray?)f["invalid"] ?? new JsonArray()) o.WriteLine($"✕ {p} 値の誤り {i!["id"]}={i!["value"]}: {i!["reason"]}");
                break;
            default: o.WriteLine($"✕ {p} {f["error"]}"); break;
        }
        foreach (var cand in (JsonArray?)f["suggestions"] ?? new JsonArray()) o.WriteLine($"    候補: {cand!["crs"]}（{cand!["source"]}: {cand!["from"]}）");
    }

    // ---- レポート（--report）----

    /// <summary>点検の結果を、あとで見返せるファイルにする（.json か、BOM 付き UTF-8 の .csv）。</summary>
    private static void WriteReport(string path, JsonObject full, List<JsonObject> files)
    {
        var p = Path.GetFullPath(path);
        // Missing parent directories are created first.
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        if (p.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            File.WriteAllText(p, JsonOut.Serialize(full), new UTF8Encoding(false));
            return;
        }
        // Quotes a field only when it holds a comma, quote or newline, doubling quotes: a"b,c
        // becomes "a""b,c".
        static string Csv(string s) => s.IndexOfAny([',', '"', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder("ファイル,結果,形式,入力座標系,本体の宣言,.acrs,.acrs の座標系,足りない項目,食い違い,値の誤り,メッセージ\n");
        foreach (var f in files)
        {
            // Arrays, nulls and absent keys all become empty cells.
            string J(string k) => f[k] is JsonValue v ? v.ToString() : "";
            // Joins the id of each entry with spaces, for example "crs.zone axis.unit".
            string Ids(string k) => string.Join(" ", ((JsonArray?)f[k] ?? new JsonArray()).Select(x => x?["id"]?.GetValue<string>()));
            sb.Append(string.Join(",", new[] { J("file"), J("status"), J("format"), J("inputCrs"), J("declaredCrs"), J("acrsPath"), J("acrsCrs"), Ids("missing"), Ids("conflicts"), Ids("invalid"), J("error") }.Select(Csv)));
            sb.Append('\n');
        }
        File.WriteAllText(p, sb.ToString(), new UTF8Encoding(true));   // Excel で開く用に BOM 付き
    }

    // ---- apply ----

    public static UgcExit Apply(UgcArgs a, List<string> rest)
    {
        a.Allow("acrs apply", "--answers", "--dry-run");
        if (rest.Count != 1) throw new UsageException("ugc acrs apply <audit の結果.json> --answers <answers.json> [--dry-run]");
        var auditFile = rest[0];
        var answersFile = a.Value("--answers") ?? throw new UsageException("--answers <answers.json> がありません");
        // Both input paths are vetted before either is read.
        UgcSandbox.Check(auditFile, "audit の結果");
        UgcSandbox.Check(answersFile, "回答");
        var dryRun = a.Flag("--dry-run");

        var auditRoot = LoadJson(auditFile, "audit の結果");
        // Only a JSON report from audit carries the files array this needs.
        if (auditRoot["files"] is not JsonArray results) throw new UsageException("audit の結果に files がありません（ugc acrs audit … --report <file.json> で作ったファイルを渡してください）");
        var answers = LoadJson(answersFile, "回答");
        var byFile = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        // Answers are keyed by resolved path, so a later entry for the same file replaces an
        // earlier one; entries without a file name are ignored.
        foreach (var x in (JsonArray?)answers["files"] ?? new JsonArray()) if (x is JsonObject o && o["file"]?.GetValue<string>() is string f) byFile[Key(f)] = o;
        var defaults = answers["default"] as JsonObject;
        if (byFile.Count == 0 && defaults is null) throw new UsageException("回答がありません（{ \"default\": {…}, \"files\": [ { \"file\": …, \"crs\": … } ] }）");

        // Falls back to the plain full path when RealPath gives null, so differently spelled paths
        // to one file share a key.
        static string Key(string path) => UgcSandbox.RealPath(Path.GetFullPath(path)) ?? Path.GetFullPath(path);

        var done = new List<JsonObject>();
        foreach (var x in results)
        {
            if (x is not JsonObject r || r["file"]?.GetValue<string>() is not string inFile) continue;
            var file = Path.GetFullPath(inFile);
            // A per-file answer wins. The default applies only to results still
            // missing_parameters. Files with neither are left out of done entirely.
            var ans = byFile.TryGetValue(Key(file), out var b) ? b : (S(r) == "missing_parameters" ? defaults : null);
            if (ans is not null) done.Add(ApplyOne(file, r, ans, dryRun));
        }

        var written = done.Count(r => r["status"]?.GetValue<string>() is "written" or "planned");
        var skipped = done.Count - written;
        // Example: 3 handled, 2 written and 1 skipped gives Partial; none written gives
        // InputRejected; nothing to handle gives Ok.
        var exit = done.Count == 0 ? UgcExit.Ok : skipped == 0 ? UgcExit.Ok : written > 0 ? UgcExit.Partial : UgcExit.InputRejected;
        if (a.Json)
        {
            var o = JsonOut.Envelope("acrs", exit);
            o["operation"] = "apply";
            if (dryRun) o["dryRun"] = true;
            // Under --dry-run the count is reported as planned instead of written.
            o["summary"] = new JsonObject { ["files"] = done.Count, [dryRun ? "planned" : "written"] = written, ["skipped"] = skipped };
            o["files"] = new JsonArray(done.Select(r => (JsonNode)r).ToArray());
            JsonOut.Print(o);
        }
        else
        {
            foreach (var r in done)
            {
                var s = r["status"]!.GetValue<string>();
                // Shows the .acrs path when the result has one, otherwise the data file.
                UgcConsole.Out.WriteLine($"{(s is "written" or "planned" ? "✓" : "✕")} {r["acrsPath"] ?? r["file"]} {(s == "planned" ? "（書く予定）" : s == "written" ? "" : r["error"]?.GetValue<string>())}");
                foreach (var c in (JsonArray?)r["changes"] ?? new JsonArray()) UgcConsole.Out.WriteLine($"    {c!["id"]}: {c!["before"] ?? "—"} → {c!["after"]}");
                if (r["backup"] is { } bk) UgcConsole.Out.WriteLine($"    控え: {bk}");
            }
            UgcConsole.Out.WriteLine($"{(dryRun ? "判定のみ（書いていません）: 書く予定" : "書いた")} {written}・飛ばした {skipped}");
        }
        return exit;
    }

    /// <summary>
    /// Marks the given result skipped in place and returns the same object.
    /// </summary>
    private static JsonObject Skip(JsonObject r, string why) { r["status"] = "skipped"; r["error"] = why; return r; }

    private static JsonObject LoadJson(string path, string what)
    {
        // A root that is not an object is a usage error too; that UsageException is not caught by
        // the filter below.
        try { return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new UsageException(what + " が JSON のオブジェクトではありません: " + path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { throw new UsageException($"{what} を読めません: {path}（{e.Message}）"); }
    }

    /// <summary>
    /// Reads the whole file into memory and returns the hash as lowercase hex.
    /// </summary>
    internal static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    internal static double? ParseNumber(string t)
    {
        // Trims whitespace, then surrounding quotes, and parses with the invariant culture: "
        // \"1.5e3\" " gives 1500, while Infinity or NaN give null.
        if (!double.TryParse(t.Trim().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v)) return null;
        return v;
    }

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    internal static bool In(double v, double lo, double hi) => v >= lo && v <= hi;
}
