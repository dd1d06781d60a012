/*
 * Builds the Japanese note text that goes with each tool's JSON result, choosing lines by tool
 * name and reading only the fields present in that result. A single StringBuilder collects lines
 * from a top-level error, the tool-specific branch and the shared QuotaLine and SpotSummary
 * helpers. Absent or non-object entries are skipped rather than failing, so partial results still
 * give a note. When nothing at all was written, the text falls back to the process exit code.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace GeoConverterJP.Ugc;

public static partial class McpServer {
    /// <summary>
    /// AI 向けのお知らせ文。
    /// エラー・足りない情報・ファイル一覧などを文に足す。
    /// </summary>
    private static string Summary(string? tool, JsonObject o) {
        var s = new StringBuilder();
        // The top-level error line is written only when there is no files array; with a files
        // array, each file's own line carries its outcome instead.
        if (o["error"]?.GetValue<string>() is { } err && o["files"] is null) {
            s.AppendLine($"エラー: {err}");
        }

        switch (tool) {
            case "ugc_convert":
            case "ugc_check":
                if (o["summary"] is JsonObject sm) {
                    // The dryRun flag only adds a prefix saying nothing was written; the ok,
                    // missing and failed counts are printed as they appear in the JSON.
                    s.AppendLine($"{(o["dryRun"]?.GetValue<bool>() == true ? "判定のみ（書き出していません）: " : "")}成功 {sm["ok"]}・不足 {sm["missing"]}・失敗 {sm["failed"]}");
                }

                // These flags gather per-file results so the advice lines after the loop print
                // once, not once per file.
                var missingAny = false;
                var licenseBlocked = false;
                foreach (var f in o["files"] as JsonArray ?? []) {
                    if (f is not JsonObject fo) {
                        continue;
                    }
                    var file = fo["file"]?.GetValue<string>() ?? "";
                    switch (fo["status"]?.GetValue<string>() ?? "") {
                        case "ok":
                            // A dry run has no output yet, so plannedOutput stands in; when both
                            // are absent the arrow part is left off.
                            var output = fo["output"] ?? fo["plannedOutput"];
                            var note = output is null ? "" : $" → {output.GetValue<string>()}";
                            var inputCrs = fo["inputCrs"] is null ? "" : $"（入力 {fo["inputCrs"]}）";
                            s.AppendLine($"✓ {file}{note}{inputCrs}");
                            break;
                        case "missing_parameters":
                            missingAny = true;
                            // Missing labels drop blanks and repeats, so two entries labelled
                            // "測地系" print it once.
                            var miss = string.Join("・", ((fo["missing"] as JsonArray ?? new()).Select(m => m?["label"]?.GetValue<string>() ?? "")).Where(m => m.Length > 0).Distinct());
                            s.AppendLine($"△ {file} 足りない情報: {miss}");
                            break;
                        case "license_required":
                            licenseBlocked = true;
                            s.AppendLine($"🔒 {file}");
                            break;
                        default:
                            s.AppendLine($"✕ {file} {fo["error"]?.GetValue<string>()}");
                            break;
                    }
                }
                if (missingAny) {
                    s.AppendLine("足りない情報は推測せず、利用者に確認してから from（または in_acrs）で渡し直してください。");
                }
                // The licence hint appears when any file was blocked or when the exit code is 4,
                // even if no file reported license_required.
                if (licenseBlocked || o["exit"]?.GetValue<int>() == (int)UgcExit.License) {
                    s.AppendLine("ファイル変換の書き出しは有料の機能です（ライセンスか試用キーが要ります）。UwGCnv の設定の「ライセンス」から登録できます。1 点ずつの計算（1 日 64 回まで）・点検は無料です。");
                }
                break;

            case "ugc_point":
                foreach (var r in o["results"] as JsonArray ?? []) {
                    if (r is not JsonObject ro) {
                        continue;
                    }
                    // Each result becomes one line that always starts with its crs and always
                    // includes latitude and longitude; plane, grid, height, movement and
                    // data-version parts are added only when their fields exist.
                    var parts = new List<string> { $"{ro["crs"]}:" };
                    if (ro["x"] is not null) {
                        parts.Add($"X {F(ro["x"], 4)} Y {F(ro["y"], 4)}");
                    }
                    if (ro["northing"] is not null) {
                        parts.Add($"N {F(ro["northing"], 4)} E {F(ro["easting"], 4)}");
                    }
                    parts.Add($"緯度 {F(ro["lat"], 9)} 経度 {F(ro["lon"], 9)}");
                    if (ro["height"] is not null) {
                        parts.Add($"標高 {F(ro["height"], 4)} 楕円体高 {F(ro["ellipsoidalHeight"], 4)}");
                    }
                    if (ro["movement"] is JsonObject mv) {
                        // The direction suffix is added only when the movement object has a
                        // direction field.
                        parts.Add($"移動 {F(mv["horizontal"], 3)} m{(mv["direction"] is { } d ? $"（{d}向き）" : "")}");
                    }

                    if (ro["dataVersion"]?["short"] is { } dv) {
                        parts.Add($"データ {dv}");
                    }

                    s.AppendLine(string.Join(" ", parts));
                    // Edge notes, correction-version details and quake-gap warnings go on their
                    // own indented lines under the result they belong to.
                    if (ro["edgeNote"] is { } edgeNote) {
                        s.AppendLine($"  注意: {edgeNote}");
                    }
                    if (ro["pos2jgd"] is JsonObject pv) {
                        s.AppendLine($"  定常時補正の版: {pv["name"]}（適用 {pv["validPeriod"]}・{pv["source"]}から）");
                        if (pv["note"] is { } note) {
                            s.AppendLine($"  ⚠️ {note}");
                        }
                    }
                    // 地震の合間の計算には、抜きの注意をそのまま出す（隠さない）
                    foreach (var gap in ro["quakeGaps"] as JsonArray ?? []) {
                        s.AppendLine($"  ⚠️ {gap?["message"]?.ToString()}");
                    }
                }
                // A top-level note applies to the whole call and is printed after all results.
                if (o["note"] is { } note2) {
                    s.AppendLine($"注意: {note2}");
                }
                QuotaLine(s, o);
                break;

            case "ugc_info":
                if (o["license"] is JsonObject lic) {
                    s.AppendLine($"版 {o["version"]}・{o["edition"]}・ライセンス: {lic["label"]}");
                }
                // Every allowed root folder is listed, joined with the Japanese middle dot.
                s.AppendLine("許可フォルダ: " + string.Join("・", UgcSandbox.Roots));
                if (o["data"]?["datasets"] is JsonArray datasets) {
                    s.AppendLine("同梱データ: " + string.Join("・", datasets.Select(d => d?["label"]?.ToString())));
                }
                break;

            case "ugc_list":
                var fmt = o["format"] is { } format ? $"（{format} で書けるもの）" : "";
                // A formats array takes priority over a crs array; with neither, an empty line is
                // appended, and the final TrimEnd removes it.
                s.AppendLine(o["formats"] is JsonArray formats ? $"形式 {formats.Count} 件。一覧は次の JSON の formats" : o["crs"] is JsonArray crs ? $"座標系 {crs.Count} 件{fmt}。一覧は次の JSON の crs" : "");
                break;

            case "ugc_measure":
                if (o["result"] is JsonObject res) {
                    if (res["destination"] is JsonObject dest) {
                        s.AppendLine($"終点: {(dest["x"] is { } x ? $"X {F(x, 4)} Y {F(dest["y"], 4)} " : "")}緯度 {F(dest["lat"], 9)} 経度 {F(dest["lon"], 9)}");
                    }

                    if (res["geodesicDistance"] is { } gd) {
                        s.AppendLine($"楕円体面上の距離 {F(gd, 3)} m");
                    }

                    if (res["gridDistance"] is { } gg) {
                        s.AppendLine($"平面距離 {F(gg, 3)} m");
                    }

                    if (res["slopeDistance"] is { } slope) {
                        s.AppendLine($"3 次元の距離 {F(slope, 3)} m");
                    }

                    // Azimuths are shown only for two-point results; a result with a destination
                    // skips them.
                    if (res["destination"] is null) {
                        s.AppendLine($"方位角 {Degrees("azimuth12", res)}（逆 {Degrees("azimuth21", res)}）");
                    }
                    // Direction angles and scale factors are printed together, gated only on
                    // directionAngle12 being present.
                    if (res["directionAngle12"] is not null) {
                        s.AppendLine($"方向角 {Degrees("directionAngle12", res)}（逆 {Degrees("directionAngle21", res)}）・縮尺係数 {F(res["scaleFactor1"], 9)}／{F(res["scaleFactor2"], 9)}");
                    }
                }
                // 高さの基準が足りないとき（変換経路と同じ声かけ）
                if (o["status"]?.GetValue<string>() == "missing_parameters") {
                    s.AppendLine("高さの基準が分かりません。推測せず、利用者に楕円体高か標高（TP）かを聞いてください。");
                }
                QuotaLine(s, o);
                break;

            case "ugc_diff":
                if (o["result"] is JsonObject df) {
                    s.AppendLine($"比べた座標系 {df["crs"]}: 対応 {df["matched"]}・新だけ {df["added"]}・旧だけ {df["removed"]}・最大の水平変位 {F(df["maxHorizontal"], 4)} m{(df["threshold"] is { } th ? $"・{th} m 超え {df["exceeded"]}" : "")}");
                    foreach (var w in df["warnings"] as JsonArray ?? []) {
                        s.AppendLine($"注意: {w}");
                    }
                }
                break;
            case "ugc_inspect":
            case "ugc_quake":
            case "ugc_geoid":
                // These three tools share one helper for their lines and then the common quota
                // line.
                SpotSummary(s, tool, o);
                QuotaLine(s, o);
                break;

            case "ugc_geometry":
                foreach (var g in o["files"] as JsonArray ?? []) {
                    if (g is not JsonObject go) {
                        continue;
                    }
                    // The operation comes from the top level, so every file is read with the same
                    // key, and it defaults to area when absent.
                    var op = o["operation"]?.GetValue<string>() ?? "area";
                    if (go["status"]?.GetValue<string>() == "ok" && go[op] is { } v) {
                        // The label maps area to 面積, perimeter to 周長 and anything else to 長さ; only
                        // area adds m² with a hectare figure, and the method suffix tells a
                        // plane-zone area from an ellipsoidal one.
                        s.AppendLine($"{(op == "area" ? "面積" : op == "perimeter" ? "周長" : "長さ")} {F(v, 3)}" +
                            $"{(op == "area" ? $" m²（{F(go["areaHa"], 4)} ha）" : " m")}・{go["count"]} 図形" +
                            $"{(go["method"]?.GetValue<string>() == "plane" ? $"・座標面積（{go["zone"]}系）" : "・楕円体面上")}");
                    }
                    // Invalid shapes, missing items and warnings are listed for every file,
                    // whatever its status.
                    foreach (var inv in go["invalid"] as JsonArray ?? []) {
                        s.AppendLine($"✕ 図形 {inv?["index"]}「{inv?["feature"]}」: {inv?["reason"]}");
                    }
                    foreach (var miss in go["missing"] as JsonArray ?? []) {
                        s.AppendLine($"△ {miss?["label"]}");
                    }
                    foreach (var warn in go["warnings"] as JsonArray ?? []) {
                        s.AppendLine($"注意: {warn?.ToString()}");
                    }
                }
                QuotaLine(s, o);
                break;

            case "ugc_acrs_show":
            case "ugc_acrs_set":
                if (o["path"] is { } path) {
                    // The crs suffix is added only when the result has a crs field.
                    s.AppendLine($"{path}{(o["crs"] is { } crs2 ? $"（{crs2}）" : "")}");
                }
                break;

            case "ugc_acrs_audit" or "ugc_acrs_apply":
                if (o["summary"] is JsonObject acrsSum) {
                    // Every key and value of the summary object is printed in JSON order, so new
                    // summary keys show up without code changes.
                    s.AppendLine(string.Join("・", acrsSum.Select(kv => $"{kv.Key} {kv.Value}")));
                }
                foreach (var f in o["files"] as JsonArray ?? []) {
                    if (f is not JsonObject fo) {
                        continue;
                    }
                    switch (fo["status"]?.GetValue<string>()) {
                        // All four statuses count as success, but plain ok prints nothing, which
                        // keeps untouched files out of long audit lists; the rest show the sidecar
                        // path, or the file when no path is given, with the status.
                        case "ok" or "written" or "planned" or "unchanged":
                            if (fo["status"]?.GetValue<string>() != "ok") {
                                s.AppendLine($"✓ {fo["acrsPath"] ?? fo["file"]}（{fo["status"]?.GetValue<string>()}）");
                            }
                            break;
                        case "missing_parameters":
                            // Unlike the conversion branch, blank names are kept here; only exact
                            // repeats are dropped.
                            s.AppendLine($"△ {fo["file"]} 足りない: " + string.Join("・", ((fo["missing"] as JsonArray ?? new()).Select(m => m?["label"]?.GetValue<string>() ?? "")).Distinct()));
                            break;
                        case "invalid_input":
                            // Conflicts come first and invalid entries after them, joined into one
                            // line.
                            s.AppendLine($"✕ {fo["file"]} " + string.Join("・", (fo["conflicts"] as JsonArray ?? new()).Select(c => c?.GetValue<string>() ?? "")
                                .Concat((fo["invalid"] as JsonArray ?? new()).Select(i => i?.GetValue<string>() ?? ""))));
                            break;
                        default:
                            s.AppendLine($"✕ {fo["file"]} {fo["error"]?.GetValue<string>() ?? fo["status"]?.GetValue<string>()}");
                            break;
                    }
                }
                // A truncated count means more files exist than were listed; the line points to
                // nextCursor with ugc_next, or to report for the full list.
                if (o["truncated"] is { } truncated) {
                    s.AppendLine($"ほか {truncated} 件（続きは nextCursor を ugc_next に。全件をファイルにするなら report）");
                }
                // Only the audit adds this caution, since apply writes what it was given and audit
                // only suggests.
                if (tool == "ugc_acrs_audit") {
                    s.AppendLine("候補（suggestions）は推測です。座標系は利用者に確かめてから ugc_acrs_set か ugc_acrs_apply で書いてください。");
                }
                break;

            case "ugc_open":
                // When opening failed, the error field is shown in place of the message.
                s.AppendLine(o["opened"]?.GetValue<bool>() == true ? $"{o["message"]}（利用者の画面に表示しました）" : $"画面は開きませんでした: {o["error"]}");
                QuotaLine(s, o);
                break;
        }
        // TrimEnd removes the final newline and any empty lines, so a result that produced no text
        // falls back to the exit code, for example 終了コード 2.
        var text = s.ToString().TrimEnd();
        return text.Length > 0 ? text : $"終了コード {o["exit"]}";
    }
}
