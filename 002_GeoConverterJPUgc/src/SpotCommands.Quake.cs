/*
 * Implements the quake operations. They list the bundled events, give shifts at one point or for a
 * file, report the precomputed largest shift for an event or for the current-epoch grids, and
 * write an event's heatmap image. RunQuake dispatches on the first positional word and passes the
 * remaining words on. Event resolves the --event text shared by at, max and map. An ambiguous name
 * yields a missing_parameters envelope listing candidates and the exit code Missing, not an
 * exception. Every operation fills one envelope and then prints it as JSON or renders it as text.
 */
namespace GeoConverterJP.Ugc;

using System.Reflection;
using System.Text.Json.Nodes;
using GeoConverterJP.Services;
using static IxbeVo.Desktop.IxbeVoDesktop;
using GsiAttribution = IxbeVo.Desktop.GsiAttribution;
using J = SpotCommands;

/// <summary>ugc quake（地震時の補正。PatchJGD 国土地理院）。</summary>
public static partial class SpotCommands
{
    /// <summary>地震時の補正の出典。</summary>
    public const string QuakeAttribution = "出典: 国土地理院の地震時地殻変動補正パラメータ（PatchJGD）を加工して作成";

    /// <summary>全国最大の値の断り。</summary>
    public const string MaxNote =
        "補正パラメータの格子点（3 次メッシュの南西の角）の中での最大です。同梱データを作るときに計算した値です。";

    public static UgcExit RunQuake(UgcArgs a, List<string> rest, LicenseManager license)
    {
        // With no positional words at all, this is a usage error listing the four operations.
        var op = rest.FirstOrDefault()
                 ?? throw new UsageException("ugc quake list|at|max|map（ugc quake --help）");
        var tail = rest.Skip(1).ToList();
        return op switch
        {
            "list" => QuakeList(a, tail),
            "at" => QuakeAt(a, tail, license),
            "max" => QuakeMaxCmd(a, tail),
            "map" => QuakeMap(a, tail),
            _ => throw new UsageException("ugc quake の操作は list・at・max・map です（" + op + "）"),
        };
    }

    /// <summary>--event を解決する。見つからなければ候補つきで missing（3）を返す。</summary>
    private static QuakeEvent? Event(UgcArgs a, string command, bool required, out UgcExit? failed)
    {
        // failed stays null both on success and when an optional --event is absent, so callers
        // must test failed before treating a null result as "all events".
        failed = null;
        var text = a.Value("--event");
        if (text == null)
        {
            // When --event is optional and absent, null means no single event was chosen.
            if (required) throw new UsageException("--event がありません（地震の ID か名前。一覧は ugc quake list）");
            return null;
        }

        var ev = QuakeLookup.Resolve(text, out var candidates);
        if (ev != null) return ev;
        // Zero candidates means the text matched nothing, which is a usage error. Several
        // candidates means the name was ambiguous, which is reported below.
        if (candidates.Count == 0) throw new UsageException("知らない地震です: " + text + "（一覧は ugc quake list）");

        var miss = JsonOut.Envelope(command, UgcExit.Missing);
        miss["status"] = "missing_parameters";
        miss["missing"] = new JsonArray("event");
        miss["error"] = $"「{text}」に当たる地震が {candidates.Count} 件あります。ID で指定してください";
        miss["candidates"] = new JsonArray(candidates.Select(c => (JsonNode)new JsonObject
        {
            ["id"] = c.Id, ["name"] = c.Name, ["period"] = c.Period,
        }).ToArray());
        if (!a.Json) PrintExpiry(miss);
        if (a.Json) JsonOut.Print(miss);
        else
        {
            Console.Error.WriteLine("ugc: " + miss["error"]);
            foreach (var c in candidates) Console.Error.WriteLine($"  {c.Id}  {c.Name}（{c.Period}）");
        }
        // The caller returns this code directly, after the candidate list has already been
        // printed.
        failed = UgcExit.Missing;
        return null;
    }

