/*
 * Runs ugc mcp as a child process. Each test writes all its JSON-RPC lines to stdin, closes it,
 * then parses each stdout line as one reply keyed by id. The gate is on and the HOME is fresh, so
 * counted tools work while tools that need a license return exit 4 inside the tool result. The
 * tests cover initialize, tools/list, turning tool arguments into command lines, batches, paging
 * with ugc_next, the --allow folder boundary including symbolic links, and JSON-RPC error codes.
 */
using System.Text.Json.Nodes;

namespace Ugc.Tests;

/// <summary>
/// ugc mcp: 別のプロセスで起動し、標準入力に 1 行ずつ JSON-RPC を書いて応答を読む
/// （Init がゲートを有効にするので未登録。数える計算は HOME ごとに 64 回まで）。
/// </summary>
public class McpTests
{
    /// <summary>許可フォルダ 1 つで ugc mcp を動かし、行を送って応答の行を返す（id → 応答）</summary>
    private static Dictionary<int, JsonObject> Serve(string allow, params string[] lines)
    {
        // Each Serve starts a new process with a new home, so nothing carries between Serve calls
        // except files in the folders. The server must exit 0 once stdin closes.
        var (exit, output, _) = Cli.Process(Cli.NewHome(), lines, "mcp", "--allow", allow);
        Assert.Equal(0, exit);
        // One reply per line; blank lines are dropped.
        var replies = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => (JsonObject)JsonNode.Parse(l)!).ToList();
        // id の無い誤り（読めない行）は -1 に置く
        return replies.ToDictionary(r => r["id"]?.GetValue<int>() ?? -1);
    }

    /// <summary>
    /// The arguments are deep-cloned because a JsonNode can have only one parent.
    /// PagesThroughUgcNext sends the same audit object twice.
    /// </summary>
    private static string Call(int id, string tool, JsonObject args) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = "tools/call", ["params"] = new JsonObject { ["name"] = tool, ["arguments"] = args.DeepClone() } }.ToJsonString();

    /// <summary>tools/call の structuredContent</summary>
    private static JsonObject Sc(JsonObject reply) => (JsonObject)reply["result"]!["structuredContent"]!;

    /// <summary>
    /// Writes Cli.Sima under each given name; with no names the folder is empty.
    /// </summary>
    private static string NewFolder(params string[] sims)
    {
        var dir = Directory.CreateTempSubdirectory("ugc-mcp-").FullName;
        foreach (var n in sims) File.WriteAllText(Path.Combine(dir, n), Cli.Sima);
        return dir;
    }

    [Fact]
    public void ServesInitializeToolsListAndACall()
    {
        // Five lines go in but only ids 1, 2 and 3 may come back. The notification and id 9 get no
        // reply.
        var r = Serve(NewFolder(),
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26"}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            // method が文字列でない行は、method の無い行と同じく答えずに次へ進む
            """{"jsonrpc":"2.0","id":9,"method":5}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            Call(3, "ugc_point", new JsonObject { ["from"] = "jgd2011", ["to"] = "jgd2011:jp:9", ["value1"] = 35.681236, ["value2"] = 139.767125 }));
        // 通知には答えない
        Assert.Equal(3, r.Count);
        Assert.Equal("2025-03-26", r[1]["result"]!["protocolVersion"]!.GetValue<string>());
        Assert.Equal("ugc", r[1]["result"]!["serverInfo"]!["name"]!.GetValue<string>());
        var tools = r[2]["result"]!["tools"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()).ToList();
        // tools/list must return exactly 17 tools.
        Assert.Equal(17, tools.Count);
        Assert.Contains("ugc_next", tools);
        Assert.False(r[3]["result"]!["isError"]!.GetValue<bool>());
        var p = Sc(r[3])["results"]![0]!;
        // The zone-9 result matches Cli.Sima's P1 to 3 decimals.
        Assert.Equal(-35363.2377, p["x"]!.GetValue<double>(), 3);
        Assert.Equal(-5992.9196, p["y"]!.GetValue<double>(), 3);
    }

    /// <summary>引数の組み立て（Build・Opt・PointArg・Num）と、点のまとめ・地図の画像</summary>
    [Fact]
    public void BuildsTheCommandLineFromArguments()
    {
        // Calls 1 to 3 are usage errors: an unknown argument, a string for value1, and point1 with
        // a single number. Each must come back as isError with exit 2, and the error must name the
        // argument.
        var r = Serve(NewFolder(),
            // 知らない引数・型の違いは使い方の誤り（exit 2）の結果
            Call(1, "ugc_list", new JsonObject { ["what"] = "formats", ["bogus"] = 1 }),
            Call(2, "ugc_point", new JsonObject { ["from"] = "jgd2011", ["to"] = "wgs84", ["value1"] = "35.68", ["value2"] = 139.76 }),
            Call(3, "ugc_measure", new JsonObject { ["operation"] = "distance", ["crs"] = "jgd2011", ["point1"] = new JsonArray(35.68), ["point2"] = new JsonArray(34.70, 135.49) }),
            // 無い任意の値（height・point2 の無い destination の distance／azimuth）は argv に残らない
            Call(4, "ugc_measure", new JsonObject { ["operation"] = "destination", ["crs"] = "jgd2011", ["point1"] = new JsonArray(35.681236, 139.767125), ["distance"] = 1000, ["azimuth"] = 45 }),
            // points は 1 点ずつ呼び、誤りの点があっても残りを返す（一部だけ成功: 5）
            Call(5, "ugc_point", new JsonObject { ["from"] = "jgd2011", ["to"] = "wgs84", ["points"] = new JsonArray(new JsonArray(35.681236, 139.767125), new JsonArray(34.702485, 135.495951, 10), new JsonArray(1)) }),
            Call(6, "ugc_quake", new JsonObject { ["operation"] = "map", ["event"] = "jgd2011:7" }));
        Assert.Contains("bogus", Sc(r[1])["error"]!.GetValue<string>());
        foreach (var id in new[] { 1, 2, 3 })
        {
            Assert.True(r[id]["result"]!["isError"]!.GetValue<bool>());
            Assert.Equal(2, Sc(r[id])["exit"]!.GetValue<int>());
        }
        Assert.StartsWith("value1", Sc(r[2])["error"]!.GetValue<string>());
        Assert.StartsWith("point1", Sc(r[3])["error"]!.GetValue<string>());
        // 1000 m at 45° moves about 707 m north, roughly 0.0064°, so 35.681236 becomes about
        // 35.6876.
        Assert.Equal(35.6876, Sc(r[4])["result"]!["destination"]!["lat"]!.GetValue<double>(), 4);
        var batch = Sc(r[5]);
        // The third point has one value and fails, while the other two succeed. The batch reports
        // ok 2 with exit 5, and the second item keeps its height of 10.
        Assert.Equal(5, batch["exit"]!.GetValue<int>());
        Assert.Equal(2, batch["batch"]!["ok"]!.GetValue<int>());
        Assert.Equal(10, batch["items"]![1]!["result"]!["input"]!["height"]!.GetValue<double>());
        Assert.True(batch["items"]![2]!["isError"]!.GetValue<bool>());
        var map = r[6]["result"]!["content"]!.AsArray();
        // The map reply's third content item must be an image/png.
        Assert.Equal("image/png", map[2]!["mimeType"]!.GetValue<string>());
    }

    /// <summary>長い結果は 20 件（limit）ずつ。nextCursor を ugc_next に渡すと、覚えた結果から続きを切る</summary>
    [Fact]
    public void PagesThroughUgcNext()
    {
        // Three SIMA files with limit 2 give 2 files on the first page and truncated 1.
        var dir = NewFolder("a.sim", "b.sim", "c.sim");
        var audit = new JsonObject { ["inputs"] = Path.Combine(dir, "*.sim"), ["limit"] = 2 };
        var first = Serve(dir, Call(1, "ugc_acrs_audit", audit))[1];
        var cursor = Sc(first)["nextCursor"]!.GetValue<string>();
        Assert.Equal(2, Sc(first)["files"]!.AsArray().Count);
        Assert.Equal(1, Sc(first)["truncated"]!.GetValue<int>());

        // A cursor from the first server is accepted by a second one after the same audit call is
        // repeated there. The made-up cursor "x" gives exit 2.
        var r = Serve(dir,
            Call(1, "ugc_acrs_audit", audit),
            Call(2, "ugc_next", new JsonObject { ["cursor"] = cursor }),
            Call(3, "ugc_next", new JsonObject { ["cursor"] = "x" }));
        var next = Sc(r[2]);
        Assert.Equal(Path.Combine(dir, "c.sim"), next["files"]![0]!["file"]!.GetValue<string>());
        // The last page is c.sim. The summary still counts all 3 files, the page is marked cached,
        // and there is no nextCursor.
        Assert.Equal(3, next["summary"]!["files"]!.GetValue<int>());
        Assert.True(next["cached"]!.GetValue<bool>());
        Assert.Null(next["nextCursor"]);
        Assert.Equal(2, Sc(r[3])["exit"]!.GetValue<int>());
    }

    /// <summary>許可フォルダの外・ライセンスの要る計算・JSON-RPC の誤り</summary>
    [Fact]
    public void RefusesWhatItMayNotServe()
    {
        var dir = NewFolder("a.sim");
        var outside = NewFolder("b.sim");
        // The calls, in order: a file outside the allowed folder gives exit 2, convert inside it
        // needs a license (exit 4) and writes nothing, an unknown tool gives −32602, and
        // tools/call without a name also gives −32602. An unknown method gives −32601, and the
        // unparsable line gives −32700 under key −1.
        var r = Serve(dir,
            Call(1, "ugc_check", new JsonObject { ["inputs"] = Path.Combine(outside, "b.sim") }),
            Call(2, "ugc_convert", new JsonObject { ["inputs"] = Path.Combine(dir, "a.sim"), ["to"] = "csv", ["crs"] = "wgs84", ["from"] = "jgd2011:jp:9" }),
            Call(3, "ugc_nope", new JsonObject()),
            """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{}}""",
            """{"jsonrpc":"2.0","id":5,"method":"resources/list"}""",
            "not json");
        Assert.Equal(2, Sc(r[1])["exit"]!.GetValue<int>());
        Assert.Contains("許可フォルダの外", Sc(r[1])["error"]!.GetValue<string>());
        Assert.Equal(4, Sc(r[2])["exit"]!.GetValue<int>());
        Assert.Equal("license_required", Sc(r[2])["status"]!.GetValue<string>());
        Assert.False(File.Exists(Path.Combine(dir, "a.csv")));
        Assert.Equal(-32602, r[3]["error"]!["code"]!.GetValue<int>());
        Assert.Equal(-32602, r[4]["error"]!["code"]!.GetValue<int>());
        Assert.Equal(-32601, r[5]["error"]!["code"]!.GetValue<int>());
        Assert.Equal(-32700, r[-1]["error"]!["code"]!.GetValue<int>());
    }

    /// <summary>許可フォルダの中のリンクが外を指すなら、読むのも書くのも断る</summary>
    [Fact]
    public void RefusesLinksThatLeadOutside()
    {
        // Three links lead outside: a file link, a folder link, and a sidecar link beside
        // linked.sim. Writing the sidecar of linked.sim would go through that last link.
        var dir = NewFolder("a.sim");
        var outside = NewFolder("secret.sim");
        File.WriteAllText(Path.Combine(outside, "victim.acrs"), "crs: jgd2011:jp:9\n");
        File.CreateSymbolicLink(Path.Combine(dir, "link.sim"), Path.Combine(outside, "secret.sim"));
        Directory.CreateSymbolicLink(Path.Combine(dir, "sub"), outside);
        File.CreateSymbolicLink(Path.Combine(dir, "linked.sim.acrs"), Path.Combine(outside, "victim.acrs"));
        File.WriteAllText(Path.Combine(dir, "linked.sim"), Cli.Sima);
        var r = Serve(dir,
            Call(1, "ugc_check", new JsonObject { ["inputs"] = Path.Combine(dir, "link.sim") }),
            Call(2, "ugc_acrs_show", new JsonObject { ["file"] = Path.Combine(dir, "sub", "secret.sim") }),
            Call(3, "ugc_acrs_set", new JsonObject { ["file"] = Path.Combine(dir, "linked.sim"), ["crs"] = "tokyo:jp:9", ["overwrite"] = true }),
            Call(4, "ugc_acrs_set", new JsonObject { ["file"] = Path.Combine(dir, "a.sim"), ["crs"] = "jgd2011:jp:9" }));
        foreach (var id in new[] { 1, 2, 3 })
        {
            Assert.Equal(2, Sc(r[id])["exit"]!.GetValue<int>());
            Assert.Contains("許可フォルダの外", Sc(r[id])["error"]!.GetValue<string>());
        }
        // The linked sidecar's target must still hold its original text, so acrs set with
        // overwrite must not have written through the link.
        Assert.Equal("crs: jgd2011:jp:9\n", File.ReadAllText(Path.Combine(outside, "victim.acrs")));
        // A plain file inside the folder still gets its sidecar.
        Assert.Equal(0, Sc(r[4])["exit"]!.GetValue<int>());
        Assert.True(File.Exists(Path.Combine(dir, "a.sim.acrs")));
    }
}
