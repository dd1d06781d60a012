/*
 * Compares an old and a new coordinate file point by point and reports each point's shift, in JSON
 * or text, with an optional full CSV or JSON file. Run checks the arguments and the licence, then
 * loads both files through Load. Points pairs the points by key. NormalizeHeights brings both
 * height columns to one basis before Transform moves the coordinates, because the geoid lookup
 * needs each file's own coordinate system. Delta gives the shift in metres. Finish trims the
 * listing for the screen, and WriteOut writes the untrimmed envelope to disk.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using GeoConverterJP.Survey;
using IxbeVo.Converter;
using IxbeVo.Desktop;

namespace GeoConverterJP.Ugc;

/// <summary>
/// 2 つのファイルを座標の値で対応づけて比べる（説明書 7.3）。
///
/// 既定では旧の座標系に新を変換して比べる（座標の値そのままで比べない）。
/// `--crs &lt;id&gt;` で比べる座標系を指定でき、`--as-is` はその従来動作
/// （座標の値のまま比べる）を引き出す。横位置は比べる座標系の m（緯度経度なら
/// その場所の楕円体半径で換算した北向き m・東向き m）、高さは基準の違いを
/// 補正してから差を出す。
/// </summary>
public static class DiffCommand
{
    /// <summary>
    /// Most points printed in text mode, and the default page size passed to Paging.Limit.
    /// </summary>
    private const int StdoutLimit = 20;

    /// <summary>
    /// Thresholds and printed numbers use invariant culture, so "0.05" always parses and prints
    /// with a dot.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the exit code. Usage problems are thrown as UsageException rather than returned.
    /// Every check that needs only the arguments and file existence runs before the licence check,
    /// so a user without a licence still sees usage errors first.
    /// </summary>
    public static UgcExit Run(UgcArgs a, List<string> rest, LicenseManager license)
    {
        a.Allow("diff", "--key", "--crs", "--as-is", "--threshold", "--out", "--from", "--offset", "--limit");
        // The returned values are not kept here; Finish calls both again when it builds the
        // output.
        Paging.Offset(a);
        Paging.Limit(a, StdoutLimit);
        if (rest.Count != 2)
            throw new UsageException(
                "ugc diff <旧> <新> --key <点名の列|name> [--crs <比べる座標系> | --as-is] [--threshold <m>] [--out <file.csv|json>]");
        string key = a.Value("--key") ?? throw new UsageException(
            "--key がありません（点名で対応付けるなら --key name、CSV の列なら列名）");

        double? threshold = null;
        string? tv = a.Value("--threshold");
        if (tv != null)
        {
            // NumberStyles.Float accepts forms such as "1e-2". NaN, infinities and negative values
            // are refused, and 0 is allowed, which flags every point that moved at all.
            if (!double.TryParse(tv, NumberStyles.Float, Inv, out double t) || !double.IsFinite(t) || t < 0)
                throw new UsageException("--threshold は 0 以上の数値（m）です");
            threshold = t;
        }

        string? outPath = a.Value("--out");
        if (outPath != null)
        {
            string ext = Path.GetExtension(outPath).ToLowerInvariant();
            if (ext is not (".csv" or ".json")) throw new UsageException("--out は .csv か .json のファイルです");
            UgcSandbox.Check(outPath, "出力");
            // An existing output file is never replaced; the run stops before any input is read.
            if (File.Exists(outPath)) throw new UsageException("出力のファイルが既にあります（上書きしません）: " + outPath);
        }

        string? fromText = a.Value("--from");
        // The same --from value is passed to Load for both files.
        CoordRef? from = fromText == null ? null : CrsArg.Parse(fromText);
        string? toText = a.Value("--crs");
        CoordRef? to = toText == null ? null : CrsArg.Parse(toText);
        bool asIs = a.Flag("--as-is");
        if (asIs && to != null)
            throw new UsageException("--as-is（値のまま比べる）と --crs（比べる座標系に変換する）は一緒に使えません");
        if (to is { Zone.IsAuto: true })
            throw new UsageException("比べる座標系に auto は使えません（系番号を指定してください）");
        foreach (string p in rest)
        {
            UgcSandbox.Check(p, "入力");
            if (!File.Exists(p)) throw new UsageException("ファイルがありません: " + p);
        }

        if (!license.IsUnlocked)
        {
            if (a.Json)
            {
                var j = JsonOut.Envelope("diff", UgcExit.License);
                j["status"] = "license_required";
                j["error"] = "座標差分（diff）は有料の機能です。UwGCnv のライセンス・試用で使えます。";
                JsonOut.Print(j);
            }
            else Console.Error.WriteLine("ugc: 🔒 座標差分（diff）は有料の機能です。UwGCnv のライセンス・試用で使えます。");
            return UgcExit.License;
        }

        EngineService.Initialize();
        var (oldS, oldJ) = Load(Path.GetFullPath(rest[0]), from);
        var (newS, newJ) = Load(Path.GetFullPath(rest[1]), from);
        // 読めなかったファイルの報告を返すときは、点の対応付けに進めない。
        JsonArray files = new(oldJ.DeepClone(), newJ.DeepClone());
        if (oldS is null || newS is null)
        {
            // If either file lacks parameters, the exit is BadArguments; any other load failure
            // gives Failed.
            bool needsArgs = new[] { oldJ, newJ }.Any(x => x["status"]?.GetValue<string>() == "missing_parameters");
            UgcExit fileExit = needsArgs ? UgcExit.BadArguments : UgcExit.Failed;
            return Finish(a, fileExit, needsArgs ? "missing_parameters" : "failed", files, null, null, outPath, threshold);
        }

        CoordRef oldCrs = oldS.EffectiveInputRef;
        CoordRef newCrs = newS.EffectiveInputRef;
        // Equal zones are required, and an auto zone is refused even when both sides match,
        // because raw values in different zones cannot be compared.
        if (asIs && (oldCrs.Zone != newCrs.Zone || oldCrs.Zone.IsAuto))
            throw new UsageException(
                $"--as-is（値のまま比べる）は、旧と新が同じ系・同じ帯のときだけ使えます（旧 {CrsArg.Id(oldCrs)}・新 {CrsArg.Id(newCrs)}）");
        // 比べる座標系。`--as-is` は旧の座標系のまま（値を動かさない）。`--crs` で
        // 指定したのが優先で、無指定は **旧の座標系へ新を合わせる**（説明書 7.3：
        // 座標の値そのままで比べない）。
        CoordRef common = asIs ? oldCrs : to ?? (!oldCrs.Zone.IsAuto ? oldCrs
            : throw new UsageException("旧の座標系が auto です。--crs で比べる座標系を指定してください"));
        var warnings = new List<string>();
        if (asIs)
            warnings.Add($"座標の値のまま比べました（変換していません。旧 {CrsArg.Id(oldCrs)}・新 {CrsArg.Id(newCrs)}）。測地系・元期（地震時・定常時などの補正）の違いは、そのまま差に出ます");
        else if (Family(oldCrs.Datum) != Family(newCrs.Datum) ||
                 (oldCrs.Datum != newCrs.Datum && Family(oldCrs.Datum) == "jgd2024"))
            // 測地系が違うときも、JGD2024 の中で元期が違うときも、
            // 元期の補正はしていないことを知らせる。
            warnings.Add(
                $"元期（測地成果）が違います: 旧 {oldCrs.Datum.DisplayName()}・新 {newCrs.Datum.DisplayName()}。" +
                $"{common.Datum.DisplayName()} に変換して比べましたが、元期の補正（地殻変動）はしていません");

        // A null list means the key was found neither as "name", nor as a header, nor as any
        // attribute in that file.
        var (oldPts, oldDup, oldEmpty) = Points(oldS, key);
        var (newPts, newDup, newEmpty) = Points(newS, key);
        if (oldPts is null || newPts is null)
            throw new UsageException(
                $"--key「{key}」が {(oldPts is null ? "旧" : "新")}のファイルにありません（点名なら name。CSV は列名・属性名）");
        if (oldDup.Count > 0 || newDup.Count > 0)
        {
            // 同じ点名が 2 つあると対応づけが曖昧。片方に合わせて値を捨てないで止める。
            var oldRow = (JsonObject)files[0]!;
            if (oldDup.Count > 0)
            {
                oldRow["status"] = "invalid_input";
                // At most 50 names are listed per file, while the error message carries the full
                // counts.
                oldRow["duplicates"] = Arr(oldDup.Take(50));
            }
            var newRow = (JsonObject)files[1]!;
            if (newDup.Count > 0)
            {
                newRow["status"] = "invalid_input";
                newRow["duplicates"] = Arr(newDup.Take(50));
            }
            string dupError = $"点名が重複しています（旧 {oldDup.Count}・新 {newDup.Count} 件）。対応付けられないので比べません";
            return Finish(a, UgcExit.Failed, "invalid_input", files, null, dupError, outPath, threshold);
        }

        // Points with an empty key are dropped before pairing, so they appear in neither list.
        if (oldEmpty + newEmpty > 0)
            warnings.Add($"点名（{key}）が空の点を除きました（旧 {oldEmpty}・新 {newEmpty}）");

        // 高さの基準をそろえる。標高（TP）と楕円体高（GRS80）は別物なので、
        // そのまま引くとジオイド高の分だけ ΔH がずれて見える。
        var (oldKind, oldOff, oldNote) = HeightBasis(oldS);
        var (newKind, newOff, newNote) = HeightBasis(newS);
        HeightDatum? commonHeightBasis = null;
        string? skip = null;
        if (oldKind is null || newKind is null)
        {
            string reason = string.Join("・",
                new[] { oldKind is null ? "旧は" + oldNote : null, newKind is null ? "新は" + newNote : null }
                    .Where(x => x != null));
            skip = $"ΔH は出していません（{reason}。高さの基準を .acrs の height.datum で指定してください）";
        }
        else
        {
            // 基準が同じならそのまま、違えば標高（TP）にそろえる。
            bool sameBasis = oldKind == newKind;
            // Example: old TP and new GRS80 ellipsoidal give a common basis of TP, so only the new
            // side is converted with its geoid.
            commonHeightBasis = sameBasis ? oldKind : HeightDatum.Tp;
            int lostOld = 0, lostNew = 0;
            GeoidModel oldGeoid = GeoidFor(oldS, oldCrs);
            GeoidModel newGeoid = GeoidFor(newS, newCrs);
            // Heights are normalized while points are still in their own file's system, because
            // GeoidAt unprojects with that system's zone and datum.
            oldPts = NormalizeHeights(oldPts, oldCrs, oldKind.Value, oldOff, commonHeightBasis.Value, oldGeoid, ref lostOld);
            newPts = NormalizeHeights(newPts, newCrs, newKind.Value, newOff, commonHeightBasis.Value, newGeoid, ref lostNew);
            if (oldKind != newKind)
            {
                // Only the ellipsoidal side is converted when the kinds differ, so its geoid is
                // the one named in the warning.
                var used = oldKind == HeightDatum.Ellipsoidal ? oldGeoid : newGeoid;
                warnings.Add($"高さの基準が違います（旧 {oldKind.Value.DisplayName()}・新 {newKind.Value.DisplayName()}）。楕円体高を{GeoidName(used)}で標高にしてから ΔH を出しました（ジオイドは .acrs の height.geoid、無ければ測地系で決まるもの）");
            }
            if (lostOld + lostNew > 0)
                skip = $"ジオイド高が得られず標高にできない点は ΔH を出していません（旧 {lostOld}・新 {lostNew}）";
        }
        if (skip != null) warnings.Add(skip);

        // 比べる座標系へ揃える（既定・`--crs`）。`--as-is` は旧の座標のまま。
        List<P> oldC = asIs ? oldPts : Transform(oldPts, oldCrs, common);
        List<P> newC = asIs ? newPts : Transform(newPts, newCrs, common);
        // ToDictionary would throw on a repeated key. The duplicate check above already stopped
        // the run in that case, so keys are unique here.
        var newByKey = newC.ToDictionary(p => p.Key, StringComparer.Ordinal);
        var oldKeys = new HashSet<string>(oldC.Select(p => p.Key), StringComparer.Ordinal);
        var rows = new List<JsonObject>();
        double maxHorizontal = 0;
        int exceeded = 0;
        foreach (var o in oldC)
        {
            if (!newByKey.TryGetValue(o.Key, out var n))
            {
                rows.Add(new JsonObject { ["key"] = o.Key, ["status"] = "removed", ["old"] = Xyh(o, common) });
                continue;
            }
            var (dx, dy) = Delta(o, n, common);
            // Example: dX 0.03 and dY 0.04 give 0.05 m. The maximum and the threshold test use
            // this unrounded value.
            double h = Math.Sqrt(dx * dx + dy * dy);
            maxHorizontal = Math.Max(maxHorizontal, h);
            var row = new JsonObject
            {
                ["key"] = o.Key,
                ["status"] = "matched",
                ["old"] = Xyh(o, common),
                ["new"] = Xyh(n, common),
                ["dX"] = R(dx, 4),
                ["dY"] = R(dy, 4),
                ["dH"] = commonHeightBasis != null && o.H is { } oh && n.H is { } nh ? R(nh - oh, 4) : null,
                ["horizontal"] = R(h, 4),
            };
            // The test is strict: with a threshold of 0.05, a shift of exactly 0.05 is not
            // flagged.
            if (threshold is { } t && h > t)
            {
                row["exceeded"] = true;
                exceeded++;
            }
            rows.Add(row);
        }
        // Points found only in the new file come after all rows of the old file, in the new file's
        // order.
        foreach (var n in newC.Where(q => !oldKeys.Contains(q.Key)))
            rows.Add(new JsonObject { ["key"] = n.Key, ["status"] = "added", ["new"] = Xyh(n, common) });

        int matched = rows.Count(r => S(r) == "matched");
        int added = rows.Count(r => S(r) == "added");
        int removed = rows.Count(r => S(r) == "removed");

        var result = new JsonObject
        {
            ["old"] = rest[0],
            ["new"] = rest[1],
            ["key"] = key,
            ["crs"] = CrsArg.Id(common),
            ["asIs"] = asIs,
            ["oldCrs"] = CrsArg.Id(oldCrs),
            ["newCrs"] = CrsArg.Id(newCrs),
            ["heightBasis"] = commonHeightBasis switch
            {
                HeightDatum.Tp => "TP",
                HeightDatum.Ellipsoidal => "ellipsoidal",
                _ => null,
            },
            ["matched"] = matched,
            ["added"] = added,
            ["removed"] = removed,
            ["maxHorizontal"] = R(maxHorizontal, 4),
        };
        // "threshold" and "exceeded" appear in the result only when --threshold was given.
        if (threshold is { } tt) { result["threshold"] = tt; result["exceeded"] = exceeded; }
        // WriteOut uses the presence of deltaNote to choose latitude and longitude columns for the
        // CSV.
        if (common.Zone.Kind == ZoneKind.Geographic)
            result["deltaNote"] = "比べる座標系が緯度経度なので、dX＝北向き・dY＝東向きの m（その場所の楕円体の半径で換算）";
        if (warnings.Count > 0) result["warnings"] = Arr(warnings);
        result["points"] = new JsonArray(rows.Select(r => (JsonNode?)r).ToArray());

        return Finish(a, UgcExit.Ok, "ok", files, result, null, outPath, threshold);
    }

    private static string S(JsonObject r) => r["status"]!.GetValue<string>();

    /// <summary>
    /// Builds the envelope for every outcome. A null result means the run failed and only file rows
    /// and an error are shown. The --out file is written only when a result exists.
    /// </summary>
    private static UgcExit Finish(UgcArgs a, UgcExit exit, string status, JsonArray files,
        JsonObject? result, string? error, string? outPath, double? threshold)
    {
        int offset = Paging.Offset(a);
        int limit = Paging.Limit(a, StdoutLimit);
        var env = JsonOut.Envelope("diff", exit);
        env["status"] = status;
        env["files"] = files;
        if (error != null) env["error"] = error;
        if (result != null) env["result"] = result;
        // 画面へ出す points だけを切る。--out の全件は切らずに書く。
        if (outPath != null && result != null)
            WriteOut(outPath, env, result);

        if (a.Json)
        {
            // Trimming works on a clone, so env, already written to disk, stays whole.
            var json = (JsonObject)env.DeepClone();
            if (!UgcOpen.FullOutput && json["result"] is JsonObject jr && jr["points"] is JsonArray ptsArr)
            {
                var all = ptsArr.Select(p => (JsonObject)p!).ToList();
                // しきい値があれば超えた点だけ、無ければ対応の無い点と、
                // 水平変位の大きい順の対応点を出す。
                var listedPts = all.Where(p => p["exceeded"] is not null).ToList();
                if (threshold is null)
                    listedPts = listedPts
                        .Concat(all.Where(p => S(p) != "matched"))
                        .Concat(all.Where(p => S(p) == "matched").OrderByDescending(p => p["horizontal"]!.GetValue<double>()))
                        .ToList();
                var slice = listedPts.Skip(offset).Take(limit).ToList();
                jr["points"] = new JsonArray(slice.Select(p => p.DeepClone()).ToArray());
                // 切ったときは件数を添え、続きがあるときだけ nextOffset を出す。
                if (listedPts.Count > limit || ptsArr.Count > limit || offset > 0)
                {
                    jr["pointsShown"] = slice.Count;
                    jr["pointsTotal"] = listedPts.Count;
                    jr["pointsOffset"] = offset;
                    if (offset + slice.Count < listedPts.Count)
                        jr["nextOffset"] = offset + slice.Count;
                }
            }
            if (outPath != null) json["out"] = Path.GetFullPath(outPath);
            JsonOut.Print(json);
            return exit;
        }

        var w = UgcConsole.Out;
        if (result is null)
        {
            // Rows with status "ok" are skipped; each other file row prints its status, missing
            // labels and error on one line.
            foreach (var row in files)
            {
                string s = row!["status"]?.GetValue<string>() ?? "";
                if (s == "ok") continue;
                w.WriteLine($"✕ {row["file"]} {s}" +
                    (row["missing"] is JsonArray m ? "：" + string.Join("・", m.Select(x => x?["label"]?.GetValue<string>()).Distinct()) : "") +
                    (row["error"] is { } e ? " " + e : ""));
                if (row["duplicates"] is JsonArray d)
                    w.WriteLine("    重複した点名: " + string.Join("・", d.Take(StdoutLimit)));
            }
            if (error != null) w.WriteLine(error);
            return exit;
        }

        w.WriteLine(result["asIs"]?.GetValue<bool>() == true
            ? $"座標の値のまま比べました（変換していません。旧 {result["oldCrs"]}・新 {result["newCrs"]}）"
            : $"比べた座標系: {result["crs"]}（旧 {result["oldCrs"]}・新 {result["newCrs"]}）");
        w.WriteLine($"対応 {result["matched"]}・新だけ {result["added"]}・旧だけ {result["removed"]}・" +
            $"最大の水平変位 {F(result["maxHorizontal"]!.GetValue<double>(), 4)} m" +
            (result["threshold"] is { } th ? $"・{th} m を超えた点 {result["exceeded"]}" : ""));
        var pts = result["points"] as JsonArray ?? [];
        var list = pts.Select(p => (JsonObject)p!).ToList();
        // In text mode the list starts at the first row and is cut at StdoutLimit; --offset and
        // --limit are used only by the JSON path. Unmatched rows are never listed here, only
        // counted in the summary.
        var shown = threshold is null
            ? list.Where(p => S(p) == "matched").OrderByDescending(p => p["horizontal"]!.GetValue<double>()).ToList()
            : list.Where(p => p["exceeded"] is not null).ToList();
        foreach (var p in shown.Take(StdoutLimit))
        {
            w.WriteLine(
                $"  {p["key"]}: ΔX {F(p["dX"]!.GetValue<double>(), 4)}  ΔY {F(p["dY"]!.GetValue<double>(), 4)}" +
                (p["dH"] is { } dh ? "  ΔH " + F(dh.GetValue<double>(), 4) : "") +
                $"  水平 {F(p["horizontal"]!.GetValue<double>(), 4)} m");
        }
        if (shown.Count > StdoutLimit)
            w.WriteLine($"  …ほか {shown.Count - StdoutLimit} 点（全件は --out <file>）");
        foreach (var line in (result["warnings"] as JsonArray ?? []))
            w.WriteLine("注意: " + line);
        if (outPath != null) w.WriteLine("全件: " + Path.GetFullPath(outPath));
        return exit;
    }

    /// <summary>ファイルを読んで、1 行 1 点へ写して取り込み済みのセッションを返す。</summary>
    private static (FileConversionSession? S, JsonObject J) Load(string path, CoordRef? from)
    {
        FileConversionSession? sOut = null;
        // The callback stores the session that CheckFile creates, so it can be returned next to
        // the status.
        var j = ConvertCommand.CheckFile(path, s => sOut = s, from, null);
        var jj = new JsonObject { ["file"] = path, ["status"] = j["status"]?.DeepClone() };
        foreach (var k in new[] { "format", "inputCrs", "missing", "hint", "error" })
            if (j[k] is { } v) jj[k] = v.DeepClone();
        return (jj["status"]?.GetValue<string>() == "ok" ? sOut : null, jj);
    }

    /// <summary>
    /// Returns a null list when the key is absent from the file; Run turns that into a usage error.
    /// Dup holds each repeated name once, and Empty counts points dropped for an empty key.
    /// </summary>
    private static (List<P>? Pts, List<string> Dup, int Empty) Points(FileConversionSession s, string key)
    {
        var set = s.InputFeatureSetForMap();
        CoordRef crs = s.EffectiveInputRef;
        // 点名が空の点は対応付けから外すが、件数は報告する。
        int byHeader = s.FeatureSet.Headers.FindIndex(h => string.Equals(h, key, StringComparison.Ordinal));
        // Without a matching header, the key counts as present only once some feature carries it
        // as an attribute.
        bool fileHasColumn = key == "name" || byHeader >= 0;
        var pts = new List<P>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var dup = new List<string>();
        int empty = 0;
        foreach (var feat in set.Features)
        {
            // Features without a point record are ignored and not counted.
            if (feat.PointRecord is not { } pr) continue;
            string? name;
            if (key == "name") name = pr.Name;
            else if (byHeader >= 0) name = byHeader < feat.SourceFields.Count ? feat.SourceFields[byHeader] : null;
            else
            {
                // 地物の属性と点の属性の両方を当たる。
                if (feat.Attributes.TryGetValue(key, out var sv) || pr.Attributes.TryGetValue(key, out sv))
                {
                    name = sv;
                    fileHasColumn = true;
                }
                else name = null;
            }
            name = name?.Trim();
            if (string.IsNullOrEmpty(name)) { empty++; continue; }
            // 座標は「受け側の座標系」の値で出る（説明書 7.3）。
            if (pr.InputPair(crs) is not (var v1, var v2)) continue;
            // The first point with a name is kept. Example: names A, A, A give one point and dup
            // ["A"].
            if (!seen.Add(name!)) { if (!dup.Contains(name!)) dup.Add(name!); continue; }
            pts.Add(new P(name!, v1, v2, pr.Height));
        }
        return (fileHasColumn ? pts : null, dup, empty);
    }

    /// <summary>点を比べる座標系へ載せる（説明書 7.3）。横位置は座標の値そのままでは
    /// なく、比べる座標系に変換してから差を出す。座標系が変われば座標の種類
    /// （二次元直角座標・緯度経度）もそろえる。高さはここでは動かさない。</summary>
    private static List<P> Transform(List<P> pts, CoordRef from, CoordRef to)
    {
        // When both systems are equal the same list is returned, not a copy.
        if (from == to) return pts;
        var o = new List<P>(pts.Count);
        foreach (var p in pts)
        {
            double lat, lon;
            // Plane coordinates are turned into latitude and longitude first, because the datum
            // conversion works on geographic values.
            if (from.Zone.Kind is ZoneKind.Jp or ZoneKind.Utm)
            {
                if (SurveyCalc.Unproject(from.Datum, from.Zone, p.V1, p.V2) is not (var b1, var b2))
                    throw new UsageException($"点 {p.Key} を緯度経度に直せませんでした");
                (lat, lon) = (b1, b2);
            }
            else (lat, lon) = (p.V1, p.V2);
            if (from.Datum != to.Datum)
            {
                // 高さは渡さない（高さの基準は別にそろえる）。
                // ConvertAll returns candidates for several datums, and the one matching the
                // target is taken. If the target is not among them, an EditionException is thrown.
                var r = PointConverter.ConvertAll(from.Datum, lat, lon, null, null, out _)
                    .FirstOrDefault(x => x.Datum == to.Datum)
                    ?? throw new EditionException("この版では使えません: " + to.Datum.RawValue());
                (lat, lon) = (r.Latitude, r.Longitude);
            }
            // For a geographic target, V1 holds latitude and V2 holds longitude.
            if (to.Zone.Kind is ZoneKind.Jp or ZoneKind.Utm)
            {
                if (SurveyCalc.Project(to.Datum, to.Zone, lat, lon) is not (var x, var y))
                    throw new UsageException($"点 {p.Key} を {CrsArg.Id(to)} に投影できませんでした");
                o.Add(p with { V1 = x, V2 = y });
            }
            else o.Add(p with { V1 = lat, V2 = lon });
        }
        return o;
    }

    /// <summary>座標系に沿った距離（m）。二次元直角座標はメートルそのもの、
    /// 緯度経度は比べる座標系の楕円体の半径で換算した北向き m・東向き m（東向きは
    /// その緯度の円周なので cos φ を掛ける）。</summary>
    private static (double dx, double dy) Delta(P a, P b, CoordRef crs)
    {
        // For projected systems, dX and dY are simply the differences of V1 and V2.
        if (crs.Zone.IsProjected) return (b.V1 - a.V1, b.V2 - a.V2);
        var e = crs.Datum.Ellipsoid();
        // The radii are taken at the mean latitude of the two points.
        double latDeg = (a.V1 + b.V1) / 2;
        double latRad = latDeg * Math.PI / 180;
        double s = Math.Sin(latRad);
        double v = Math.Sqrt(1 - e.E2 * s * s);
        // Meridian radius M = a(1−e²)/(1−e² sin²φ)^1.5 and prime vertical radius N = a/√(1−e²
        // sin²φ). At 35°, 0.00001° of latitude comes to about 1.11 m.
        double rm = e.A * (1 - e.E2) / (v * v * v);
        double rn = e.A / v;
        return ((b.V1 - a.V1) * Math.PI / 180 * rm,
            (b.V2 - a.V2) * Math.PI / 180 * rn * Math.Cos(latRad));
    }

    /// <summary>
    /// Metres are rounded to 4 digits and degrees to 10. The height is written unrounded.
    /// </summary>
    private static JsonObject Xyh(P p, CoordRef crs) => crs.Zone.IsProjected
        ? new JsonObject { ["x"] = R(p.V1, 4), ["y"] = R(p.V2, 4), ["h"] = p.H }
        : new JsonObject { ["lat"] = R(p.V1, 10), ["lon"] = R(p.V2, 10), ["h"] = p.H };

    /// <summary>高さを共通の基準へそろえる。ジオイド高が得られない点は高さを外し、
    /// 標高にできなかった点として数える。</summary>
    private static List<P> NormalizeHeights(
        List<P> pts, CoordRef r, HeightDatum kind, double offsetToTP, HeightDatum common,
        GeoidModel geoid, ref int lost)
    {
        var o = new List<P>(pts.Count);
        foreach (var p in pts)
        {
            // Points without a height pass through unchanged and are not counted as lost.
            if (p.H is not { } h) { o.Add(p); continue; }
            // The TP offset is applied to every TP-based height, even when no basis change
            // follows.
            if (kind == HeightDatum.Tp) h += offsetToTP;
            if (kind != common)
            {
                // ジオイド高が得られないときは標高を作れない。0 と書かないで、
                // 数えて報告する（補正していない値を標高と言わない）。
                if (GeoidAt(p, r, geoid) is not { } n) { lost++; o.Add(p with { H = null }); continue; }
                // Ellipsoidal to orthometric subtracts the geoid height: h 80.00 with N 36.50
                // gives 43.50. The other direction adds it.
                h = kind == HeightDatum.Ellipsoidal ? h - n : h + n;
            }
            o.Add(p with { H = h });
        }
        return o;
    }

    private static double? GeoidAt(P p, CoordRef r, GeoidModel geoid)
    {
        // Without geoid support every lookup returns null, so every point that needs a basis
        // change loses its height.
        if (!IxbeVoDesktop.Capabilities.Geoid) return null;
        double lat = p.V1, lon = p.V2;
        if (r.Zone.Kind is ZoneKind.Jp or ZoneKind.Utm)
        {
            if (SurveyCalc.Unproject(r.Datum, r.Zone, p.V1, p.V2) is not (var b1, var b2)) return null;
            (lat, lon) = (b1, b2);
        }
        double n = geoid == GeoidModel.Geoid2011 ? GeoidCorrection.CalculateGeoid2011(lat, lon)
            : GeoidCorrection.CalculateGeoid2024(lat, lon);
        // A value that fails IsValidGeoid is treated like a missing one.
        return GeoidCorrection.IsValidGeoid(n) ? n : null;
    }

    /// <summary>高さの基準（標高・楕円体高）と、標高へ足す補正量（m）。
    /// 基準が分からないときは null と理由。</summary>
    private static (HeightDatum? Kind, double OffsetToTP, string Note) HeightBasis(FileConversionSession s)
    {
        var side = s.FeatureSet.Sidecar;
        if (side?.HeightInfo?.Datum?.ToUpperInvariant() == "NONE")
            return (null, 0, "高さなし（height.datum: none）");
        if (side?.HeightDatum is { } d) return (d, side.HeightOffsetToTP, "");
        if (s.InputSidecarStatus.Any(x => x.IsMissing && x.Item == "高さの基準"))
            return (null, 0, "高さの基準（標高か楕円体高か）が分かりません");
        return (s.InputFormat.Value.HeightDatum(), 0, "");
    }

    /// <summary>高さの基準をそろえるときのジオイド。資源の指定があればそれを、
    /// 無ければ測地系で決まるものを使う。</summary>
    private static GeoidModel GeoidFor(FileConversionSession s, CoordRef r)
    {
        // A geoid named in the sidecar takes priority over the one the datum implies.
        if (s.FeatureSet.Sidecar?.GeoidModel is { } m) return m;
        return PointConverter.UsesGeoid2011(r.Datum) ? GeoidModel.Geoid2011 : GeoidModel.Geoid2024;
    }

    /// <summary>
    /// Any model other than Geoid2011 is named as the 2024 geoid.
    /// </summary>
    private static string GeoidName(GeoidModel g) => g == GeoidModel.Geoid2011 ? "ジオイド2011" : "ジオイド2024";

    /// <summary>測地系の系統。jgd2024 で始まるものは一つの系統にまとめる。</summary>
    private static string Family(Datum d)
    {
        string v = d.RawValue();
        return v.StartsWith("jgd2024", StringComparison.Ordinal) ? "jgd2024" : v;
    }

    /// <summary>
    /// A .json path gets the whole envelope in UTF-8 without a BOM. Any other path gets a CSV of
    /// result.points only, one row per point, with empty cells for absent values.
    /// </summary>
    private static void WriteOut(string path, JsonObject full, JsonObject result)
    {
        string fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        if (fullPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            File.WriteAllText(fullPath, JsonOut.Serialize(full), new UTF8Encoding(false));
            return;
        }
        // 比べる座標系が緯度経度なら、座標の列は緯度・経度になる。
        bool geographic = result["deltaNote"] != null;
        var sb = new StringBuilder(geographic
            ? "点名,結果,旧 緯度,旧 経度,旧 高さ,新 緯度,新 経度,新 高さ,ΔX(北 m),ΔY(東 m),ΔH,水平変位量,しきい値超え\n"
            : "点名,結果,旧 X,旧 Y,旧 高さ,新 X,新 Y,新 高さ,ΔX,ΔY,ΔH,水平変位量,しきい値超え\n");
        foreach (var r in result["points"] as JsonArray ?? [])
        {
            var o = (JsonObject)r!;
            // Removed rows have no "new" object and added rows have no "old" object, so those
            // cells come out empty.
            string Side(string side, string k) => Cell(o[side]?[k]);
            string k1 = geographic ? "lat" : "x", k2 = geographic ? "lon" : "y";
            sb.Append(string.Join(",", new[]
            {
                o["key"]!.GetValue<string>(), S(o),
                Side("old", k1), Side("old", k2), Side("old", "h"),
                Side("new", k1), Side("new", k2), Side("new", "h"),
                Cell(o["dX"]), Cell(o["dY"]), Cell(o["dH"]), Cell(o["horizontal"]),
                o["exceeded"] is not null ? "1" : "",
            }.Select(Csv)));
            sb.Append('\n');
        }
        // Excel で開く前提なので UTF-8 BOM を付ける。
        File.WriteAllText(fullPath, sb.ToString(), new UTF8Encoding(true));
    }

    private static JsonArray Arr(IEnumerable<string> xs) => new(xs.Select(x => (JsonNode?)x).ToArray());
    /// <summary>
    /// Any node that is not a plain JSON value, including null, becomes an empty cell.
    /// </summary>
    internal static string Cell(JsonNode? x) => x is JsonValue v ? v.ToString() : "";
    /// <summary>
    /// Midpoints round away from zero, so 0.00005 at 4 digits becomes 0.0001.
    /// </summary>
    private static double R(double v, int digits) => Math.Round(v, digits, MidpointRounding.AwayFromZero);
    private static string F(double v, int digits) => v.ToString("F" + digits, Inv);

    /// <summary>
    /// A field containing a comma, quote or newline is quoted, with inner quotes doubled: a,b
    /// becomes "a,b".
    /// </summary>
    private static string Csv(string s) =>
        s.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// V1 and V2 are x and y or latitude and longitude, depending on the coordinate system the list
    /// currently belongs to. H is null when there is no usable height.
    /// </summary>
    private sealed record P(string Key, double V1, double V2, double? H);
}
