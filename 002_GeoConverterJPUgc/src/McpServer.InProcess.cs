/*
 * Runs batch arguments as separate tool calls through CallTool, one per element, and folds the
 * results into one response. Exit codes, quota, warnings and sources from all the calls are
 * combined there. It also runs a fixed set of commands in-process for ugc_open, reloads the
 * licence and then dispatches the request again, and runs a command-line argument list in-process,
 * reading what it prints as JSON. Each structured result is wrapped as two text blocks, a summary
 * with any expiry warnings in front and the serialized JSON. Gate and _license are shared; RunUgc,
 * CallOpen and the licence refresh all take Gate while they work.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GeoConverterJP.Services;

namespace GeoConverterJP.Ugc;

public static partial class McpServer
{
    /// <summary>
    /// key の配列の各要素を 1 件ずつ呼んでまとめる。1 件の誤りでは止めず items に並べる。
    /// quota は最後に返った値を載せる。
    /// </summary>
    static JsonObject CallBatch(string name, JsonObject args, string key)
    {
        // Every argument rejection in the batch goes through here, so it always has the same
        // shape: a Usage envelope with error set, wrapped by ToolResult.
        JsonObject Usage(string message)
        {
            var ru = JsonOut.Envelope(name, UgcExit.Usage);
            ru["error"] = message;
            return ToolResult(name, ru, UgcExit.Usage);
        }

        if (args[key] is not JsonArray pts) return Usage(key + " は配列です");
        if (pts.Count == 0) return Usage(key + " が空です");
        // The unit word follows the key: pairs gives 組, events gives 件, and anything else gives 点,
        // as in the summary line further down.
        if (pts.Count > BatchLimit)
            return Usage($"{key} は 1 回 {BatchLimit} {(key == "pairs" ? "組" : key == "events" ? "件" : "点")}までです（{pts.Count}）。分けて呼んでください。もっと多い点はファイルにして ugc_convert で");
        // The deep copy keeps the caller's args unchanged when key is removed. baseArgs holds the
        // shared arguments that every element starts from.
        var baseArgs = (JsonObject)args.DeepClone();
        baseArgs.Remove(key);
        if (key == "events")
        {
            if (Str(baseArgs, "operation", required: false) != "max") return Usage("events は operation=max のときだけ使えます（at で複数の地点は points）");
            if (baseArgs.ContainsKey("event")) return Usage("events と event は一緒に使えません");
        }
        else if (name == "ugc_quake" && Str(baseArgs, "operation", required: false) != "at")
        {
            return Usage("points は operation=at のときだけ使えます");
        }
        // For ugc_geoid a missing operation counts as "at" and passes. The ugc_quake check above
        // needs "at" written explicitly.
        if (name == "ugc_geoid" && (Str(baseArgs, "operation", required: false) ?? "at") != "at")
            return Usage("points は operation=at のときだけ使えます");
        if (name == "ugc_measure" && Str(baseArgs, "operation", required: false) == "destination")
            return Usage("pairs は operation=distance・bearing のときだけ使えます（destination は 1 回ずつ）");
        // Conflicting arguments are rejected before any element runs, so a bad batch makes no
        // calls at all.
        if (baseArgs["file"] is not null) return Usage(key + " と file は一緒に使えません");
        // For pairs, point1 and point2 are forbidden in the shared arguments; for every other key,
        // value1, value2 and height are.
        foreach (var k in key == "pairs" ? new[] { "point1", "point2" } : new[] { "value1", "value2", "height" })
            if (baseArgs.ContainsKey(k)) return Usage($"{key} と {k} は一緒に使えません（点は {key} の中に書く）");
        var items = new JsonArray();
        int okN = 0, errN = 0;
        var exits = new HashSet<int>();
        JsonNode? quota = null;
        var notes = new List<string>();
        var sources = new List<string>();
        var warnings = new List<string>();
        for (int i = 0; i < pts.Count; i++)
        {
            // Each element gets its own copy of the shared arguments, so keys set for one element
            // never carry over to the next.
            var q = (JsonObject)baseArgs.DeepClone();
            JsonObject item;
            try
            {
                var node = pts[i];
                if (node is JsonValue v && key == "events" && v.TryGetValue<string>(out var ev))
                {
                    q["event"] = ev;   // 地震の ID の文字列
                }
                else if (key == "points" && node is JsonArray pArr)
                {
                    // A point has two or three entries; for example, [1, 2, 5] sets value1=1,
                    // value2=2 and height=5.
                    if (pArr.Count is < 2 or > 3) throw new ToolArgumentException("点は [値1, 値2] か [値1, 値2, 高さ] です");
                    q["value1"] = pArr[0]?.DeepClone();
                    q["value2"] = pArr[1]?.DeepClone();
                    if (pArr.Count == 3) q["height"] = pArr[2]?.DeepClone();
                }
                else if (node is JsonArray pArr2)
                {
                    // A pair must have exactly two entries, and each one is passed through as a
                    // whole point.
                    if (pArr2.Count != 2) throw new ToolArgumentException("組は [点1, 点2] です（点は [値1, 値2] か [値1, 値2, 高さ]）");
                    q["point1"] = pArr2[0]?.DeepClone();
                    q["point2"] = pArr2[1]?.DeepClone();
                }
                else if (key != "events" && node is JsonObject objNode)
                {
                    // Keys in an object element override the shared arguments. A nested points or
                    // pairs key is refused, so an element can't start another batch.
                    foreach (var kv in objNode)
                    {
                        if (kv.Key == "points" || kv.Key == "pairs")
                            throw new ToolArgumentException(key + " の中に " + kv.Key + " は書けません");
                        q[kv.Key] = kv.Value?.DeepClone();
                    }
                }
                else throw new ToolArgumentException(key == "events" ? "events は地震の ID の文字列の配列です（例 [\"jgd2011:7\", \"jgd2024d\"]）" : key == "points" ? "点は [値1, 値2]（高さを付けるなら [値1, 値2, 高さ]）か、引数のオブジェクトです" : "組は [点1, 点2] か、引数のオブジェクト（point1・point2 など）です");
                item = CallTool(new JsonObject { ["name"] = name, ["arguments"] = q });
            }
            catch (ToolArgumentException tae)
            {
                var ru = JsonOut.Envelope(name, UgcExit.Usage);
                ru["error"] = tae.Message;
                item = ToolResult(name, ru, UgcExit.Usage);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // 1 件の想定外の例外でまとめが落ちないよう、その件だけ失敗にして残りを続ける。
                var rf = JsonOut.Envelope(name, UgcExit.Failed);
                rf["error"] = $"計算できませんでした（{e.GetType().Name}: {e.Message}）";
                item = ToolResult(name, rf, UgcExit.Failed);
            }
            // When structuredContent is missing it is treated as empty. The exit code then falls
            // back to 1 for an error and 0 otherwise.
            var sc = item["structuredContent"] as JsonObject ?? new JsonObject();
            bool isErr = item["isError"]?.GetValue<bool>() ?? false;
            int exit = sc["exit"]?.GetValue<int>() ?? (isErr ? (int)UgcExit.Failed : (int)UgcExit.Ok);
            exits.Add(exit);
            if (isErr) errN++; else okN++;
            // Quota is overwritten by every element that reports one, so the last such element
            // wins.
            if (sc["quota"] is JsonNode qHit) quota = qHit.DeepClone();
            // The element's index and input are echoed back, so each result can be matched to what
            // was sent.
            items.Add(new JsonObject { ["index"] = i, ["isError"] = isErr, ["input"] = pts[i]?.DeepClone(), ["result"] = sc.DeepClone() });
            // 警告・出典は重複を除いて別にまとめ、残りの行を件ごとの文にする。
            var itemText = item["content"]?[0]?["text"]?.GetValue<string>() ?? "";
            var lines = new List<string>();
            // Warning lines and source lines are kept once each, with duplicates dropped.
            // Daily-free lines are dropped here and replaced by a single remaining-count line at
            // the end. Other non-empty lines stay with the element.
            foreach (var ln in itemText.Split('\n'))
            {
                if (ln.StartsWith("警告: ", StringComparison.Ordinal)) { if (!warnings.Contains(ln)) warnings.Add(ln); }
                else if (ln.StartsWith("出典", StringComparison.Ordinal) || ln.StartsWith("今日の無料", StringComparison.Ordinal)
                    || ln.StartsWith("本ソフトウェア", StringComparison.Ordinal)) { if (!ln.StartsWith("今日の無料", StringComparison.Ordinal) && !sources.Contains(ln)) sources.Add(ln); }
                else if (ln.Length > 0) lines.Add(ln);
            }
            // A failed element reads like "[3] ✕ first line", and its following lines are indented
            // by four spaces.
            notes.Add($"[{i}]{(isErr ? " ✕" : "")} {string.Join("\n    ", lines)}");
        }
        // 全件が同じ番号で失敗したなら、その番号をそのまま返す。
        var allExit = (UgcExit)(errN == 0 ? (int)UgcExit.Ok : okN == 0 && exits.Count == 1 ? exits.First() : okN == 0 ? (int)UgcExit.Failed : (int)UgcExit.Partial);
        var extra = JsonOut.Envelope(name, allExit);
        extra["status"] = errN == 0 ? "ok" : okN == 0 ? "failed" : "partial";
        extra["batch"] = new JsonObject { ["count"] = pts.Count, ["ok"] = okN, ["failed"] = errN, ["limit"] = BatchLimit };
        extra["items"] = items;
        if (quota is not null) extra["quota"] = quota;
        // WithExpiry adds nothing here because items is set. The first text block is replaced
        // below in any case.
        var res = ToolResult(name, extra, allExit);
        // 警告、まとめの行、件ごとの文、出典の順に 1 枚の文にする。
        var summary = new List<string>(warnings) { $"{pts.Count} {(key == "pairs" ? "組" : key == "events" ? "件" : "点")}をまとめて計算（成功 {okN}・誤り {errN}。結果は items の順＝{key} の順）" };
        summary.AddRange(notes);
        summary.AddRange(sources);
        // The remaining-count line appears only when the last quota seen has a remaining field.
        if (quota?["remaining"] is JsonNode remaining)
            summary.Add($"今日の無料の残り {remaining}／{quota!["limit"]}（点ごとに 1 回）");
        if (items.Any(x => x?["result"]?["status"]?.GetValue<string>() == "license_required"))
            summary.Add("今日の無料の回数を使い切った点は license_required です。ライセンス・試用なら無制限です。");
        // Only the summary block is rewritten; the second block keeps the serialized JSON.
        res["content"]![0]!["text"] = string.Join("\n", summary);
        return res;
    }

    /// <summary>ugc_open。コマンドと引数を UgcOpen に渡して同じプロセスで動かす。</summary>
    static JsonObject CallOpen(JsonObject args)
    {
        List<string> argv;
        try
        {
            // Only command and args are accepted, and any other key ends the call with a Usage
            // result.
            foreach (var k in args.Select(kv => kv.Key))
                if (k is not ("command" or "args")) throw new ToolArgumentException("知らない引数です: " + k + "（使える引数: command・args）");
            var command = Str(args, "command", required: true)!;
            var rest = args["args"] is null ? new List<string>() : StrList(args, "args", required: false) ?? new List<string>();
            // Options that write files, change the output or open again are refused, including the
            // --out=… and --report=… forms.
            foreach (var r in rest)
                if (r is "--out" or "--log" or "-open" or "--merge" or "--report" or "--json" or "--open" or "--overwrite" || r.StartsWith("--out=") || r.StartsWith("--report="))
                    throw new ToolArgumentException("ugc_open では " + r + " は使えません（ファイルを書かない・-open は付けなくてよい）");
            // For example, quake_at becomes ["quake", "at", …rest] and acrs_show becomes ["acrs",
            // "show", …rest]. The plain commands are passed first, unchanged.
            argv = command switch
            {
                "check" or "point" or "geoid" or "convert" or "measure" or "inspect" or "geometry" or "diff" or "info"
                    => [command, .. rest],
                "quake_at" or "quake_list" or "quake_max" or "quake_map"
                    => ["quake", command["quake_".Length..], .. rest],
                "acrs_show" => ["acrs", "show", .. rest],
                "acrs_audit" => ["acrs", "audit", .. rest],
                _ => throw new ToolArgumentException("知らない command です: " + command),
            };
            // convert always runs with --dry-run here, so this path never asks it to write output.
            if (command == "convert") argv.Add("--dry-run");
        }
        catch (ToolArgumentException e)
        {
            var ru = JsonOut.Envelope("ugc_open", UgcExit.Usage);
            ru["error"] = e.Message;
            return ToolResult("ugc_open", ru, UgcExit.Usage);
        }
        (int exit, JsonObject body) res;
        // Holding Gate means this run never overlaps RunUgc or the licence refresh, which take the
        // same lock.
        lock (Gate)
        {
            using (UgcConsole.Redirect(new StringWriter()))   // 出力された文は捨てる
            {
                // A UsageException from the run becomes exit 2 with opened=false, instead of
                // escaping to the caller.
                try { res = UgcOpen.Run(argv, _license, true); }
                catch (UsageException ue)
                {
                    var ru2 = JsonOut.Envelope("open", UgcExit.Usage);
                    ru2["opened"] = false;
                    ru2["error"] = ue.Message;
                    res = ((int)UgcExit.Usage, ru2);
                }
            }
            // MCP の応答には handoff を載せない。
            res.body.Remove("handoff");
            return ToolResult("ugc_open", res.body, (UgcExit)res.exit);
        }
    }

    /// <summary>ライセンスを読み直してから、同じ引数で CallTool を呼ぶ。</summary>
    static JsonObject RefreshLicense(JsonObject p)
    {
        // Only the refresh itself holds Gate; the lock is released before CallTool, which may take
        // Gate again through RunUgc.
        lock (Gate) _license.Refresh();
        return CallTool(p);
    }

    /// <summary>
    /// 引数列を Program の入口で実行し、{exit, body} にする。標準出力を捕まえ、
    /// JSON として読む。
    /// </summary>
    static (int exit, JsonObject? body) RunUgc(string tool, List<string> argv)
    {
        lock (Gate)
        {
            var capture = new StringWriter();
            int exit;
            using (UgcConsole.Redirect(capture))
            {
                UgcArgs ar;
                // A parse failure returns exit 2 with an error envelope, and Program.Dispatch is
                // never reached.
                try { ar = UgcArgs.Parse(argv); }
                catch (UsageException e)
                {
                    var ru = JsonOut.Envelope(tool, UgcExit.Usage);
                    ru["error"] = e.Message;
                    return ((int)UgcExit.Usage, ru);
                }
                // Whatever Dispatch prints goes into capture, and its return value becomes the
                // exit code.
                exit = Program.Dispatch(ar, _license);
            }
            var text = capture.ToString().Trim();
            // Empty output gives a null body, which the caller must handle.
            try { return (exit, text.Length == 0 ? null : JsonNode.Parse(text) as JsonObject); }
            catch (JsonException)
            {
                // JSON として読めないとき: サーバーを落とさず、文をそのまま error に入れる
                var re = JsonOut.Envelope(tool, (UgcExit)exit);
                re["error"] = text;
                return (exit, re);
            }
        }
    }

    /// <summary>
    /// Builds an envelope with a fixed "no result" error for the given exit; it suits the null body
    /// that RunUgc gives for empty output.
    /// </summary>
    static JsonObject Fallback(string tool, int exit)
    {
        var rv = JsonOut.Envelope(tool, (UgcExit)exit);
        rv["error"] = "結果がありませんでした";
        return rv;
    }

    /// <summary>structuredContent を MCP の応答にする（要約の文と JSON の文の 2 つ）。</summary>
    static JsonObject ToolResult(string tool, JsonObject structured, UgcExit exit)
    {
        // Only Usage, Failed and License set isError, so Ok and Partial results are not marked as
        // errors.
        bool isError = exit is UgcExit.Usage or UgcExit.Failed or UgcExit.License;
        return new JsonObject
        {
            ["content"] = new JsonArray(
                new JsonObject { ["type"] = "text", ["text"] = WithExpiry(Summary(tool, structured), structured) },
                new JsonObject { ["type"] = "text", ["text"] = JsonOut.Serialize(structured) }),
            ["structuredContent"] = structured,
            ["isError"] = isError,
        };
    }

    /// <summary>要約の前に、期限の警告を添える（まとめの結果には添えない）。</summary>
    static string WithExpiry(string text, JsonObject structured)
    {
        // Each expiry warning becomes its own "警告: " line above the summary. Batch results with
        // items get none here, because the elements' warnings are already collected from their
        // text.
        var warns = SpotCommands.ExpiryWarnings(structured);
        if (warns.Count != 0 && structured["items"] is null)
            return string.Join("", warns.Select(x => "警告: " + x + "\n")) + text;
        return text;
    }
}