    private static UgcExit QuakeList(UgcArgs a, List<string> rest)
    {
        a.Allow("quake list");
        if (rest.Count > 0) throw new UsageException("ugc quake list に引数はありません");
        var env = JsonOut.Envelope("quake", UgcExit.Ok);
        env["operation"] = "list";
        env["status"] = "ok";
        env["events"] = new JsonArray(QuakeLookup.Events.Select(e =>
        {
            var node = J.EventJson(e);
            // Tells whether an embedded heatmap resource exists for the event, without reading the
            // image.
            node["heatmap"] = HasHeatmap(e);
            return (JsonNode)node;
        }).ToArray());
        env["note"] = "同じ名前の地震があります（能登半島地震 2007・2024、熊本地震 2016・2026）。--event には ID を使ってください";

        if (!a.Json) PrintExpiry(env);
        if (a.Json) JsonOut.Print(env);
        else
        {
            var w = UgcConsole.Out;
            // The ID is left-aligned in 11 columns so the names line up. Non-earthquake entries
            // are marked.
            foreach (var e in QuakeLookup.Events)
                w.WriteLine($"{e.Id,-11} {e.Name}（{e.Period}{(e.Date != null ? "・" + e.Date : "")}）"
                            + (e.IsEarthquake ? "" : "※地震ではない"));
            w.WriteLine("jgd2011:… は JGD2011 の地震時補正（PatchJGD）、jgd2024b:… は JGD2024 以後の地震時補正。--event には ID を使ってください");
        }
        return UgcExit.Ok;
    }

    private static UgcExit QuakeAt(UgcArgs a, List<string> rest, LicenseManager license)
    {
        a.Allow("quake at", "--from", "--crs", "--event", "--file", "--out");
        // The event is optional here. Without it, QuakesJson reports every event at the point.
        var ev = Event(a, "quake", false, out var failed);
        if (failed != null) return failed.Value;
        // The resolved event, possibly null, is passed on so a file run uses the same event
        // selection as a single point.
        if (a.Value("--file") != null) return RunFile("quake", a, rest, license, ev);

        var (from, v1, v2) = ParsePoint(a, rest,
            "ugc quake at <値1> <値2> --from <座標系> [--event <地震>]（ugc quake --help）");
        Quota.Check(points: 1);
        var spot = Locate(from, v1, v2);
        var data = QuakesJson(spot, ev, out var inRange);
        var quota = Quota.Commit(points: 1);

        var env = JsonOut.Envelope("quake", UgcExit.Ok);
        env["operation"] = "at";
        env["status"] = "ok";
        env["point"] = J.PointJson(spot);
        env["result"] = data;
        env["attribution"] = QuakeAttribution;
        env["hint"] = ev != null ? "地図で見るなら ugc quake map --event " + ev.Id + " -open"
                                 : "地震ごとの最大は ugc quake max --event <ID>";
        env["quota"] = quota;

        if (!a.Json) PrintExpiry(env);
        if (a.Json) JsonOut.Print(env);
        else
        {
            var w = UgcConsole.Out;
            w.WriteLine($"地点 {CrsArg.Id(from)}: {F(v1, 9)} {F(v2, 9)}"
                        + $"（JGD2011 {F(spot.Lat11, 8)} {F(spot.Lon11, 8)}）");
            if (ev != null)
            {
                // When in range, the event node came from ShiftJson. Otherwise, message explains
                // whether the point is outside the grid or in an excluded area.
                if (data["inRange"]!.GetValue<bool>()) w.WriteLine(HumanShift((JsonObject)data["event"]!));
                else w.WriteLine((string)data["message"]!);
                // The note is shown only for in-range shifts that touch an excluded area.
                // ShiftJson writes the hole note last, so it replaces any edge note.
                if (data["event"]?["hole"] != null && data["inRange"]!.GetValue<bool>())
                    w.WriteLine("  ※" + data["event"]!["note"]);
            }
            else HumanQuakes(w, data);
            w.WriteLine(QuakeAttribution);
            QuotaLine(quota);
        }
        return UgcExit.Ok;
    }

