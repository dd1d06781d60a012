/*
 * Builds the tool list entries and turns each tools/call request into an argument list for the ugc
 * command-line program, then runs it and wraps the result. CallTool reads the tool name and
 * arguments and sends the call to one of three paths: the open call, batch calls that fan out over
 * points, pairs or events, or the continuation tool that decodes a cursor and calls CallTool
 * again. Otherwise a per-tool builder assembles argv, and argument errors become a usage envelope
 * with exit 2 instead of a protocol error. Pageable tools run once and cache the parsed payload
 * under a key built from their arguments, so later pages are cut from the cache. Quake map results
 * can also carry a PNG heat map as an extra content block.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GeoConverterJP.Services;

namespace GeoConverterJP.Ugc;

public static partial class McpServer
{
    /// <summary>
    /// Schema for a batch property: an array of 1 to BatchLimit entries, where each entry may be an
    /// array or an object.
    /// </summary>
    private static JsonObject BatchSchema(string description) => new()
    {
        ["type"] = "array",
        ["minItems"] = 1,
        ["maxItems"] = BatchLimit,
        ["items"] = new JsonObject { ["type"] = new JsonArray("array", "object") },
        ["description"] = description,
    };

    /// <summary>地点か file を取るツールの値の条件</summary>
    private static JsonObject SpotProps(JsonObject extra)
    {
        // Local helpers that build a one-line schema for a string or number property with its
        // description.
        static JsonObject S(string d) => new() { ["type"] = "string", ["description"] = d };
        static JsonObject N(string d) => new() { ["type"] = "number", ["description"] = d };
        var p = new JsonObject
        {
            ["value1"] = N("緯度（度）または X・北（m）"),
            ["value2"] = N("経度（度）または Y・東（m）"),
            ["from"] = S("地点（または file）の座標系（例 jgd2011・jgd2011:jp:9・wgs84）。file で .acrs があれば省略可"),
            ["file"] = S("点のファイル（多数点・有料。value1／value2 の代わり）。許可フォルダの中だけ"),
            ["out"] = S("file の全件を書く CSV（有料）"),
        };
        // ``extra`` の値は親を 1 つしか持てない。足す前にほどく
        foreach (var kv in extra.ToList())
        {
            // A JsonNode that still belongs to extra cannot be assigned into p, so each entry is
            // detached first. ToList snapshots the pairs so the removal does not break the
            // enumeration. An extra key with the same name as a base key replaces it.
            extra.Remove(kv.Key);
            p[kv.Key] = kv.Value;
        }
        return p;
    }

    /// <summary>
    /// Wraps a tool's input schema in a tool descriptor whose output schema always requires ugc,
    /// command and exit.
    /// </summary>
    private static JsonObject Tool(string name, string title, string description,
                                          JsonObject input, JsonObject annotations)
    {
        // Changes the caller's annotations object, so the title appears both at the top level and
        // inside annotations.
        annotations["title"] = title;
        return new JsonObject
        {
            ["name"] = name,
            ["title"] = title,
            ["description"] = description,
            ["inputSchema"] = input,
            ["outputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["ugc"] = new JsonObject { ["type"] = "string" },
                    ["command"] = new JsonObject { ["type"] = "string" },
                    ["exit"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "0 成功・1 失敗・2 使い方の誤り・3 足りない情報"
                                          + "・4 ライセンスが要る・5 成功と失敗の混在",
                    },
                },
                ["required"] = new JsonArray("ugc", "command", "exit"),
            },
            ["annotations"] = annotations,
        };
    }

    /// <summary>ugc 本体を呼ぶ</summary>
    private static JsonObject CallTool(JsonObject p)
    {
        // A missing name is a JSON-RPC invalid-params error (-32602), not a tool result. Missing
        // or non-object arguments become an empty object, so later lookups never see null.
        var name = p?["name"]?.GetValue<string>()
            ?? throw new RpcException(-32602, "name がありません");
        var args = p["arguments"] as JsonObject ?? [];

        if (name == "ugc_open") return CallOpen(args);
        // A quake call with events is checked before BatchKey, which would otherwise choose points
        // for ugc_quake.
        if (name == "ugc_quake" && args.ContainsKey("events"))
            return CallBatch(name, args, "events");

        // The batch path is taken only when the call actually carries the batch property. A plain
        // call to the same tool falls through to the single-call path.
        if (BatchKey(name) is { } batchKey && args.ContainsKey(batchKey))
            return CallBatch(name, args, batchKey);

        if (name == NextTool)
        {
            // The cursor must be a JSON string that decodes to a tool name and its inner
            // arguments, and that tool must be pageable. A number, null, a malformed cursor or a
            // non-pageable tool all produce the same usage envelope.
            if (DecodeCursor(args["cursor"] is JsonValue cv
                             && cv.TryGetValue<string>(out var c) ? c : null) is not (var tool, var inner)
                || !Pageable.Contains(tool))
            {
                var body = JsonOut.Envelope(name, UgcExit.Usage);
                body["error"] = "cursor が読めません。前の応答の nextCursor をそのまま渡してください";
                return ToolResult(name, body, UgcExit.Usage);
            }
            // Re-enters CallTool with the arguments stored in the cursor, so the continued page
            // goes through the same building, caching and paging as the first call.
            return CallTool(new JsonObject
            {
                ["name"] = tool,
                ["arguments"] = inner,
            });
        }

        // Declared outside the try so that the paging and plain paths below can assign them.
        int exit;
        JsonObject? payload;
        List<string> argv;
        try
        {
            // Each case passes Build the argument names the tool accepts and a lambda that
            // assembles argv. An unknown name throws RpcException, which the catch below does not
            // handle, so it reaches the caller as a protocol error.
            argv = name switch
            {
                "ugc_info" => Build(args, [], () => [
                            "info",
                        ]),
                "ugc_list" => Build(args, ["what", "format"], () =>
                    {
                        // The true argument marks the value as required, which is why the result
                        // is used with the null-forgiving operator.
                        var a = new List<string> { "list", Str(args, "what", true)! };
                        Opt(a, "--format", Str(args, "format"));
                        return a;
                    }),
                "ugc_check" => Build(args, ["inputs", "from", "in_acrs"], () =>
                    {
                        var a = new List<string> { "check" };
                        Opt(a, "--from", Str(args, "from"));
                        Opt(a, "--in-acrs", Str(args, "in_acrs"));
                        return Positional(a, StrList(args, "inputs", true)!);
                    }),
                "ugc_point" => Build(args,
                    ["value1", "value2", "height", "height_kind", "from", "to", "pos2jgd", "date"], () =>
                    {
                        var a = new List<string> { "point" };
                        Opt(a, "--from", Str(args, "from", true));
                        // A list of targets becomes one comma-separated option, for example
                        // ["jgd2011","wgs84"] gives --to jgd2011,wgs84.
                        Opt(a, "--to", string.Join(",", StrList(args, "to", true)!));
                        Opt(a, "--pos2jgd", Str(args, "pos2jgd"));
                        Opt(a, "--date", Str(args, "date"));
                        Opt(a, "--height", Str(args, "height_kind"));
                        // Order is fixed: value1, value2, then height only when it is given.
                        var rest = new List<string> { Num(args, "value1", true)!, Num(args, "value2", true)! };
                        if (Num(args, "height") is { } h) rest.Add(h);
                        return Positional(a, rest);
                    }),
                "ugc_measure" => Build(args,
                    ["operation", "point1", "point2", "crs", "crs2", "axis",
                     "height_kind", "distance", "azimuth", "grid", "dms"], () =>
                    {
                        // The operation becomes the ugc subcommand, for example measure distance.
                        var op = Str(args, "operation", true)!;
                        var a = new List<string> { "measure", op };
                        Opt(a, "--crs", Str(args, "crs", true));
                        Opt(a, "--crs2", Str(args, "crs2"));
                        Opt(a, "--axis", Str(args, "axis"));
                        Opt(a, "--height", Str(args, "height_kind"));
                        Opt(a, "--distance", Num(args, "distance"));
                        Opt(a, "--azimuth", Num(args, "azimuth"));
                        // Flags are added only for true. False and absent give the same argv.
                        if (Bool(args, "grid") == true) a.Add("--grid");
                        if (Bool(args, "dms") == true) a.Add("--dms");
                        // point1 is required and point2 is optional, so one or two positional
                        // points follow the options.
                        var points = new List<string> { PointArg(args, "point1", true)! };
                        if (PointArg(args, "point2", false) is { } p2) points.Add(p2);
                        return Positional(a, points);
                    }),
                "ugc_acrs_audit" => Build(args,
                    ["inputs", "report", "suggest", "offset", "limit"], () =>
                    {
                        var a = new List<string> { "acrs", "audit" };
                        // The program is always asked for up to _maxItems items. The caller's
                        // offset and limit never reach argv and are applied later when the page is
                        // cut.
                        Opt(a, "--limit", _maxItems.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        Opt(a, "--report", Str(args, "report"));
                        if (Bool(args, "suggest") == true) a.Add("--suggest");
                        return Positional(a, StrList(args, "inputs", true)!);
                    }),
                "ugc_acrs_apply" => Build(args, ["audit", "answers", "dry_run"], () =>
                    {
                        var a = new List<string> { "acrs", "apply" };
                        Opt(a, "--answers", Str(args, "answers", true));
                        if (Bool(args, "dry_run") == true) a.Add("--dry-run");
                        return Positional(a, [Str(args, "audit", true)!]);
                    }),
                "ugc_geometry" => Build(args,
                    ["operation", "file", "method", "per_feature", "from", "out", "offset", "limit"], () =>
                    {
                        var a = new List<string> { "geometry", Str(args, "operation", true)! };
                        Opt(a, "--limit", _maxItems.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        Opt(a, "--method", Str(args, "method"));
                        Opt(a, "--from", Str(args, "from"));
                        Opt(a, "--out", Str(args, "out"));
                        if (Bool(args, "per_feature") == true) a.Add("--per-feature");
                        var f = Str(args, "file", true)!;
                        // A wildcard pattern in file is rejected here, before anything runs.
                        if (Glob.HasWildcard(f)) throw new ToolArgumentException(
                            "ugc_geometry は 1 回 1 ファイルです（パターンは使えません）");
                        return Positional(a, [f]);
                    }),
                "ugc_diff" => Build(args,
                    ["old", "new", "key", "crs", "as_is", "threshold", "from", "out", "offset", "limit"], () =>
                    {
                        var a = new List<string> { "diff" };
                        Opt(a, "--limit", _maxItems.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        Opt(a, "--key", Str(args, "key", true));
                        Opt(a, "--crs", Str(args, "crs"));
                        if (Bool(args, "as_is") == true) a.Add("--as-is");
                        Opt(a, "--threshold", Num(args, "threshold"));
                        Opt(a, "--from", Str(args, "from"));
                        Opt(a, "--out", Str(args, "out"));
                        return Positional(a, [Str(args, "old", true)!, Str(args, "new", true)!]);
                    }),
                "ugc_convert" => Build(args,
                    ["inputs", "to", "crs", "out", "merge", "from", "in_acrs",
                     "pos2jgd", "out_acrs", "write_out_acrs", "overwrite", "dry_run"], () =>
                    {
                        var a = new List<string> { "convert" };
                        // ``merge`` があるときは ``to`` は要らない
                        Opt(a, "--to", Str(args, "to", Str(args, "merge") is null));
                        Opt(a, "--merge", Str(args, "merge"));
                        var cs = StrList(args, "crs");
                        if (cs is not null) Opt(a, "--crs", string.Join(",", cs));
                        Opt(a, "--out", Str(args, "out"));
                        Opt(a, "--from", Str(args, "from"));
                        Opt(a, "--in-acrs", Str(args, "in_acrs"));
                        Opt(a, "--pos2jgd", Str(args, "pos2jgd"));
                        Opt(a, "--out-acrs", Str(args, "out_acrs"));
                        // ``write_out_acrs`` が ``false`` のときだけ ``--no-out-acrs``
                        if (Bool(args, "write_out_acrs") == false) a.Add("--no-out-acrs");
                        if (Bool(args, "overwrite") == true) a.Add("--overwrite");
                        if (Bool(args, "dry_run") == true) a.Add("--dry-run");
                        return Positional(a, StrList(args, "inputs", true)!);
                    }),
                "ugc_geoid" => Build(args,
                    ["operation", "value1", "value2", "from", "file", "out"], () =>
                    {
                        // ``max`` は場所を取らない
                        var operation = Str(args, "operation") ?? "at";
                        if (operation == "max")
                        {
                            // max runs with no location, so giving a point, file or from is
                            // reported as a usage error.
                            if (args["value1"] != null || args["value2"] != null
                                || args["file"] != null || args["from"] != null)
                                throw new ToolArgumentException(
                                    "operation=max に地点・file・from は要りません");
                            return ["geoid", "max"];
                        }
                        if (operation != "at")
                            throw new ToolArgumentException("operation は at か max です");
                        // SpotArgv appends the location arguments (point or file) after the given
                        // prefix.
                        return SpotArgv(["geoid"], args);
                    }),
                "ugc_inspect" => Build(args,
                    ["value1", "value2", "from", "file", "out"], () =>
                        SpotArgv(["inspect"], args)),
                "ugc_quake" => Build(args,
                    ["operation", "value1", "value2", "from", "event", "file", "out"], () =>
                    {
                        var op = Str(args, "operation", true)!;
                        var a = new List<string> { "quake", op };
                        Opt(a, "--event", Str(args, "event"));
                        // Only the at operation takes a location. Other operations rely on event
                        // alone and reject value1 or file.
                        if (op == "at") return SpotArgv(a, args);
                        if (args["value1"] != null || args["file"] != null)
                            throw new ToolArgumentException(
                                "operation=" + op + " に地点・file は要りません（event だけ）");
                        return a;
                    }),
                "ugc_acrs_show" => Build(args, ["file"], () =>
                        Positional(["acrs", "show"], [Str(args, "file", true)!])),
                "ugc_acrs_set" => Build(args,
                    ["file", "crs", "axis", "height", "geoid", "encoding", "overwrite"], () =>
                    {
                        var a = new List<string> { "acrs", "set" };
                        Opt(a, "--crs", Str(args, "crs", true));
                        Opt(a, "--axis", Str(args, "axis"));
                        Opt(a, "--height", Str(args, "height"));
                        Opt(a, "--geoid", Str(args, "geoid"));
                        Opt(a, "--encoding", Str(args, "encoding"));
                        if (Bool(args, "overwrite") == true) a.Add("--overwrite");
                        return Positional(a, [Str(args, "file", true)!]);
                    }),
                _ => throw new RpcException(-32602, "知らないツールです: " + name),
            };
        }
        catch (ToolArgumentException ex)
        {
            // Argument errors from any builder become a normal tool result with exit 2 and the
            // message in error, so the client can correct the call.
            var raw = JsonOut.Envelope(name, UgcExit.Usage);
            raw["error"] = ex.Message;
            return ToolResult(name, raw, UgcExit.Usage);
        }

        if (Pageable.Contains(name))
        {
            int offset, limit;
            // Offset defaults to 0 and is parsed with the invariant culture. A
            // ToolArgumentException raised while reading offset or limit is answered with the same
            // usage envelope.
            try { (offset, limit) = (int.Parse(OffsetArg(args) ?? "0", System.Globalization.CultureInfo.InvariantCulture), PageArg(args)); }
            catch (ToolArgumentException ex)
            {
                var raw = JsonOut.Envelope(name, UgcExit.Usage);
                raw["error"] = ex.Message;
                return ToolResult(name, raw, UgcExit.Usage);
            }

            // Offset and limit are removed so that every page of one query shares the same cache
            // key. report and out are removed too. For example, {"inputs":["a.csv"],"offset":50}
            // gives the key ugc_acrs_audit, a newline, then {"inputs":["a.csv"]}. The key follows
            // the JSON text, so the same arguments in a different property order produce a
            // different key.
            var opts = (JsonObject)args.DeepClone();
            foreach (var k in new[] { "offset", "limit", "report", "out" }) opts.Remove(k);
            var key = name + "\n" + opts.ToJsonString();

            // The cache is read only for later pages (offset above 0), so a first page always runs
            // ugc again and refreshes the entry. Geometry and diff pages are never served from the
            // cache while the license is locked.
            var cached = offset <= 0 || (name is "ugc_geometry" or "ugc_diff") && !_license!.IsUnlocked
                ? null : Remembered(key);
            var hit = cached is not null;
            if (cached is null)
            {
                (exit, payload) = RunUgc(name, argv);
                // Only payloads that contain an item list are remembered. The first run is stored
                // even when it was not a cache hit.
                if (payload is not null && Items(name, payload) is not null)
                    Remember(key, exit, payload);
                cached = (exit, payload);
            }
            (exit, var found) = cached.Value;
            // ``found`` は覚えているときの共有オブジェクトだから、切り取りの前に複写する
            payload = found is not null ? Page(name, (JsonObject)found.DeepClone(), offset, limit, args, hit) : null;
        }
        else
        {
            (exit, payload) = RunUgc(name, argv);
        }

        // Info results also list the sandbox root folders, which are the only places file
        // arguments may point to.
        if (name == "ugc_info" && payload is not null)
            payload["allowedFolders"] = new JsonArray(UgcSandbox.Roots.Select(
                r => (JsonNode?)JsonValue.Create(r)).ToArray());

        // When ugc produced no parsable payload, Fallback builds the body from the exit code
        // alone.
        var result = ToolResult(name, payload ?? Fallback(name, exit), (UgcExit)exit);

        // Only a successful map operation gets an image. If the event id is missing, cannot be
        // resolved, or the heat map returns null, the text result is returned alone.
        if (name == "ugc_quake" && exit == (int)UgcExit.Ok && payload?["operation"]?.GetValue<string>() == "map")
        {
            var id = payload["result"]?["id"]?.GetValue<string>();
            if (id is not null && QuakeLookup.Resolve(id, out _) is { } quakeEvent && SpotCommands.Heatmap(quakeEvent) is { } png)
                ((JsonArray)result["content"]!).Add(new JsonObject
                {
                    ["type"] = "image",
                    ["data"] = Convert.ToBase64String(png),
                    ["mimeType"] = "image/png",
                });
        }

        // The image, when present, follows the existing entries in content.
        return result;
    }

    /// <summary>一括投入でばらす値のプロパティの名前</summary>
    private static string? BatchKey(string tool) => tool switch
    {
        "ugc_point" or "ugc_geoid" or "ugc_quake" => "points",
        "ugc_measure" => "pairs",
        _ => null,
    };
}
