/*
 * Expands input patterns into a deduplicated file list, plans output names that cannot collide
 * before anything is written, and reports per-file outcomes as JSON, console text or a log file.
 * Results travel as FileResult records: FileJson and ToJson render them, PrintHuman prints them,
 * WriteLog stores them, and Merge rewrites their output fields to point at one combined file.
 * PlanOutputNames must run before writing, because it refuses the whole batch when any body,
 * _ccq.csv or output sidecar path is claimed twice. Path comparisons for deduplication and
 * collisions are case-sensitive on Linux and case-insensitive elsewhere.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;

namespace GeoConverterJP.Ugc;

/// <summary>
/// convert・check コマンド。
/// </summary>
public static partial class ConvertCommand
{
    /// <summary>
    /// Shared static state read by Merge to resolve the merged file's encoding, so it must hold the
    /// chosen encoding before Merge runs.
    /// </summary>
    private static OutputEncodingChoice _outEncoding;
    private static string _pos2jgd = "";

    /// <summary>入力パターンを 1 つのリストにする（重複は落とす）。記述の順を保ち、ワイルドカードに当たった補足ファイルは含めない。</summary>
    internal static List<string> ExpandInputs(List<string> patterns, bool json, string command)
    {
        var files = new List<string>();
        // Deduplication follows the platform's file-name case rule: on Linux a.csv and A.csv stay
        // two inputs, elsewhere the second one is dropped.
        var seen = new HashSet<string>(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        foreach (var pattern in patterns)
        {
            // Every pattern is checked before it is expanded, and each hit is checked again below.
            UgcSandbox.CheckPattern(pattern);
            var hits = Glob.Expand(pattern);
            // Companion files are filtered out only for wildcard patterns; a companion named
            // literally is kept as an input.
            if (Glob.HasWildcard(pattern))
                hits = hits.Where(h => !IsCompanionFile(h)).ToList();
            if (hits.Count == 0)
            {
                var msg = $"当たるファイルがありません: {pattern}" + (!Glob.HasWildcard(pattern) && Directory.Exists(pattern) ? $"（フォルダです。中のファイルは \"{pattern.TrimEnd('/', '\\')}/*\"、下のフォルダも含めるなら \"{pattern.TrimEnd('/', '\\')}/**\"）" : "");
                if (json) JsonOut.PrintError(command, UgcExit.Usage, msg);
                else Console.Error.WriteLine("ugc: " + msg);
                // The error has already been written as JSON or to stderr, and the null list tells
                // the caller to stop; files gathered from earlier patterns are discarded too.
                return null!;
            }
            // パターンで当たったものも、候補に入れる前にもう一度確かめる（シンボリックリンク経由の外への出入り）
            foreach (var h in hits) UgcSandbox.Check(h, "入力");
            // seen.Add returns false for a file an earlier pattern already supplied, so the first
            // mention fixes its position and later duplicates are skipped.
            foreach (var h in hits) if (seen.Add(h)) files.Add(h);
        }
        return files;
    }

    /// <summary>1 ファイル分を書き出さずに確かめ、その結果を JSON で返す。</summary>
    internal static JsonObject CheckFile(string input, Action<FileConversionSession> inspect, CoordRef? from = null, CrsSidecar inAcrs = null)
    {
        // A plan with no output name, together with no output format, means no output path is
        // named; the output reference list holds a single JGD2011 reference.
        var plan = new Plan(input, null);
        GeoFileFormat? outFormat = null;
        List<CoordRef> outRefs = [new CoordRef(Datum.Jgd2011)];
        // The result is rendered with dryRun set, so any output path would appear under
        // plannedOutput rather than output.
        return FileJson(ConvertOne(plan, outFormat, null, outRefs, from, inAcrs, true, true, false, false, inspect, false), true);
    }

    /// <summary>1 ファイル分の結果。状態は ok・missing_parameters・failed。</summary>
    private sealed class FileResult
    {
        public required string Input { get; init; }
        /// <summary>変換に使われた補足ファイル。</summary>
        public string UsedAcrs { get; set; }
        /// <summary>
        /// Status starts as failed, so a file whose processing stops before setting it is reported
        /// as failed by every reporter.
        /// </summary>
        public string Status { get; set; } = "failed";
        public string Format { get; set; }
        public string Output { get; set; }
        /// <summary><c>_ccq.csv</c> の出力。</summary>
        public string CcqOutput { get; set; }
        /// <summary><c>--merge</c> でその出力に書き込んだ場合にそのパスを入れる（書いていない場合は null）。</summary>
        public string MergedInto { get; set; }
        /// <summary>変換結果。<c>--merge</c> でまとめるときに使う。</summary>
        public ConversionResultSet ResultSet { get; set; }
        /// <summary><c>--out-acrs</c> の出力。</summary>
        public string AcrsOutput { get; set; }
        public string InputCrs { get; set; }
        public string OutputCrs { get; set; }
        public int? Features { get; set; }
        public int? Vertices { get; set; }
        public string Ccq { get; set; }
        public Pos2JgdChoice Pos2Jgd { get; set; }
        /// <summary>
        /// Pairs come from AddMissing, where one source label can add several ids; PrintHuman shows
        /// distinct labels, while JSON and the CSV log use the ids.
        /// </summary>
        public List<(string Id, string Label)> Missing { get; } = [];
        public List<string> Defaults { get; } = [];
        public string Error { get; set; }
        public string Hint { get; set; }
        /// <summary>
        /// For failed files PrintHuman shows only the entries that start with ❌ or ⚠️.
        /// </summary>
        public List<string> Log { get; set; } = [];
        /// <summary>成否に関わらず出す注意。</summary>
        public List<string> Warnings { get; } = [];
    }

    /// <summary>
    /// OutputName is null when no output format was given; LogOverlap then skips the output checks
    /// for that plan.
    /// </summary>
    private sealed record Plan(string Input, string OutputName);

    /// <summary>成功したファイルの地物を 1 つの出力にまとめて書き、その結果を JSON で返す。</summary>
    private static JsonObject Merge(FileResult[] results, GeoFileFormat format, string mergePath, bool dryRun)
    {
        // Every ok result loses its own output, _ccq.csv and sidecar paths and gets MergedInto
        // instead, so per-file reports point at the merged file; this happens in a dry run and
        // even when the merge later fails.
        var full = Path.GetFullPath(mergePath);
        var json = new JsonObject { [dryRun ? "plannedOutput" : "output"] = full, ["format"] = GeoFileFormatInfo.RawValue(format) };
        var merged = results.Where(r => r.Status == "ok").ToList();
        foreach (var r in merged)
        {
            r.Output = null;
            r.CcqOutput = null;
            r.AcrsOutput = null;
            r.MergedInto = full;
        }
        json["files"] = merged.Count;
        // A null feature count adds zero, e.g. counts 3, null and 5 give 8.
        json["features"] = merged.Sum(r => r.Features ?? 0);
        if (merged.Count == 0)
        {
            json["error"] = "まとめる地物がありません（変換できたファイルがありません）";
            return json;
        }
        // A dry run stops after the counts, before output references are compared or anything is
        // written.
        if (dryRun) return json;

        // OfType drops results whose ResultSet is null, so only files that carry a conversion
        // result contribute features.
        var sets = merged.Select(r => r.ResultSet).OfType<ConversionResultSet>().ToList();
        var first = sets[0];
        // SequenceEqual compares element by element, so the same references in a different order
        // also refuse the merge.
        if (sets.Any(x => !x.OutputRefs.SequenceEqual(first.OutputRefs)))
        {
            json["error"] = "ファイルごとに出力の座標系が違うので、1 つにまとめられません（--crs を 1 つにしてください）";
            return json;
        }
        // Features are concatenated in file order; the input reference, display mode, DMS format
        // and geoid model are taken from the first set only.
        var combined = new ConversionResultSet
        {
            Features = sets.SelectMany(x => x.Features).ToList(),
            InputRef = first.InputRef,
            OutputRefs = first.OutputRefs,
            CoordinateDisplayMode = first.CoordinateDisplayMode,
            DmsSubFormat = first.DmsSubFormat,
            GeoidModel = first.GeoidModel
        };
        var (encoding, encodingLabel) = _outEncoding.Resolve("", format);
        // TargetRefIndex 0 writes the first of the shared output references, and both file names
        // are taken from the merge path itself.
        var options = new FileWriteOptions
        {
            Encoding = encoding,
            EncodingLabel = encodingLabel,
            TargetRefIndex = 0,
            SourceFileName = Path.GetFileNameWithoutExtension(full),
            OutputFileName = Path.GetFileName(full)
        };
        try
        {
            // The bytes are produced before the folder is created or the file written, so a
            // GeoFileException leaves nothing on disk.
            var bytes = GeoFileIO.Write(combined, format, options);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, bytes);
        }
        catch (Exception e) when (e is GeoFileException or IOException or UnauthorizedAccessException)
        {
            // Write and file errors become the JSON error field instead of propagating; exception
            // types outside the filter pass through.
            json["error"] = e.Message;
        }
        return json;
    }

    /// <summary>足りない項目の名前を、missing 要素（id と表示名）にして加える。</summary>
    private static void AddMissing(FileResult r, string label)
    {
        // Known labels expand to stable ids that MissingJson and MakeHint recognise, e.g. 座標参照系
        // adds crs.datum, crs.system and crs.zone; any other label is stored as both id and label
        // and gets MissingJson's string entry.
        switch (label)
        {
            case "座標参照系":
                r.Missing.Add(("crs.datum", "測地系"));
                r.Missing.Add(("crs.system", "座標の種類（geographic・plane_rectangular・utm）"));
                r.Missing.Add(("crs.zone", "系番号（平面直角 1〜19・UTM 51〜56）"));
                break;
            case "軸の順序・単位":
                r.Missing.Add(("axis.order", "軸の順序（north,east・east,north・lat,lon・lon,lat）"));
                break;
            case "高さの基準":
                r.Missing.Add(("height.datum", "高さの基準（ellipsoidal・TP・none）"));
                break;
            case "元期（成果の世代）":
                r.Missing.Add(("epoch.geodetic_results", "測地成果の世代（2000・2011・2024）"));
                break;
            case "文字コード":
                r.Missing.Add(("encoding", "文字コード"));
                break;
            default:
                r.Missing.Add((label, label));
                break;
        }
    }

    /// <summary>
    /// 書く出力ファイルの名前を<b>書く前に</b>決める。既定の出力先は入力と同じフォルダ（<c>--out-dir</c> があればそちら）。
    /// 行き先が重なるものは、まず入力の拡張子を名前に足し、それでも重なるものには入力の共通先頭からのフォルダを前に付け、
    /// 最後に番号を付ける。本体・<c>_ccq.csv</c>・出力用の補足ファイルのどれかが重なるなら何も書かない。
    /// </summary>
    private static (List<Plan>, string) PlanOutputNames(List<string> inputs, GeoFileFormat? outFormat, string outDir, bool writeOutAcrs)
    {
        // Without an output format every plan gets a null name and no collision check runs.
        if (outFormat is not { } format) return (inputs.Select(i => new Plan(i, null)).ToList(), null);
        static string SrcExt(string i) => Path.GetExtension(i).TrimStart('.');
        var cmp = OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        var ext = GeoFileFormatInfo.FileExtension(format);
        var common = CommonDirectory(inputs);
        // 入力のフォルダ（--out-dir があればそちら）。
        string ToDir(string i) => Path.GetFullPath(outDir ?? Path.GetDirectoryName(i)!);
        // 入力のフォルダを共通先頭から相対にした名前の前置き。
        string Disambiguated(string input)
        {
            // For inputs a/x/f.csv and a/y/f.csv the common folder is a, so the prefixes are x and
            // y; an input sitting in the common folder itself uses its own folder's name instead.
            var relative = Path.GetRelativePath(common, Path.GetDirectoryName(input)!);
            if (relative is "." or "") relative = Path.GetFileName(Path.GetDirectoryName(input)) ?? "";
            // Nested folders are joined with underscores, e.g. x/sub becomes x_sub, so the prefix
            // stays inside one file name.
            return string.Join('_', relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries));
        }
        // The first attempt is the input stem plus the format extension, e.g. f.csv becomes
        // f.<ext>.
        var names = inputs.Select(i => InputStem(i) + "." + ext).ToArray();
        // The key is the full output folder plus name, so inputs in different folders collide only
        // when --out-dir sends them to the same place.
        string Key(int k) => Path.Combine(ToDir(inputs[k]), names[k]);
        // Every member of a clashing group is returned, not just the later ones, so all of them
        // get renamed in the next step.
        List<int> Colliding() => Enumerable.Range(0, inputs.Count)
            .GroupBy(Key, cmp)
            .Where(g => g.Count() > 1)
            .SelectMany(g => g)
            .ToList();

        // Step one adds the source extension, e.g. f.csv and f.txt become f_csv.<ext> and
        // f_txt.<ext>; Colliding is recomputed afterwards, so only names still clashing reach step
        // two.
        foreach (var k in Colliding())
            names[k] = $"{InputStem(inputs[k])}_{SrcExt(inputs[k])}.{ext}";
        foreach (var k in Colliding())
        {
            var prefix = Disambiguated(inputs[k]);
            // An empty prefix keeps the name from step one, leaving any remaining clash to the
            // numbering step.
            if (prefix.Length > 0)
                names[k] = $"{prefix}_{InputStem(inputs[k])}_{SrcExt(inputs[k])}.{ext}";
        }
        // 前置きを足しても重なるものには番号を付ける。
        var sameKey = new HashSet<string>(cmp);
        // Step three: the first holder of a key keeps it, and each later one tries stem_2, stem_3
        // and so on until a free key is found, e.g. f_csv.<ext> then f_csv_2.<ext>.
        for (var k = 0; k < inputs.Count; k++)
        {
            if (sameKey.Add(Key(k))) continue;
            var stem = Path.GetFileNameWithoutExtension(names[k]);
            for (var n = 2; ; n++)
            {
                names[k] = $"{stem}_{n}.{ext}";
                if (sameKey.Add(Key(k))) break;
            }
        }

        // A throwaway session is built only to learn whether this format writes a _ccq.csv beside
        // its body.
        var needsCcq = new FileConversionSession(new IxbeVoTransformer(), null) { OutputFormat = format, CsvWriteMode = default }.NeedsCcqSidecar;

        // 違う入力の出力先が重なると、後の書き出しが先のを上書きしてどちらも「成功」で返ってくるので、書く前に弾く。
        var claimed = new Dictionary<string, string>(cmp);
        var collisions = new List<string>();
        // The renaming above looks only at body names, so a body of one input can still land on
        // the _ccq.csv or sidecar path of another; every path of every input is checked here.
        for (var k = 0; k < inputs.Count; k++)
        {
            var slot = ToDir(inputs[k]);
            var outputs = new List<string> { Path.Combine(slot, names[k]) };
            if (needsCcq) outputs.Add(Path.Combine(slot, Path.GetFileNameWithoutExtension(names[k]) + "_ccq.csv"));
            if (writeOutAcrs) outputs.Add(Path.Combine(slot, CrsSidecarIO.SidecarFileName(names[k])));
            foreach (var output in outputs)
            {
                if (claimed.TryGetValue(output, out var first))
                    collisions.Add($"{output}（{first} と {inputs[k]}）");
                else
                    claimed[output] = inputs[k];
            }
        }
        // Any clash aborts the whole batch with an empty plan list; the message lists at most
        // five, e.g. eight clashes show five followed by ほか 3 件.
        if (collisions.Count > 0)
            return ([], "出力名が重なるので何も書きませんでした: " + string.Join("・", collisions.Take(5)) + (collisions.Count > 5 ? $" ほか {collisions.Count - 5} 件" : ""));
        return (inputs.Select((i, k) => new Plan(i, names[k])).ToList(), null);
    }

    /// <summary>入力が置かれているフォルダの共通先頭のフォルダ。</summary>
    private static string CommonDirectory(List<string> inputs)
    {
        var cmp = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // Distinct compares strings exactly, so folders that differ only in case stay separate
        // here and the platform rule is applied in the prefix loop.
        var dirs = inputs.Select(i => Path.GetDirectoryName(i)!).Distinct().ToList();
        // An empty input list yields the current folder.
        if (dirs.Count == 0) return ".";
        var parts = dirs[0].Split(Path.DirectorySeparatorChar);
        // count shrinks to the shared leading segment run; for /d/a/x and /d/a/y the segments '',
        // d, a match, so the result is /d/a.
        var count = parts.Length;
        foreach (var d in dirs.Skip(1))
        {
            var q = d.Split(Path.DirectorySeparatorChar);
            var n = 0;
            while (n < Math.Min(count, q.Length) && string.Equals(parts[n], q[n], cmp)) n++;
            count = n;
        }
        var common = string.Join(Path.DirectorySeparatorChar, parts.Take(count));
        // 共通部分が空ならルートを返す
        return common.Length > 0 ? common : Path.GetPathRoot(dirs[0]) ?? ".";
    }

    // ---------- JSON・人間向け出力

    private static JsonObject ToJson(string command, UgcExit exit, FileResult[] results, int ok, int missing, int failed, bool dryRun)
    {
        // Counts are passed in rather than recomputed from results, and each file is rendered
        // through FileJson with the same dryRun flag.
        var json = JsonOut.Envelope(command, exit);
        if (dryRun) json["dryRun"] = true;
        json["summary"] = new JsonObject { ["ok"] = ok, ["missing"] = missing, ["failed"] = failed };
        json["files"] = new JsonArray(results.Select(r => (JsonNode)FileJson(r, dryRun)).ToArray());
        return json;
    }

    private static JsonObject FileJson(FileResult r, bool dryRun)
    {
        // Only non-null fields are written, so absent values leave their keys out instead of
        // appearing as null.
        var json = new JsonObject { ["file"] = r.Input, ["status"] = r.Status };
        if (r.Format is not null) json["format"] = r.Format;
        // In a dry run the path appears as plannedOutput; a merged result has Output cleared and
        // shows mergedInto instead.
        if (r.Output is not null) json[dryRun ? "plannedOutput" : "output"] = r.Output;
        if (r.MergedInto is not null) json["mergedInto"] = r.MergedInto;
        if (r.CcqOutput is not null) json["ccqOutput"] = r.CcqOutput;
        if (r.AcrsOutput is not null) json["acrsOutput"] = r.AcrsOutput;
        if (r.UsedAcrs is not null) json["acrs"] = r.UsedAcrs;
        if (r.InputCrs is not null) json["inputCrs"] = r.InputCrs;
        if (r.OutputCrs is not null) json["outputCrs"] = r.OutputCrs;
        if (r.Features is { } f) json["features"] = f;
        if (r.Vertices is { } v) json["vertices"] = v;
        if (r.Ccq is not null) json["ccq"] = r.Ccq;
        if (r.Pos2Jgd is { } p)
        {
            var pos2jgd = new JsonObject
            {
                ["version"] = p.Id,
                ["name"] = "pos2jgd " + p.Id,
                ["validPeriod"] = p.PeriodText,
                ["source"] = p.Source
            };
            if (p.Note is not null) pos2jgd["note"] = p.Note;
            json["pos2jgd"] = pos2jgd;
        }
        if (r.Missing.Count > 0)
            json["missing"] = new JsonArray(r.Missing.Select(m => (JsonNode)MissingJson(m)).ToArray());
        if (r.Hint is not null) json["hint"] = r.Hint;
        if (r.Defaults.Count > 0) json["defaults"] = new JsonArray(r.Defaults.Select(d => (JsonNode)JsonValue.Create(d)).ToArray());
        if (r.Warnings.Count > 0) json["warnings"] = new JsonArray(r.Warnings.Select(w => (JsonNode)JsonValue.Create(w)).ToArray());
        if (r.Error is not null) json["error"] = r.Error;
        if (r.Log.Count > 0) json["log"] = new JsonArray(r.Log.Select(l => (JsonNode)JsonValue.Create(l)).ToArray());
        return json;
    }

    /// <summary>missing 要素 1 件。id・表示名・値の種類と、必須かどうか（crs.zone だけ必須でない）。</summary>
    private static JsonObject MissingJson((string Id, string Label) m) => m.Id switch
    {
        "crs.datum" => new JsonObject { ["id"] = m.Id, ["label"] = m.Label, ["type"] = "enum", ["values"] = new JsonArray("Tokyo", "JGD2000", "JGD2011", "JGD2024", "WGS84"), ["required"] = true },
        "crs.system" => new JsonObject { ["id"] = m.Id, ["label"] = m.Label, ["type"] = "enum", ["values"] = new JsonArray("geographic", "plane_rectangular", "utm"), ["required"] = true },
        "crs.zone" => new JsonObject { ["id"] = m.Id, ["label"] = m.Label, ["type"] = "integer", ["min"] = 1, ["max"] = 56, ["required"] = false },
        "axis.order" => new JsonObject { ["id"] = m.Id, ["label"] = m.Label, ["type"] = "enum", ["values"] = new JsonArray("north,east", "east,north", "lat,lon", "lon,lat"), ["required"] = true },
        "height.datum" => new JsonObject { ["id"] = m.Id, ["label"] = m.Label, ["type"] = "enum", ["values"] = new JsonArray("ellipsoidal", "TP", "none"), ["required"] = true },
        "epoch.geodetic_results" => new JsonObject { ["id"] = m.Id, ["label"] = m.Label, ["type"] = "enum", ["values"] = new JsonArray("2000", "2011", "2024"), ["required"] = true },
        _ => new JsonObject { ["id"] = m.Id, ["label"] = m.Label, ["type"] = "string", ["required"] = m.Id != "crs.zone" }
    };

    /// <summary>足りない項目を埋める <c>ugc acrs set</c> の例。座標系の例は入力の座標値から見当を付ける。</summary>
    private static string MakeHint(string input, List<(string Id, string Label)> missing)
    {
        // Only a space triggers quoting, so the path can be pasted into the suggested command.
        var quoted = Quote(input);
        var options = new List<string>();
        var raw = AcrsAudit.RawValues(input);
        // The suggested --crs is the first candidate AcrsAudit.Plausible accepts for the raw
        // values, tried as plane rectangular zone 9, then UTM zone 54, then geographic; with no
        // raw values zone 9 is suggested directly, and with no match a placeholder is used.
        var crs = raw.Count == 0 || AcrsAudit.Plausible(new CoordRef(Datum.Jgd2011, Zone.Jp(9)), raw) ? "jgd2011:jp:9"
            : AcrsAudit.Plausible(new CoordRef(Datum.Jgd2011, Zone.Utm(54)), raw) ? "jgd2011:utm:<帯>"
            : AcrsAudit.Plausible(new CoordRef(Datum.Jgd2011), raw) ? "jgd2011:geographic"
            : "<座標系>";
        // Any crs id adds a single --crs option however many crs ids are missing.
        if (missing.Any(m => m.Id.StartsWith("crs."))) options.Add("--crs " + crs);
        if (missing.Any(m => m.Id == "axis.order")) options.Add("--axis north,east");
        if (missing.Any(m => m.Id == "height.datum")) options.Add("--height TP");
        if (missing.Any(m => m.Id == "encoding")) options.Add("--encoding Shift_JIS");
        var hint = $"ugc acrs set {quoted} {string.Join(' ', options)}（値は例）";
        // --from is offered as an alternative only when every missing id is a crs one; missing
        // crs.datum plus axis.order yields just the acrs set line with --crs and --axis.
        return missing.All(m => m.Id.StartsWith("crs.")) ? hint + " または --from " + crs : hint;
    }

    private static void PrintHuman(FileResult[] results, int ok, int missing, int failed, bool dryRun)
    {
        foreach (var r in results)
        {
            var name = r.Input;
            switch (r.Status)
            {
                case "ok":
                    // Density text appears only when a feature count exists, and the CCQ text is
                    // appended when present.
                    var density = r.Features is { } f ? $"（地物 {f}・頂点 {r.Vertices}{(r.Ccq is { } c ? "・" + c : "")}）" : "";
                    // A result without an output path, as in a check or after a merge, shows its
                    // format and input CRS instead of an arrow.
                    UgcConsole.Out.WriteLine(r.Output is not null
                        ? $"✓ {name} → {r.Output}{density}{(dryRun ? "（書き出す予定）" : "")}"
                        : $"✓ {name}（{r.Format}・入力 {r.InputCrs}）");
                    if (r.Defaults.Count > 0) UgcConsole.Out.WriteLine("    未設定（形式の既定で読みました）: " + string.Join("・", r.Defaults));
                    foreach (var w in r.Warnings) UgcConsole.Out.WriteLine("    ⚠️ " + w);
                    break;
                case "missing_parameters":
                    UgcConsole.Out.WriteLine($"△ {name} 足りない情報: " + string.Join("・", r.Missing.Select(m => m.Label).Distinct()));
                    if (r.Hint is not null) UgcConsole.Out.WriteLine("    → " + r.Hint);
                    break;
                // Failed files and any status other than the two above land here.
                default:
                    UgcConsole.Out.WriteLine($"✕ {name} {r.Error}");
                    foreach (var l in r.Log.Where(l => l.StartsWith('❌') || l.StartsWith("⚠️"))) UgcConsole.Out.WriteLine("    " + l);
                    break;
            }
        }
        UgcConsole.Out.WriteLine($"{(dryRun ? "判定のみ（書き出していません）: " : "")}成功 {ok}・不足 {missing}・失敗 {failed}");
    }

    // ---------- ログ

    /// <summary>記録ファイルが入力・<c>--in-acrs</c>・<c>--out-acrs</c>・書き出す予定の出力のいずれかと重なるなら、重なる相手を返す。</summary>
    private static string LogOverlap(string logPath, List<Plan> plans, GeoFileFormat? outFormat, string outDir, bool writeOutAcrs, string inAcrs, string outAcrs)
    {
        // Returns a short label naming the clash, or null when the log path is free; checks run in
        // order --in-acrs, --out-acrs, then per plan its input, input sidecars and outputs, and
        // the first match wins.
        var log = Path.GetFullPath(logPath);
        if (inAcrs is not null && SamePath(log, inAcrs)) return " --in-acrs ";
        if (outAcrs is not null && SamePath(log, outAcrs)) return " --out-acrs ";
        foreach (var p in plans)
        {
            if (SamePath(log, p.Input)) return "入力";
            if (CrsSidecarIO.CandidatePaths(p.Input).Any(c => SamePath(log, c))) return "入力の補足ファイル";
            // Output paths are rebuilt as PlanOutputNames builds them; the _ccq.csv path is
            // included here whatever the format.
            if (p.OutputName is { } && outFormat is { })
            {
                var outputDir = Path.GetFullPath(outDir ?? Path.GetDirectoryName(p.Input)!);
                var outputs = new List<string>
                {
                    Path.Combine(outputDir, p.OutputName),
                    Path.Combine(outputDir, Path.GetFileNameWithoutExtension(p.OutputName) + "_ccq.csv")
                };
                if (writeOutAcrs) outputs.Add(Path.Combine(outputDir, CrsSidecarIO.SidecarFileName(p.OutputName)));
                if (outputs.Any(o => SamePath(log, o))) return "出力";
            }
        }
        return null;
    }

    /// <summary>最後はファイルを 1 つ置き換えるため、書いている途中に止まっても既存のファイルが壊れない。</summary>
    private static void ReplaceFile(string path, byte[] data)
    {
        // The temporary file sits in the target's folder, hidden by a leading dot and made unique
        // by a GUID, so the final move stays within one folder.
        var temp = Path.Combine(Path.GetDirectoryName(path)!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try { File.WriteAllBytes(temp, data); File.Move(temp, path, overwrite: true); }
        finally
        {
            // After a successful move the temporary file is gone; if writing or moving failed it
            // is removed here, and cleanup errors are swallowed so the original exception is the
            // one that propagates.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// 拡張子が <c>.json</c> なら JSON（BOM なし）、それ以外は BOM 付き UTF-8 の CSV で記録を書く。
    /// </summary>
    private static void WriteLog(string path, JsonObject node, FileResult[] results)
    {
        try
        {
            var full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // The extension test ignores case, so log.JSON is also written as JSON.
            if (Path.GetExtension(full).Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                // Encoding.UTF8.GetBytes emits no BOM, so the JSON log starts directly with its
                // content.
                ReplaceFile(full, Encoding.UTF8.GetBytes(JsonOut.Serialize(node)));
                return;
            }
            // The header has ten columns, and each data row below fills the same ten in the same
            // order.
            var sb = new StringBuilder("入力,形式,使った.acrs,入力座標系,出力座標系,地物数,頂点数,結果,不足項目,メッセージ\n");
            foreach (var r in results)
                sb.Append(string.Join(",", new[] { r.Input, r.Format ?? "", r.UsedAcrs ?? "", r.InputCrs ?? "", r.OutputCrs ?? "", r.Features?.ToString(CultureInfo.InvariantCulture) ?? "", r.Vertices?.ToString(CultureInfo.InvariantCulture) ?? "", r.Status, string.Join(" ", r.Missing.Select(m => m.Id)), r.Error ?? r.Output ?? "" }.Select(Csv)))
                  .Append('\n');
            var bytes = new List<byte> { 0xEF, 0xBB, 0xBF };
            bytes.AddRange(Encoding.UTF8.GetBytes(sb.ToString())); // 人間が読む CSV は BOM を付けて Excel で開けるようにする
            ReplaceFile(full, bytes.ToArray());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // IO and access failures are reported on stderr and swallowed, so a bad log path does
            // not change the conversion outcome.
            Console.Error.WriteLine($"ugc: 記録を書けませんでした: {path}（{e.Message}）");
        }
    }

    // ---------- 値

    /// <summary>形式名を読む（大文字小文字は区別しない）。</summary>
    public static GeoFileFormat? ParseFormat(string text, bool quiet)
    {
        // Matching covers every format, including ones that cannot be written, while the error
        // message lists only output formats.
        foreach (var f in GeoFileFormatInfo.AllCases)
            if (string.Equals(GeoFileFormatInfo.RawValue(f), text, StringComparison.OrdinalIgnoreCase)) return f;
        // With quiet set an unknown name returns null instead of throwing.
        if (quiet) return null;
        throw new UsageException($"形式名が読めません: {text}（書き出せる形式: {string.Join("・", GeoFileFormatInfo.OutputCases.Select(x => GeoFileFormatInfo.RawValue(x)))}）");
    }

    internal static CrsSidecar ReadAcrs(string path, string option)
    {
        // The path is checked before reading, and read or decode errors become a UsageException
        // naming the option and the path.
        UgcSandbox.Check(path, option);
        try { return CrsSidecarIO.Decode(File.ReadAllBytes(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        { throw new UsageException($"{option} の補足ファイルを読めません: {path}（{e.Message}）"); }
    }

    // ---------- 補助

    /// <summary>入力の補足ファイル（<c>.acrs</c>・<c>.crs.json</c>・<c>_ccq.csv</c>・<c>.acrs.bak*</c>）か。ワイルドカードに当たったとき除く。</summary>
    private static bool IsCompanionFile(string path)
    {
        // The name is lowercased so the suffix tests ignore case; the pattern accepts .acrs.bak
        // with optional digits, e.g. x.acrs.bak and x.acrs.bak2 but not x.acrs.bak.old.
        var name = Path.GetFileName(path).ToLowerInvariant();
        return name.EndsWith(".acrs")
            || name.EndsWith(".crs.json")
            || name.EndsWith("_ccq.csv")
            || System.Text.RegularExpressions.Regex.IsMatch(name, @"\.acrs\.bak\d*$");
    }

    /// <summary>
    /// Each side is made absolute and resolved through UgcSandbox.RealPath, falling back to the
    /// absolute path when that gives null, then compared ordinally.
    /// </summary>
    private static bool SamePath(string a, string b) => string.Equals(UgcSandbox.RealPath(Path.GetFullPath(a)) ?? Path.GetFullPath(a), UgcSandbox.RealPath(Path.GetFullPath(b)) ?? Path.GetFullPath(b), StringComparison.Ordinal);

    private static string Quote(string s) => s.Contains(' ') ? "\"" + s + "\"" : s;

    /// <summary>
    /// Cells containing a comma, quote or newline are quoted with inner quotes doubled, e.g. a"b
    /// becomes "a""b".
    /// </summary>
    private static string Csv(string s) => s.IndexOfAny([',', '"', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>拡張子を外した入力ファイル名（出力名はこれに変換形式の拡張子を付けて作る）。</summary>
    internal static string InputStem(string i) => Path.GetFileNameWithoutExtension(i);
}
