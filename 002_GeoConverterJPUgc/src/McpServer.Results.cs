/*
 * Turns JSON tool results into short Japanese summary and quota lines, checks spot, offset and
 * limit arguments, keeps a tiny most-recent-first store of results, and cuts long result arrays
 * into pages. Page finds the array through Items, keeps deep-cloned copies of one slice, rewrites
 * the count fields the tool reported, and encodes a resumable cursor from the tool name and
 * arguments with the offset moved forward. DecodeCursor reverses that encoding. Remember and
 * Remembered share Kept under one lock and hold at most two entries, so the newest is always at
 * index 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GeoConverterJP.Ugc;

public static partial class McpServer {
    /// <summary>ツールの戻りに添える、利用者向けの短い要約（日本語）を書く。</summary>
    private static void SpotSummary(StringBuilder sb, string tool, JsonObject o) {
        // A result with a summary object is a batch of many points. It gets one line of counts and
        // returns before the operation switch, so no attribution line is written for it.
        if (o["summary"] is JsonObject summary) {
            var quake = summary["withQuake"];
            var inRange = summary["inRange"];
            var output = o["output"];
            sb.AppendLine($"点 {summary["points"]}"
                + (quake == null ? "" : $"・地震補正のある点 {quake}")
                + (inRange == null ? "" : $"・範囲内 {inRange}")
                + (output == null ? "。全件の値は out（CSV）に書けます" : $"。全件: {output}"));
            return;
        }
        // This case fires only when both the status value and a candidates array are present. The
        // labels are joined with "・".
        if (o["status"]?.GetValue<string>() == "missing_parameters" && o["candidates"] is JsonArray candidates) {
            sb.AppendLine("地震が 1 つに決まりません。利用者にどれか聞いてください: " + string.Join("・", candidates.Select(CandidateLabel)));
            return;
        }
        var result = o["result"] as JsonObject;
        // The operation field wins over the tool name when it is present. For example, a ugc_geoid
        // call with operation "max" lands in case "max", not in case "ugc_geoid".
        switch (o["operation"]?.GetValue<string>() ?? tool) {
        case "ugc_geoid":
            if (result != null) {
                sb.AppendLine(string.Concat("ジオイド高 2011: ", Gm(result["geoid2011"]), "・2024: ", Gm(result["geoid2024"])));
            }
            break;
        case "ugc_inspect":
            if (result == null) {
                break;
            }
            if (result["planeRectangular"] is JsonObject plane) {
                sb.AppendLine($"平面直角 第{plane["zone"]}系（jp:auto）・UTM {result["utm"]?["zone"]} 帯");
            }
            if (result["geoid"] is JsonObject geoid) {
                sb.AppendLine(string.Concat("ジオイド高 2011: ", Gm(geoid["geoid2011"]), "・2024: ", Gm(geoid["geoid2024"])));
            }
            if (result["quake"] is JsonObject shift) {
                AppendEvents(shift, sb);
            }
            break;
        case "list":
            // If events is not an array, the count interpolates as an empty string instead of a
            // number.
            sb.AppendLine($"地震 {(o["events"] as JsonArray)?.Count} 件。event には ID を使ってください（同じ名前の地震があります）。");
            break;
        case "at":
            if (result == null) {
                break;
            }
            if (result["event"] is JsonObject ev) {
                // inRange must be exactly true to print the shift. False or missing prints message
                // instead, and a null message writes only a line break.
                sb.AppendLine(result["inRange"]?.GetValue<bool>() == true
                    ? EventLine(ev) + (ev["note"] is { } note ? "。注意: " + note.ToString() : "")
                    : result["message"]?.ToString());
                break;
            }
            AppendEvents(result, sb);
            break;
        case "max":
            // The geoid extreme needs the tool name and both max and min objects. Any other max
            // result falls through to the earthquake cases below.
            if (tool == "ugc_geoid" && result?["max"] is JsonObject high && result["min"] is JsonObject low) {
                sb.AppendLine($"ジオイドの新旧差（2024 − 2011）の全国の最大 {F(high["diff"], 4)} m（{F(high["lat"], 4)}, {F(high["lon"], 4)}）・最小 {F(low["diff"], 4)} m（{F(low["lat"], 4)}, {F(low["lon"], 4)}）。" + o["note"]?.ToString());
                break;
            }
            // The presence of verticalMax marks the JGD2024 nationwide maximum. A bare max object
            // is handled by the JGD2011 case that follows.
            if (result?["verticalMax"] is JsonObject && result["max"] is JsonObject top) {
                var data = result["dataVersion"]?["short"];
                sb.AppendLine(string.Concat(
                    result["name"]?.ToString(), "（", result["id"]?.ToString(), "）の全国最大: JGD2024 ",
                    F(top["lat"], 4), ", ", F(top["lon"], 4),
                    "・水平 ", F(top["horizontal"], 3), " m（", top["direction"]?.ToString(),
                    "向き）・上下の最大 ", F(result["verticalMax"]["up"], 3), " m",
                    data == null ? "" : "・データ " + data.ToString(),
                    "。", o["note"]?.ToString()));
                if (o["notice"] is { } notice) {
                    sb.AppendLine(notice.ToString());
                }
                break;
            }
            if (result?["max"] is JsonObject peak) {
                sb.AppendLine(string.Concat(
                    result["name"]?.ToString(), "（", result["id"]?.ToString(), "）の最大変動地点: JGD2011 ",
                    F(peak["lat"], 4), ", ", F(peak["lon"], 4),
                    "・水平 ", F(peak["horizontal"], 3), " m（", peak["direction"]?.ToString(),
                    "向き）。", o["note"]?.ToString()));
            }
            break;
        case "map":
            if (result != null) {
                sb.AppendLine(result["image"] != null
                    ? $"{result["name"]}（{result["id"]}）のヒートマップ（同梱の画像）を添えます。"
                    : $"{result["name"]} のヒートマップの画像はありません。");
            }
            break;
        }
        if (o["attribution"] is { } attribution) {
            sb.AppendLine(attribution.ToString());
        }
    }

    /// <summary>
    /// A null node means the point is outside the grid. Otherwise it prints four decimals, so
    /// 36.12345 becomes "36.1235 m".
    /// </summary>
    private static string Gm(JsonNode v) {
        return v != null ? F(v, 4) + " m" : "範囲外";
    }

    /// <summary>あいまいな地震の候補 1 件（ID・名前・時期）。</summary>
    private static string CandidateLabel(JsonNode c) {
        return $"{c["id"]} {c["name"]}（{c["period"]}）";
    }

    /// <summary>無料の回数の残り、または使い切ったときの案内を書く。</summary>
    private static void QuotaLine(StringBuilder sb, JsonObject o) {
        // Without a quota object no line is written at all.
        if (o["quota"] is not JsonObject quota) {
            return;
        }
        // An exhausted quota replaces the remaining-count line rather than adding to it.
        if (o["status"]?.GetValue<string>() == "license_required") {
            sb.AppendLine($"今日の無料の回数（1 点ずつの計算 {quota["limit"]} 回）を使い切りました。{quota["resetAt"]} に戻ります。ライセンス・試用なら無制限です。");
            return;
        }
        if (quota["remaining"] is { } remaining) {
            sb.AppendLine($"今日の無料の残り {remaining}／{quota["limit"]}");
        }
    }

    /// <summary>
    /// The value must be a non-null numeric node. Invariant culture keeps "." as the separator, so
    /// F(0.12345, 3) gives "0.123".
    /// </summary>
    private static string F(JsonNode n, int digits) {
        return n.GetValue<double>().ToString("F" + digits.ToString(), CultureInfo.InvariantCulture);
    }

    /// <summary>1 点（value1・value2）またはファイル（file・out）の引数を argv に足す。</summary>
    private static List<string> SpotArgv(List<string> l, JsonObject args) {
        // --from is added before either branch, so it goes into the argv for both file mode and
        // point mode.
        Opt(l, "--from", Str(args, "from", false));
        var file = Str(args, "file", false);
        // In file mode, value1/value2 are rejected and out is passed through. Out is accepted only
        // in this branch.
        if (file != null) {
            if (args["value1"] != null || args["value2"] != null) {
                throw new ToolArgumentException("value1／value2 と file は一緒に使えません");
            }
            Opt(l, "--file", file);
            Opt(l, "--out", Str(args, "out", false));
            return l;
        }
        if (Str(args, "out", false) != null) {
            throw new ToolArgumentException("out は file と一緒に使います");
        }
        if (Str(args, "from", false) == null) {
            throw new ToolArgumentException("from（地点の座標系）がありません");
        }
        return Positional(l, [Num(args, "value1", true), Num(args, "value2", true)]);
    }

    /// <summary>
    /// An absent offset returns null. Only an integer JSON value from 0 through int.MaxValue is
    /// accepted, so -1, 2.5, "5" and 3000000000 all throw.
    /// </summary>
    private static string OffsetArg(JsonObject args) {
        if (args["offset"] == null) {
            return null;
        }
        if (Long(args["offset"]) is not { } offset || offset < 0 || offset > int.MaxValue) {
            throw new ToolArgumentException("offset は 0 以上の整数です（前の応答の nextOffset）");
        }
        return offset.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>覚えている戻りを探し、見つかったら先頭に移す。</summary>
    private static (int Exit, JsonObject Json)? Remembered(string key) {
        // The same lock as in Remember, so a lookup and reorder never interleaves with an insert
        // or eviction.
        lock (Kept) {
            var index = Kept.FindIndex(e => e.Item1 == key);
            if (index < 0) {
                return null;
            }
            // Moving a hit to index 0 means the entry used most recently is the one that survives
            // the next eviction.
            var entry = Kept[index];
            Kept.RemoveAt(index);
            Kept.Insert(0, entry);
            return (entry.Item2, entry.Item3);
        }
    }

    /// <summary>戻りを先頭に覚える。覚えるのは新しい 2 件まで。</summary>
    private static void Remember(string key, int exit, JsonObject json) {
        lock (Kept) {
            // Removing any existing entry with the same key first keeps each key in the list at
            // most once.
            Kept.RemoveAll(e => e.Item1 == key);
            Kept.Insert(0, (key, exit, json));
            // Only indices 0 and 1 are kept. A third distinct key evicts the entry that was least
            // recently stored or looked up.
            if (Kept.Count > RememberedResults) {
                Kept.RemoveRange(RememberedResults, Kept.Count - RememberedResults);
            }
        }
    }

    /// <summary>
    /// An absent limit uses DefaultPage. Anything other than an integer in 1..MaxPage throws.
    /// </summary>
    private static int PageArg(JsonObject args) {
        if (args["limit"] == null) {
            return DefaultPage;
        }
        if (Long(args["limit"]) is not { } limit || limit < 1 || limit > MaxPage) {
            throw new ToolArgumentException($"limit は 1〜{MaxPage} の整数です（1 回に返す件数）");
        }
        return (int)limit;
    }

    /// <summary>ツールごとに、続きで区切る表（持ち主・キー・配列）を探す。</summary>
    private static (JsonObject Holder, string Key, JsonArray Items)? Items(string tool, JsonObject json) {
        (JsonObject holder, string key) = tool switch {
            "ugc_diff" => (json["result"] as JsonObject, "points"),
            "ugc_geometry" => ((json["files"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(f => f["features"] is JsonArray), "features"),
            _ => (json, "files"),
        };
        // A null holder or a non-array value returns null, which makes Page return the JSON
        // untouched.
        if (holder?[key] is JsonArray items) {
            return (holder, key, items);
        }
        return null;
    }

    /// <summary>
    /// Only JsonValue nodes are read. It tries long first and then int, and returns null for
    /// objects, arrays, strings and fractions.
    /// </summary>
    private static long? Long(JsonNode n) {
        if (n is not JsonValue value) {
            return null;
        }
        if (value.TryGetValue(out long big)) {
            return big;
        }
        if (value.TryGetValue(out int small)) {
            return small;
        }
        return null;
    }

    /// <summary>表を offset から limit 件に切り、続きがあれば nextOffset と nextCursor を足す。</summary>
    private static JsonObject Page(string tool, JsonObject json, int offset, int limit, JsonObject args, bool cached) {
        // With no pageable array, the JSON is returned as it is, and even the cached flag is not
        // set.
        if (Items(tool, json) is not { } found) {
            return json;
        }
        var (holder, key, items) = found;
        var count = items.Count;
        long dropped = 0;
        // The field read here tells how many items the tool left out of the array. For ugc_diff,
        // dropped is pointsTotal minus the held count, so pointsTotal 10000 with 5000 held gives
        // 5000. Other tools use the reported value directly.
        if (Long(holder[tool == "ugc_acrs_audit" ? "truncated" : tool == "ugc_geometry" ? "featuresTruncated" : "nextOffset"]) is { } reported && reported > 0) {
            dropped = tool == "ugc_diff"
                ? Math.Max(0L, (Long(holder["pointsTotal"]) ?? count) - count)
                : reported;
        }
        var total = count + dropped;
        // Clones are needed because these nodes still belong to the original array, and a JsonNode
        // can have only one parent.
        var page = items.Skip(offset).Take(limit).Select(n => n.DeepClone()).ToArray();
        // Worked example: 500 held, 200 dropped, offset 400, limit 100. Page is 100 items, rest is
        // 200 and more is false, because the 200 dropped items were never held.
        var rest = Math.Max(0L, total - offset - page.Length);
        // more compares against count, not total, because only held items can be served by a later
        // page.
        var more = offset + page.Length < count;
        // Stale paging fields, whether from the tool or an earlier page, are cleared before the
        // current ones are written.
        foreach (var name in new[] { "offset", "truncated", "nextOffset", "featuresTotal", "featuresOffset", "featuresTruncated", "pointsShown", "pointsTotal", "pointsOffset" }) {
            holder.Remove(name);
        }
        holder[key] = new JsonArray(page);
        // For ugc_diff, the sum of matched, added and removed can exceed the point count, and that
        // sum also triggers the paging fields.
        var shown = tool == "ugc_diff"
            ? Long(holder["matched"]).GetValueOrDefault() + Long(holder["added"]).GetValueOrDefault() + Long(holder["removed"]).GetValueOrDefault()
            : total;
        // Paging fields are written only when the list is longer than one page or this is not the
        // first page.
        if (total > limit || shown > limit || offset > 0) {
            switch (tool) {
            case "ugc_acrs_audit":
                holder["offset"] = offset;
                if (rest > 0) {
                    holder["truncated"] = rest;
                }
                break;
            case "ugc_geometry":
                holder["featuresTotal"] = total;
                holder["featuresOffset"] = offset;
                if (rest > 0) {
                    holder["featuresTruncated"] = rest;
                }
                break;
            default:
                holder["pointsShown"] = page.Length;
                holder["pointsTotal"] = total;
                holder["pointsOffset"] = offset;
                break;
            }
            if (more) {
                holder["nextOffset"] = offset + page.Length;
            }
        }
        if (more) {
            // The cursor carries a copy of the caller's arguments, minus report and out, with
            // offset moved past this page.
            var next = (JsonObject)args.DeepClone();
            next.Remove("report");
            next.Remove("out");
            next["offset"] = offset + page.Length;
            json["nextCursor"] = EncodeCursor(tool, next);
        } else if (dropped > 0 && rest > 0) {
            json["itemsLimitReached"] = true;
            json["notice"] = $"覚えておく件数の上限（{_maxItems:N0} 件。ugc mcp --max-items）に達したので、ここから先の {rest:N0} 件は返せません。件数・合計・集計は全件の値です。全件は report・out のファイルで取れます";
        }
        if (cached) {
            json["cached"] = true;
        }
        return json;
    }

    /// <summary>ツール名と引数を base64url の続きの印にする。</summary>
    private static string EncodeCursor(string tool, JsonObject arguments) {
        // The cursor is compact JSON {"t": tool, "a": arguments}, turned into unpadded base64url.
        var cursor = new JsonObject { ["t"] = tool, ["a"] = arguments.DeepClone() };
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(cursor.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static (string Tool, JsonObject Arguments)? DecodeCursor(string cursor) {
        // Empty strings and cursors longer than 4 Mi characters are rejected before any decoding.
        if (string.IsNullOrEmpty(cursor) || cursor.Length > 4 * 1024 * 1024) {
            return null;
        }
        try {
            var padded = cursor.Replace('-', '+').Replace('_', '/');
            // This restores the removed padding. A length of 10 gets two '=', and a length of 8
            // gets none.
            padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
            if (JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(padded))) is not JsonObject decoded) {
                return null;
            }
            // t must be a string and a must be an object. The arguments are cloned so the caller
            // gets a node with no parent.
            if (decoded["t"] is JsonValue t && t.TryGetValue(out string tool) && decoded["a"] is JsonObject arguments) {
                return (tool, (JsonObject)arguments.DeepClone());
            }
            return null;
        } catch (Exception e) when (e is FormatException or JsonException or ArgumentException) {
            return null;
        }
    }
}