    private static UgcExit QuakeMaxCmd(UgcArgs a, List<string> rest)
    {
        a.Allow("quake max", "--event");
        if (rest.Count > 0) throw new UsageException("ugc quake max --event <地震>（今期座標の補正なら jgd2024c・jgd2024d）");
        // The current-epoch ids and their aliases are routed to CurrentMaxCmd before Event runs,
        // so they never go through the earthquake lookup.
        var current = CurrentId(a.Value("--event"));
        if (current != null) return CurrentMaxCmd(a, current);
        // With required set to true, a missing --event throws. The null-forgiving operator is
        // valid only once failed has been checked on the next line.
        var ev = Event(a, "quake", true, out var failed)!;
        if (failed != null) return failed.Value;
        // The value is precomputed in the bundled data. Null means that data has no maximum for
        // this event.
        var max = QuakeLookup.Max(ev);
        if (max == null)
        {
            var fail = JsonOut.Envelope("quake", UgcExit.Failed);
            fail["operation"] = "max";
            fail["status"] = "failed";
            fail["error"] = "同梱データに最大変動地点の値がありません（古い同梱データ）";
            if (a.Json) JsonOut.Print(fail); else Console.Error.WriteLine("ugc: " + fail["error"]);
            return UgcExit.Failed;
        }

        // Gives the azimuth clockwise from north in degrees within [0, 360). For north 1 and east
        // -1, atan2 gives -45, and (-45 + 360) % 360 = 315. A zero horizontal shift gives 0
        // because it has no direction.
        var dir = max.Horizontal == 0 ? 0 : (Math.Atan2(max.East, max.North) * 180 / Math.PI + 360) % 360;
        var data = J.EventJson(ev);
        data["max"] = new JsonObject
        {
            ["mesh"] = max.Mesh, ["lat"] = max.Lat, ["lon"] = max.Lon,
            ["north"] = max.North, ["east"] = max.East, ["horizontal"] = max.Horizontal,
            ["azimuth"] = R(dir, 1), ["direction"] = QuakeLookup.Direction16(dir), ["gridPoints"] = max.Points,
        };
        // The earthquake parameters hold only horizontal shifts, so the vertical field is a fixed
        // explanation rather than a number.
        data["vertical"] = "上下の補正量はこのパラメータにありません（水平だけ）";

        var env = JsonOut.Envelope("quake", UgcExit.Ok);
        env["operation"] = "max";
        env["status"] = "ok";
        env["result"] = data;
        env["note"] = MaxNote;
        env["attribution"] = QuakeAttribution;
        env["hint"] = "その地点を詳しく調べるなら ugc inspect " + F(max.Lat, 4) + " " + F(max.Lon, 4) + " --from jgd2011";

        if (!a.Json) PrintExpiry(env);
        if (a.Json) JsonOut.Print(env);
        else
        {
            var w = UgcConsole.Out;
            w.WriteLine(ev.Name + "（" + ev.Id + "）の最大変動地点");
            w.WriteLine($"  位置 JGD2011 {F(max.Lat, 4)} {F(max.Lon, 4)}（メッシュ {max.Mesh}）");
            w.WriteLine($"  水平 {F(max.Horizontal, 3)} m（北 {F(max.North, 3)}・東 {F(max.East, 3)}・{QuakeLookup.Direction16(dir)}向き）・格子点 {max.Points} 点の中で");
            w.WriteLine("  補正パラメータの格子点（3 次メッシュの南西の角）の中での最大です。同梱データを作るときに計算した値です。");
            w.WriteLine(QuakeAttribution);
        }
        return UgcExit.Ok;
    }

