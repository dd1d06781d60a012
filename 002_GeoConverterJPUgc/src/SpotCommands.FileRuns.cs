/*
 * Runs geoid, quake or inspect for every point in an input file. Checks happen in a fixed order
 * before the file is read: no positional values, an input that passes the sandbox and exists, an
 * output that ends in .csv and does not exist, the edition, and then the license. Every point is
 * located and computed before anything is written, so a point that throws leaves no partial CSV.
 * The columns depend on the command and on whether one event was chosen; in all-events mode, each
 * event seen at any point adds three columns. The CSV is written only with --out, and text mode
 * shows at most StdoutLimit rows.
 */
namespace GeoConverterJP.Ugc;

using System.Text;
using System.Text.Json.Nodes;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using static IxbeVo.Desktop.IxbeVoDesktop;
using J = SpotCommands;

/// <summary>--file（点のファイル全点を同じ補正で変換し、CSV にする）。</summary>
public static partial class SpotCommands
{
    /// <summary>
    /// Maximum number of rows echoed in text mode. The rest are only in the CSV.
    /// </summary>
    private const int StdoutLimit = 20;

    private static UgcExit RunFile(string command, UgcArgs a, List<string> rest, LicenseManager license,
        QuakeEvent? ev)
    {
        // Points come only from the file, so any positional value is a usage error.
        if (rest.Count > 0) throw new UsageException("--file のときは点の値を書きません");
        var file = a.Value("--file")!;
        UgcSandbox.Check(file, "入力");
        if (!File.Exists(file)) throw new UsageException("ファイルがありません: " + file);
        var outFile = a.Value("--out");
        if (outFile != null)
        {
            if (Path.GetExtension(outFile).ToLowerInvariant() != ".csv")
                throw new UsageException("--out は .csv のファイルです");
            UgcSandbox.Check(outFile, "出力");
            if (File.Exists(outFile)) throw new UsageException("出力のファイルが既にあります（上書きしません）: " + outFile);
        }
        if (command == "geoid" && !Capabilities.Geoid) throw new EditionException("この版（限定版）はジオイド・モデルを含みません");

        // The file mode needs an unlocked license. It is checked after argument validation, so
        // usage and edition errors come first.
        if (!license.IsUnlocked)
        {
            var lic = JsonOut.Envelope(command, UgcExit.License);
            lic["status"] = "license_required";
            lic["error"] = "ファイルの多数点（--file）は有料の機能です。UwGCnv のライセンス・試用で使えます（1 地点なら無料）。";
            if (a.Json) JsonOut.Print(lic);
            else Console.Error.WriteLine("ugc: 🔒 " + lic["error"]);
            return UgcExit.License;
        }

        EngineService.Initialize();
        var input = a.Value("--from") ?? a.Value("--crs");
        // --from or --crs is optional here. Null lets CheckFile take the coordinate system from
        // the file itself.
        var inputCrs = input != null ? CrsArg.Parse(input) : (CoordRef?)null;
        FileConversionSession? session = null;
        // CheckFile reports its status as JSON and hands over the session through the callback.
        // The session stays null when the file cannot be opened.
        var check = ConvertCommand.CheckFile(Path.GetFullPath(file), s => session = s, inputCrs);
        var env = JsonOut.Envelope(command, UgcExit.Ok);
        if (command == "quake") env["operation"] = "at";
        // Values are DeepCloned because a System.Text.Json node can belong to only one parent, and
        // check still owns them.
        var entry = new JsonObject { ["file"] = Path.GetFullPath(file), ["status"] = check["status"]?.DeepClone() };
        foreach (var key in new[] { "format", "inputCrs", "missing", "hint", "error" })
            if (check[key] != null) entry[key] = check[key]!.DeepClone();
        env["files"] = new JsonArray(entry);

        // missing_parameters maps to exit Missing, and every other non-ok status maps to Failed.
        // The envelope's exit is overwritten to match.
        if (session == null || check["status"]?.GetValue<string>() != "ok")
        {
            var miss = check["status"]?.GetValue<string>() == "missing_parameters";
            var fail = miss ? UgcExit.Missing : UgcExit.Failed;
            env["exit"] = (int)fail;
            env["status"] = miss ? "missing_parameters" : "failed";
            if (!a.Json) PrintExpiry(env);
            if (a.Json) JsonOut.Print(env);
            else
            {
                var msg = !miss ? (check["error"]?.ToString() ?? "読めません")
                    : "足りない情報があります（" + string.Join("・", ((check["missing"] as JsonArray)
                        ?? new JsonArray()).Select(x => x?.ToString()))
                      + "）。--from で指定";
                Console.Error.WriteLine("ugc: " + Path.GetFileName(file) + ": " + msg);
            }
            return fail;
        }

        var from = session.EffectiveInputRef;
        // Each point must be unprojected with a fixed zone, so an auto zone cannot be used.
        if (from.Zone.IsAuto) throw new UsageException("入力の座標系が auto です。--from で系番号を指定してください");
        var fs = session.InputFeatureSetForMap();
        var spots = new List<J.Spot>();
        var points = 0;
        foreach (var f in fs.Features)
        {
            // Features without a point record are skipped, and so are points with no value pair in
            // this system. Unnamed points get "#n", where n counts only accepted points, so the
            // third accepted point without a name is "#3".
            if (f.PointRecord is not { } pr) continue;
            if (pr.InputPair(from) is not var (v1, v2)) continue;
            points++;
            spots.Add(Locate(from, v1, v2, string.IsNullOrEmpty(pr.Name) ? $"#{points}" : pr.Name));
        }
        if (spots.Count == 0)
        {
            env["exit"] = (int)UgcExit.Failed;
            env["status"] = "failed";
            env["error"] = "点がありません（--file は点のファイル）";
            if (!a.Json) PrintExpiry(env);
            if (a.Json) JsonOut.Print(env);
            else Console.Error.WriteLine("ugc: " + env["error"]);
            return UgcExit.Failed;
        }

        // 全点について計算してから出力する（「間違った値を作らない」）
        var header = new List<string> { "name", "v1", "v2", "lat_jgd2011", "lon_jgd2011" };
        var rows = new List<List<string>>();
        var events = new List<string>();
        var computed = new List<(J.Spot Spot, JsonObject? Geoid, JsonObject? Quake, JsonObject? Place)>();
        foreach (var s in spots)
        {
            // For inspect in the limited edition, geoid values are silently skipped. The geoid
            // command already stopped earlier in that edition.
            var geoid = command is "geoid" or "inspect" && Capabilities.Geoid ? J.GeoidJson(s) : null;
            var data = command is "quake" or "inspect" ? J.QuakesJson(s, ev, out _) : null;
            var place = command == "inspect" ? J.PlaceJson(s) : null;
            computed.Add((s, geoid, data, place));
            // どの地震も同じ表にして羅列する（影響を「要因を分けて」出す方針。足し合わせない）
            if (data?["events"] is JsonArray evs)
                foreach (var e in evs)
                {
                    // Event ids are collected in first-seen order without duplicates.
                    var id = e!["id"]!.GetValue<string>();
                    if (!events.Contains(id)) events.Add(id);
                }
        }
        // Ids are sorted into QuakeLookup.Events order, so the column order does not depend on
        // which point first showed an event.
        events.Sort((x, y) => QuakeLookup.Events.ToList().FindIndex(e => e.Id == x)
                                .CompareTo(QuakeLookup.Events.ToList().FindIndex(e => e.Id == y)));

        if (command == "inspect")
            header.AddRange(["zone", "x_jgd2024", "y_jgd2024", "utm_zone"]);
        if ((command == "geoid" || command == "inspect") && Capabilities.Geoid)
            header.AddRange(["geoid2011", "geoid2024", "geoid_diff"]);
        // A chosen event gives four columns, including a status text. Otherwise the row has a
        // count, three columns per collected event and one column for excluded ids.
        if (command == "quake" && ev != null)
            header.AddRange([ev.Id + "_north", ev.Id + "_east", ev.Id + "_horizontal", ev.Id + "_status"]);
        else if (command == "quake" || command == "inspect")
        {
            header.Add("quake_count");
            foreach (var id in events) header.AddRange([id + "_north", id + "_east", id + "_horizontal"]);
            header.Add("quake_excluded"); // 対象外の区域にかかった地震の ID を空白で列挙
        }

        // inside counts points in range of the chosen event, or points with at least one event.
        // outside counts only single-event points that are neither in range nor excluded. excluded
        // counts points that touch an excluded area.
        var inside = 0;
        var outside = 0;
        var excluded = 0;
        foreach (var (s, g, q, p) in computed)
        {
            var row = new List<string> { s.Name, F(s.V1, 9), F(s.V2, 9), F(s.Lat11, 9), F(s.Lon11, 9) };
            if (p != null)
            {
                var pl = p["planeRectangular"] as JsonObject;
                row.AddRange([pl?["zone"]?.ToString() ?? "", Gn(pl?["x"]), Gn(pl?["y"]), p["utm"]!["zone"]!.ToString()]);
            }
            if (g != null) row.AddRange([Gn(g["geoid2011"]), Gn(g["geoid2024"]), Gn(g["diff"])]);
            if (q != null)
            {
                // This branch relies on the single-event form of QuakesJson, which always sets
                // event and inRange.
                if (ev != null && command == "quake")
                {
                    // --event 指定。対象外の区域や補正パラメータの無い区域を空欄にしない
                    var e = q["event"] as JsonObject;
                    var inRange = q["inRange"]!.GetValue<bool>();
                    if (inRange) inside++;
                    var excl = q["excluded"]?.GetValue<bool>() == true;
                    if (excl) excluded++;
                    // There are three outcomes. In range gives values, with the status marked as
                    // reference when a hole corner is involved. Outside the grid gives blanks.
                    // Excluded gives blanks plus the area's reason, or "理由は未確認" when no reason is
                    // known.
                    row.AddRange(inRange
                        ? [Gn(e!["north"]), Gn(e["east"]), Gn(e["horizontal"]),
                            e["hole"] != null ? "参考（対象外の区域にかかる）" : "範囲内"]
                        : !excl ? ["", "", "", "範囲外（この地震の補正の格子の外）"]
                          : ["", "", "", "対象外（補正パラメータが無い区域・改測が要る。"
                                         + (e!["hole"]?["reason"]?.ToString() ?? "理由は未確認") + "）"]);
                    if (!inRange && !excl) outside++;
                }
                else
                {
                    // Covers quake without --event and every inspect run, since RunFile receives a
                    // null event for inspect.
                    var byId = ((JsonArray?)q["events"])?.Select(x => (JsonObject)x!).ToDictionary(x => x["id"]!.GetValue<string>()) ?? [];
                    if (byId.Count > 0) inside++;
                    row.Add(byId.Count.ToString(Inv));
                    foreach (var id in events)
                        row.AddRange(byId.TryGetValue(id, out var x)
                            ? [Gn(x["north"]), Gn(x["east"]), Gn(x["horizontal"])]
                            : ["", "", ""]);
                    var outsiders = (q["excluded"] as JsonArray)?.Select(x => x!["id"]!.GetValue<string>()).ToList() ?? [];
                    if (outsiders.Count > 0) excluded++;
                    row.Add(string.Join(" ", outsiders)); // 対象外の区域にかかった地震（影響なしではない）
                }
            }
            rows.Add(row);
        }

        if (outFile != null)
        {
            var sb = new StringBuilder();
            // Header and values go through Csv, which quotes any field containing a comma, a
            // double quote or a newline.
            sb.AppendLine(string.Join(",", header.Select(Csv)));
            foreach (var r in rows) sb.AppendLine(string.Join(",", r.Select(Csv)));
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(outFile, sb.ToString(), new UTF8Encoding(true));
        }

        env["status"] = "ok";
        var summary = new JsonObject { ["points"] = spots.Count };
        // The key is inRange when one event was chosen and withQuake otherwise, carrying the same
        // counter.
        if (command is "quake" or "inspect") summary[ev != null ? "inRange" : "withQuake"] = inside;
        if (command is "quake" or "inspect")
        {
            summary["excluded"] = excluded;
            if (ev != null && command == "quake")
                summary["outside"] = outside;
        }
        if (events.Count > 0) summary["events"] = new JsonArray(events.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());
        env["summary"] = summary;
        if (outFile != null) env["output"] = Path.GetFullPath(outFile);
        else env["hint"] = "全件の値は --out <file.csv>";
        env["attribution"] = command == "geoid" ? GeoidAttribution : QuakeAttribution;

        if (!a.Json) PrintExpiry(env);
        if (a.Json) JsonOut.Print(env);
        else
        {
            var w = UgcConsole.Out;
            w.WriteLine($"{Path.GetFileName(file)}: 点 {spots.Count}"
                        + ((command is "quake" or "inspect")
                            ? (ev != null ? $"・{ev.Name} の範囲内 {inside}" : $"・地震補正のある点 {inside}")
                            : "")
                        + (excluded > 0 ? $"・補正の対象外の区域にある点 {excluded}（補正量 0 ではありません）" : ""));
            foreach (var r in rows.Take(StdoutLimit)) w.WriteLine("  " + string.Join("  ", r));
            if (rows.Count > StdoutLimit) w.WriteLine($"  …ほか {rows.Count - StdoutLimit} 点（全件は --out <file.csv>）");
            if (outFile != null) w.WriteLine("全件: " + Path.GetFullPath(outFile));
            w.WriteLine(env["attribution"]);
        }
        return UgcExit.Ok;
    }
}
