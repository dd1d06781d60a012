/*
 * Turns tool-call JSON arguments into command-line argument lists, frames JSON-RPC replies, and
 * renders earthquake corrections as text. Tool handlers read each argument through Str, StrList,
 * Num, PointArg or Bool, which throw ToolArgumentException on a wrong type, and assemble options
 * with Opt and Positional inside Build. Build rejects unknown keys and always appends "--json".
 * Send writes each reply as one compact line on _rpc. AppendEvents formats the events, excluded
 * and current parts of a query result into a StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GeoConverterJP.Services;

namespace GeoConverterJP.Ugc;

public static partial class McpServer
{
    /// <summary>
    /// Runs build only after every key is in allowed, so the delegate never sees unknown arguments.
    /// "--json" goes before the first "--" so it is still read as an option. For example,
    /// ["--zone","9","--","-35","139"] becomes ["--zone","9","--json","--","-35","139"].
    /// </summary>
    private static List<string> Build(JsonObject args, string[] allowed, Func<List<string>> build)
    {
        // 知らない引数はエラーにする——指定したつもりで黙殺されるより早く気づく
        foreach (var key in args.Select(kv => kv.Key))
            if (!allowed.Contains(key))
                throw new ToolArgumentException(
                    $"知らない引数です: {key}（使える引数: {(allowed.Length == 0 ? "なし" : string.Join("・", allowed))}）");
        var l = build();
        int i = l.IndexOf("--");
        if (i >= 0) l.Insert(i, "--json"); else l.Add("--json");
        return l;
    }

    /// <summary>
    /// Appends the separator once, then the values. Build looks for this "--" to place "--json" in
    /// front of it.
    /// </summary>
    private static List<string> Positional(List<string> l, List<string> values)
    {
        // 位置引数の先頭が「-」で始まる値（緯度の前に置くことがある）を取り違えないよう、「--」で流す
        l.Add("--");
        l.AddRange(values);
        return l;
    }

    /// <summary>
    /// A null value adds neither the option nor its value, so an absent optional argument leaves no
    /// trace on the command line.
    /// </summary>
    private static void Opt(List<string> l, string option, string value)
    {
        if (value == null) return;
        l.Add(option);
        l.Add(value);
    }

    private static string Str(JsonObject args, string key, bool required = false)
    {
        // The indexer returns null both for a missing key and for an explicit JSON null, so both
        // count as absent.
        var n = args[key];
        if (n == null)
        {
            if (required) throw new ToolArgumentException(key + " がありません");
            return null;
        }
        if (n is JsonValue v && v.TryGetValue<string>(out string s)) return s;
        throw new ToolArgumentException(key + " は文字列です");
    }

    /// <summary>文字列、または文字列の配列（複数区域をまとめて見る）を受け取る</summary>
    private static List<string> StrList(JsonObject args, string key, bool required = false)
    {
        var n = args[key];
        if (n == null)
        {
            if (required) throw new ToolArgumentException(key + " がありません");
            return null;
        }
        // A single string becomes a one-element list, so callers always handle a list.
        if (n is JsonValue v && v.TryGetValue<string>(out string s)) return [s];
        // An empty array, or one with any non-string item, falls through to the error.
        if (n is JsonArray ja && ja.Count > 0 && ja.All(x => x is JsonValue jv && jv.TryGetValue<string>(out _)))
            return [.. ja.Select(x => x.GetValue<string>())];
        throw new ToolArgumentException(key + " は文字列か文字列の配列です");
    }

    private static string Num(JsonObject args, string key, bool required = false)
    {
        var n = args[key];
        if (n == null)
        {
            if (required) throw new ToolArgumentException(key + " がありません");
            return null;
        }
        // "R" with the invariant culture keeps a decimal point and round-trips the value. For
        // example, 35.5 becomes "35.5" under any system locale.
        if (n is JsonValue v && v.TryGetValue<double>(out double d) && double.IsFinite(d))
            return d.ToString("R", CultureInfo.InvariantCulture);
        throw new ToolArgumentException(key + " は数値 1 つです（複数の点は points に [[値1, 値2], …] で 1 回 64 点まで。もっと多い点はファイルにして ugc_convert で）");
    }

    /// <summary>「値1,値2」か「値1,値2,高さ」を 1 本の文字列に直す（JSON の配列で書く）</summary>
    private static string PointArg(JsonObject args, string key, bool required)
    {
        var n = args[key];
        if (n == null)
        {
            if (required) throw new ToolArgumentException(key + " がありません");
            return null;
        }
        // Exactly two or three finite numbers are accepted. For example, [139.7, 35.6] becomes
        // "139.7,35.6".
        if (n is JsonArray ja && ja.Count is 2 or 3 && ja.All(x =>
                x is JsonValue jv && jv.TryGetValue<double>(out double d) && double.IsFinite(d)))
            return string.Join(",", ja.Select(x => x.GetValue<double>().ToString("R", CultureInfo.InvariantCulture)));
        throw new ToolArgumentException(key + " は [値1, 値2] か [値1, 値2, 高さ] の数値の配列です（複数の組は pairs に）");
    }

    /// <summary>
    /// There is no required flag: null means absent, and the caller picks the default.
    /// </summary>
    private static bool? Bool(JsonObject args, string key)
    {
        var n = args[key];
        if (n == null)
            return null;
        if (n is JsonValue v && v.TryGetValue<bool>(out bool b))
            return b;
        throw new ToolArgumentException(key + " は true か false です");
    }

    /// <summary>
    /// Carries a JSON-RPC error code alongside the message, for ErrorResponse-style replies.
    /// </summary>
    private sealed class RpcException(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    /// <summary>
    /// Its message is written in Japanese and describes what was wrong with a tool argument.
    /// </summary>
    private sealed class ToolArgumentException(string message) : Exception(message) { }

    /// <summary>
    /// The protocol versions this server will accept.
    /// </summary>
    private static readonly string[] ProtocolVersions =
    [
        "2026-07-28",
        "2025-11-25",
        "2025-06-18",
        "2025-03-26",
        "2024-11-05",
    ];

    // JSON-RPC の 1 行の書き方（文字を \uXXXX にしない・左右の空白を付けない）。
    private static readonly JsonWriterOptions Compact = new()
    {
        Indented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The text is serialised in memory first so it can be written to _rpc as a single string. With
    /// Indented off, any line break inside a string value is escaped, so the added '\n' is the only
    /// one and marks where the message ends. Flush pushes the reply out at once. _rpc must be
    /// assigned before this is called.
    /// </summary>
    private static void Send(JsonObject message)
    {
        using var ms = new System.IO.MemoryStream();
        using (var w = new Utf8JsonWriter(ms, Compact))
            message.WriteTo(w);
        _rpc.Write(Encoding.UTF8.GetString(ms.ToArray()));
        _rpc.Write('\n');
        _rpc.Flush();
    }

    private static readonly object Gate = new();
    private static LicenseManager _license;
    private static TextWriter _rpc;

    private static readonly string[] Pageable = ["ugc_acrs_audit", "ugc_geometry", "ugc_diff"];
    private static int _maxItems = 1000000;
    private static readonly List<(string, int, JsonObject)> Kept = [];

    /// <summary>
    /// id is passed through unchanged; a null id is written as "id": null.
    /// </summary>
    private static JsonObject ErrorResponse(JsonNode id, int code, string message)
    {
        var error = new JsonObject { ["code"] = code, ["message"] = message };
        return new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = error };
    }

    /// <summary>
    /// additionalProperties false advertises the same rule that Build enforces by throwing on
    /// unknown keys.
    /// </summary>
    internal static JsonObject Schema(JsonObject props, params string[] required) =>
        new()
        {
            ["type"] = "object",
            ["properties"] = props,
            ["required"] = new JsonArray([.. required.Select(r => (JsonNode)r)]),
            ["additionalProperties"] = false,
        };

    internal static JsonObject Annotations(bool readOnly, bool destructive = false, bool idempotent = true) =>
        new()
        {
            ["readOnlyHint"] = readOnly,
            ["destructiveHint"] = destructive,
            ["idempotentHint"] = idempotent,
            // 外部と通信するツールはない
            ["openWorldHint"] = false,
        };

    /// <summary>地震時の補正 1 件分を 1 行にする</summary>
    internal static string EventLine(JsonNode e) =>
        $"{e["id"]} {e["name"]}: 水平 {F(e["horizontal"], 3)} m（北 {F(e["north"], 3)}・東 {F(e["east"], 3)}・{e["direction"]}向き）";

    /// <summary>
    /// A missing value shows "—" instead of a number.
    /// </summary>
    private static string Degrees(string k, JsonObject values) =>
        values[k] is { } v ? F(v, 6) + "°" : "—";

    /// <summary>地震時の座標補正（show／search_around の後）</summary>
    private static void AppendEvents(JsonObject q, StringBuilder sb)
    {
        // A missing or non-array events value is treated as empty, which prints the "no
        // corrections" sentence.
        var events = q["events"] as JsonArray ?? [];
        sb.AppendLine(events.Count == 0
            ? "この地点にかかる地震時の補正はありません。"
            : $"地震時の補正 {events.Count} 件:");
        // The hole note wins over the edge note; note is shown only when edge is present.
        foreach (var e in events)
            sb.AppendLine("  " + EventLine(e)
                + (e["hole"] != null ? $"（4 隅のうち {e["holeCorners"]} 隅が対象外の区域にかかる参考値）" :
                   e["edge"] != null ? "（注意: " + e["note"] + "）" : ""));
        foreach (var n in q["excluded"] as JsonArray ?? [])
            sb.AppendLine("  " + n["message"]);
        // 基準系ごとの地震時の補正（ある場合だけ）
        if (q["current"] is JsonObject cur)
        {
            // Only these two systems are listed, always in this order. The edge note after the
            // loop prefers jgd2024c over jgd2024d.
            foreach (var sys in new[] { "jgd2024c", "jgd2024d" })
            {
                // An entry is skipped unless it is an object whose available flag is true; a
                // missing flag counts as false.
                if (cur[sys] is not JsonObject c || !(c["available"]?.GetValue<bool>() ?? false))
                    continue;
                // Direction and data version are appended only when present.
                sb.AppendLine($"  {sys} {c["label"]}: 水平 {F(c["horizontal"], 3)} m"
                    + (c["direction"] is {} d ? $"（{d}向き）" : "")
                    + (c["dataVersion"]?["short"] is {} dv ? $"・データ {dv}" : ""));
            }
            // 立ち上げ区域の縁の注意（JSON に載っている）も人にも伝える
            if ((cur["jgd2024c"]?["edgeNote"] ?? cur["jgd2024d"]?["edgeNote"]) is {} cn)
                sb.AppendLine($"  注意: {cn}");
        }
    }
}
