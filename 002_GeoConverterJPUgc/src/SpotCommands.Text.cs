/*
 * Text rendering and formatting helpers shared by the spot commands. HumanQuakes and HumanShift
 * read the JSON built by QuakesJson and ShiftJson, so key names must stay in step with those
 * builders. R rounds numbers for JSON, and F formats fixed-digit text in invariant culture. Gs and
 * Gn render values that may be null, and Csv quotes one field for CSV output.
 */
namespace GeoConverterJP.Ugc;

using System.Text.Json.Nodes;

/// <summary>ugc の地点単位の表示・書式の下請け。</summary>
public static partial class SpotCommands
{
    /// <summary>地震時の補正の人向けの表示。</summary>
    private static void HumanQuakes(TextWriter w, JsonObject q)
    {
        var events = q["events"] as JsonArray ?? new JsonArray();
        var excludedCount = (q["excluded"] as JsonArray)?.Count ?? 0;
        // The header counts the affecting events and, when there are any, the excluded areas.
        w.WriteLine((events.Count == 0 ? "  地震時の補正: この地点にかかる補正はありません" : $"  地震時の補正: {events.Count} 件")
                    + (excludedCount > 0 ? $"・対象外の区域 {excludedCount} 件" : ""));
        foreach (var e in events) w.WriteLine("    " + HumanShift((JsonObject)e!));
        foreach (var x in q["excluded"] as JsonArray ?? new JsonArray())
            w.WriteLine($"    {x!["id"]}  {x["name"]}（{x["period"]}）: 対象外の区域（{x["hole"]!["reason"]}）。{HoleMessageTail}");
        foreach (var key in new[] { "jgd2011Total", "jgd2024bTotal" })
        {
            if (q[key] is not JsonObject t) continue;
            // jgd2011Total is labelled "JGD2011" and the other total is labelled by its dataset
            // id.
            w.WriteLine($"    {(key.StartsWith("jgd2011") ? "JGD2011" : "jgd2024b")} の合計: 水平 {F(t["horizontal"]!.GetValue<double>(), 3)} m"
                        + $"（北 {F(t["north"]!.GetValue<double>(), 3)}・東 {F(t["east"]!.GetValue<double>(), 3)}）");
        }
        if (q["current"] is JsonObject current)
        {
            foreach (var id in new[] { "jgd2024c", "jgd2024d" })
            {
                // Unavailable datasets print nothing.
                if (current[id] is not JsonObject c || !c["available"]!.GetValue<bool>()) continue;
                var dir = c["direction"];
                var ver = c["dataVersion"]?["short"];
                w.WriteLine($"  {id} {c["label"]}: 水平 {F(c["horizontal"]!.GetValue<double>(), 3)} m"
                            + (dir != null ? $"・{dir}向き" : "")
                            + $"（北 {F(c["north"]!.GetValue<double>(), 3)}・東 {F(c["east"]!.GetValue<double>(), 3)}）"
                            + (ver != null ? $"・データ {ver}" : ""));
            }
            // Either dataset may carry the off-land note, and it is printed only once.
            var edge = current["jgd2024c"]?["edgeNote"] ?? current["jgd2024d"]?["edgeNote"];
            if (edge != null) w.WriteLine("  ※" + edge);
        }
    }

    /// <summary>1 地震ぶんの補正量の 1 行。</summary>
    private static string HumanShift(JsonObject e)
    {
        var head = $"{e["id"]}  {e["name"]}（{e["period"]}）: 水平 {F(e["horizontal"]!.GetValue<double>(), 3)} m・{e["direction"]}向き"
                   + $"（北 {F(e["north"]!.GetValue<double>(), 3)}・東 {F(e["east"]!.GetValue<double>(), 3)}）";
        string tail;
        // A hole takes precedence over the corner count. The corner remark appears only when fewer
        // than four corners had values.
        if (e["hole"] != null) tail = $" ※4 隅のうち {e["holeCorners"]} 隅が対象外の区域（参考値）";
        else tail = e["corners"]?.GetValue<int>() is int corners && corners < 4 ? $" ※4 隅のうち {corners} 隅だけ" : "";
        return head + tail;
    }

    private static void QuotaLine(JsonObject? quota)
    {
        var remaining = quota?["remaining"];
        // The line appears only when the quota object reports a remaining count.
        if (remaining != null) UgcConsole.Out.WriteLine($"今日の無料の残り: 1 点ずつの計算 {remaining} 回");
    }

    /// <summary>
    /// Null means outside the model, shown as "範囲外". Otherwise the value has four decimals and the
    /// unit, which is metres by default.
    /// </summary>
    private static string Gs(JsonNode? v, string unit = " m") => v != null ? F(v.GetValue<double>(), 4) + unit : "範囲外";

    private static string Gn(JsonNode? v) => v != null ? F(v.GetValue<double>(), 4) : "";

    /// <summary>
    /// Midpoints round away from zero, so R(2.5, 0) gives 3 where banker's rounding would give 2.
    /// </summary>
    private static double R(double v, int digits) => Math.Round(v, digits, MidpointRounding.AwayFromZero);

    private static string F(double v, int digits) => v.ToString("F" + digits, Inv);

    /// <summary>
    /// Inner quotes are doubled when the field is wrapped, so a"b becomes "a""b".
    /// </summary>
    private static string Csv(string s) =>
        s.IndexOfAny([',', '"', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
}