    /// <summary>--event が「現在の補正」（jgd2024c／jgd2024d）かどうか。</summary>
    private static string? CurrentId(string? text)
    {
        if (text == null) return null;
        // Matching ignores surrounding spaces and letter case, so " JGD2024C " resolves to
        // jgd2024c. Unknown text returns null and goes to the event lookup.
        var key = text.Trim().ToLowerInvariant();
        return key switch
        {
            "jgd2024c" or "semidyna" or "セミダイナミック" or "セミ・ダイナミック" => "jgd2024c",
            "jgd2024d" or "pos2jgd" or "定常時" => "jgd2024d",
            _ => null,
        };
    }

    private static UgcExit CurrentMaxCmd(UgcArgs a, string id)
    {
        // Only jgd2024c is gated by edition. jgd2024d always proceeds to the data lookup.
        if (id == "jgd2024c" && !Capabilities.SemiDyna)
            throw new EditionException("この版（限定版）はセミ・ダイナミック補正（jgd2024c）を含みません");
        var max = NationalMax.Current(id);
        if (max == null)
        {
            var fail = JsonOut.Envelope("quake", UgcExit.Failed);
            fail["operation"] = "max";
            fail["status"] = "failed";
            fail["error"] = "同梱データに " + id + " の補正パラメータがありません";
            if (a.Json) JsonOut.Print(fail); else Console.Error.WriteLine("ugc: " + fail["error"]);
            return UgcExit.Failed;
        }

        // Unlike an earthquake maximum, both the horizontal and the vertical extremes are given,
        // each at its own grid point, with positions in JGD2024.
        var data = new JsonObject
        {
            ["id"] = id,
            ["name"] = max.Label,
            ["dataset"] = id,
            ["kind"] = "今期座標の補正（地震時の補正ではない）",
            ["earthquake"] = false,
            ["max"] = new JsonObject
            {
                ["mesh"] = max.Mesh, ["lat"] = max.Lat, ["lon"] = max.Lon,
                ["north"] = max.North, ["east"] = max.East, ["horizontal"] = max.Horizontal,
                ["azimuth"] = R(max.Azimuth, 1), ["direction"] = QuakeLookup.Direction16(max.Azimuth),
                ["up"] = max.Up, ["gridPoints"] = max.Points,
            },
            ["verticalMax"] = new JsonObject
            {
                ["mesh"] = max.VMesh, ["lat"] = max.VLat, ["lon"] = max.VLon, ["up"] = max.VUp,
                ["note"] = "上下の補正量（dh）の絶対値が最大の格子点",
            },
        };
        if (max.Version is { } v) data["dataVersion"] = VersionJson(v);

        var env = JsonOut.Envelope("quake", UgcExit.Ok);
        env["operation"] = "max";
        env["status"] = "ok";
        env["result"] = data;
        env["note"] = "補正パラメータの格子点（3 次メッシュの南西の角）の中での最大です。同梱データの格子点を調べた値です（補間はしていません）。"
                      + "位置は JGD2024 の緯度経度です。";
        env["attribution"] = CurrentAttribution;
        // Only the jgd2024d result carries the public survey and accuracy notices.
        if (id == "jgd2024d") env["notice"] = GsiAttribution.PublicSurveyNotice + " " + GsiAttribution.AccuracyNotice;
        // The hint uses --from jgd2024 because these grid positions are JGD2024, not JGD2011.
        env["hint"] = "その地点を詳しく調べるなら ugc inspect " + F(max.Lat, 4) + " " + F(max.Lon, 4) + " --from jgd2024";

        if (!a.Json) PrintExpiry(env);
        if (a.Json) JsonOut.Print(env);
        else
        {
            var w = UgcConsole.Out;
            w.WriteLine(max.Label + "（" + id + "）の全国最大" + (max.Version is { } ver ? "・データ " + NationalMax.Short(ver) : ""));
            w.WriteLine($"  水平の最大: 位置 JGD2024 {F(max.Lat, 4)} {F(max.Lon, 4)}（メッシュ {max.Mesh}）");
            w.WriteLine($"    水平 {F(max.Horizontal, 3)} m（北 {F(max.North, 3)}・東 {F(max.East, 3)}・{QuakeLookup.Direction16(max.Azimuth)}向き）・上下 {F(max.Up, 3)} m・格子点 {max.Points} 点の中で");
            w.WriteLine($"  上下の最大: 位置 JGD2024 {F(max.VLat, 4)} {F(max.VLon, 4)}（メッシュ {max.VMesh}）・上下 {F(max.VUp, 3)} m");
            w.WriteLine("  補正パラメータの格子点（3 次メッシュの南西の角）の中での最大です。同梱データの格子点を調べた値です（補間はしていません）。");
            w.WriteLine(CurrentAttribution);
            if (env["notice"] is { } n) w.WriteLine(n);
        }
        return UgcExit.Ok;
    }

    /// <summary>ヒートマップの画像を書く。同梱データに無い地震はそう返す。</summary>
    private static UgcExit QuakeMap(UgcArgs a, List<string> rest)
    {
        a.Allow("quake map", "--event", "--out");
        if (rest.Count > 0) throw new UsageException("ugc quake map --event <地震> [--out <file.png>]");
        var ev = Event(a, "quake", true, out var failed)!;
        if (failed != null) return failed.Value;
        // A null image is a normal outcome. It is reported with status ok and image null, not as a
        // failure.
        var png = Heatmap(ev);
        var env = JsonOut.Envelope("quake", UgcExit.Ok);
        env["operation"] = "map";
        env["result"] = J.EventJson(ev);
        if (png == null)
        {
            env["status"] = "ok";
            env["result"]!["image"] = null;
            env["message"] = "この地震のヒートマップの画像はありません";
            if (!a.Json) PrintExpiry(env);
            if (a.Json) JsonOut.Print(env);
            else UgcConsole.Out.WriteLine((string)env["message"]!);
            return UgcExit.Ok;
        }

        env["status"] = "ok";
        env["result"]!["image"] = ev.HeatmapName;
        env["result"]!["bytes"] = png.Length;
        var out_ = a.Value("--out");
        if (out_ != null)
        {
            // The output must end in .png regardless of case, pass the sandbox check and not exist
            // yet. An existing file is never overwritten.
            if (Path.GetExtension(out_).ToLowerInvariant() != ".png") throw new UsageException("--out は .png のファイルです");
            UgcSandbox.Check(out_, "出力");
            if (File.Exists(out_)) throw new UsageException("出力のファイルが既にあります（上書きしません）: " + out_);
            File.WriteAllBytes(out_, png);
            env["output"] = Path.GetFullPath(out_);
        }
        else env["hint"] = "画面で見るなら -open、画像を保存するなら --out <file.png>";
        env["attribution"] = QuakeAttribution;

        if (!a.Json) PrintExpiry(env);
        if (a.Json) JsonOut.Print(env);
        else
        {
            var w = UgcConsole.Out;
            w.WriteLine($"{ev.Name}（{ev.Id}）のヒートマップ: {ev.HeatmapName}（{png.Length} バイト）");
            w.WriteLine(env["output"] is { } o ? $"保存しました: {o}" : "画面で見るなら -open、保存するなら --out <file.png>");
        }
        return UgcExit.Ok;
    }

    /// <summary>ヒートマップの画像があるか。</summary>
    public static bool HasHeatmap(QuakeEvent e) =>
        Assembly.GetExecutingAssembly().GetManifestResourceInfo("heatmaps/" + e.HeatmapName) != null;

    /// <summary>ヒートマップの画像。無ければ null。</summary>
    public static byte[]? Heatmap(QuakeEvent e)
    {
        // The stream is null when no such resource exists. Otherwise the whole image is copied
        // into memory and both streams are disposed.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("heatmaps/" + e.HeatmapName);
        if (s == null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
