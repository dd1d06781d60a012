/*
 * The entry points of convert (and its short form) and check, and ConvertOne, which takes one
 * file through FileConversionSession: load, apply the sidecars in their order (the neighbour
 * .acrs, then --in-acrs, then --from), list what is still missing, and write through the session
 * unless this is a check or a dry run. Run plans every output name before anything is written.
 */
using System.Text.Json.Nodes;
using GeoConverterJP.Engine;
using GeoConverterJP.Services;
using GeoConverterJP.Formats;

namespace GeoConverterJP.Ugc;

public static partial class ConvertCommand
{
    /// <summary>まとめて 1 つに書ける形式（--merge）。</summary>
    private static readonly GeoFileFormat[] MergeFormats =
        [GeoFileFormat.Kml, GeoFileFormat.Kmz, GeoFileFormat.Geojson, GeoFileFormat.Gpx, GeoFileFormat.Dxf, GeoFileFormat.Sima];

    /// <summary>
    /// ugc convert "&lt;パターン&gt;"… --to &lt;形式&gt; … と短縮形 ugc "&lt;パターン&gt;"… &lt;形式&gt; &lt;出力フォルダ&gt;。
    /// 短縮形では rest に位置引数の全部が来る（先頭が convert でないことで見分ける）。
    /// </summary>
    public static UgcExit Run(UgcArgs a, List<string> rest, LicenseManager license)
    {
        // Lists the options this command takes.
        a.Allow("convert", "--to", "--out", "--crs", "--from", "--in-acrs", "--out-acrs", "--no-out-acrs",
            "--merge", "--overwrite", "--dry-run", "--log", "--jobs", "--pos2jgd");
        // A copy is taken, so slicing off the short form's last two items leaves rest unchanged.
        var patterns = rest.ToList();
        var toText = a.Value("--to");
        var outDir = a.Value("--out");
        // 短縮形: 最後の 2 つが形式と出力フォルダ
        if (a.Positionals.FirstOrDefault() != "convert")
        {
            // The short form needs at least one pattern plus a format and a folder. Example: ugc
            // "*.csv" kml out gives toText "kml", outDir "out" and patterns ["*.csv"].
            if (patterns.Count < 3)
                throw new UsageException("ugc \"<パターン>\"… <形式> <出力フォルダ>（短縮形）か ugc convert \"<パターン>\"… --to <形式>");
            if (toText is not null || outDir is not null)
                throw new UsageException("短縮形では --to・--out を使えません（最後の 2 つが形式と出力フォルダです）");
            toText = patterns[^2];
            outDir = patterns[^1];
            patterns = patterns[..^2];
        }
        // Only the long form can get here with no patterns.
        if (patterns.Count == 0)
            throw new UsageException("ugc convert \"<パターン>\"… --to <形式> [--out <フォルダ>] --crs <座標系>");

        var merge = a.Value("--merge");
        if (merge is not null && outDir is not null)
            throw new UsageException("--merge と --out は一緒に使えません");
        // --merge なら --to は省略できる（まとめるファイルの拡張子から決める）
        GeoFileFormat format = toText is not null ? ParseFormat(toText, false)!.Value
            : merge is not null ? GeoFileFormatInfo.Detect(merge) ?? throw new UsageException("--merge のファイルの拡張子から形式が分かりません: " + merge)
            : throw new UsageException("--to <形式> がありません（ugc list formats）");
        // The error message lists every format that can be written, joined with "・".
        if (!GeoFileFormatInfo.SupportsOutput(format))
            throw new UsageException($"{GeoFileFormatInfo.DisplayName(format)} は書き出せません（書き出せる形式: {string.Join("・", GeoFileFormatInfo.OutputCases.Select(x => GeoFileFormatInfo.RawValue(x)))}）");
        if (merge is not null && !MergeFormats.Contains(format))
            throw new UsageException("--merge で書ける形式は kml・kmz・geojson・gpx・dxf・sima です");

        var jobs = 1;
        // Without --jobs the value stays 1. A value that does not parse sets jobs to 0, which also
        // fails the jobs < 1 test.
        if (a.Value("--jobs") is { } jt && (!int.TryParse(jt, out jobs) || jobs < 1))
            throw new UsageException("--jobs は 1 以上の整数です");

        var fromText = a.Value("--from");
        // Both --from and --in-acrs are parsed before any file is read, so a bad value stops the
        // run early.
        CoordRef? from = fromText is not null ? CrsArg.Parse(fromText) : null;
        var inAcrsPath = a.Value("--in-acrs");
        var inAcrs = inAcrsPath is not null ? ReadAcrs(inAcrsPath, "--in-acrs") : null;
        var outAcrsPath = a.Value("--out-acrs");
        var outAcrs = outAcrsPath is not null ? ReadAcrs(outAcrsPath, "--out-acrs") : null;
        var crsText = a.Value("--crs");
        // 出力の座標系は --crs、無ければ --out-acrs の座標系
        List<CoordRef> outRefs = crsText is not null ? CrsArg.ParseList(crsText)
            : outAcrs?.ResolvedCoordRef is CoordRef oc ? [oc]
            : GeoFileFormatInfo.IsWgs84Fixed(format) ? [CoordRef.Wgs84]
            : throw new UsageException("--crs <座標系> がありません（出力の座標系。例 " + CrsArg.Examples + "）");
        // Reached only when --crs was given but parsed to an empty list.
        if (outRefs.Count == 0) throw new UsageException("--crs の座標系が空です");
        // This choice is kept in a static field that ConvertOne reads. It is set before the
        // parallel loop starts.
        _pos2jgd = CrsArg.Pos2JgdSelection(a, crsText, fromText);
        // SIMA は Shift_JIS（--out-acrs の encoding があればそれ）。ほかは入力と同じ
        _outEncoding = outAcrs?.Encoding is { Length: > 0 } ? (outAcrs.EncodingIsShiftJis ? OutputEncodingChoice.ShiftJis : OutputEncodingChoice.Utf8)
            : format == GeoFileFormat.Sima ? OutputEncodingChoice.ShiftJis : OutputEncodingChoice.Auto;

        // These flags are read once and passed to every file's conversion.
        var dryRun = a.Flag("--dry-run");
        var overwrite = a.Flag("--overwrite");
        var writeOutAcrs = !a.Flag("--no-out-acrs");
        if (outDir is not null) UgcSandbox.Check(outDir, "出力");
        if (merge is not null) UgcSandbox.Check(merge, "まとめる出力");

        // A null result from ExpandInputs ends the command with a usage exit.
        var inputs = ExpandInputs(patterns, a.Json, "convert");
        if (inputs is null) return UgcExit.Usage;
        // まとめるときは 1 ファイルずつの出力名は要らない
        var (plans, collision) = merge is not null ? (inputs.Select(i => new Plan(i, InputStem(i) + "." + GeoFileFormatInfo.FileExtension(format))).ToList(), null)
            : PlanOutputNames(inputs, format, outDir, writeOutAcrs);
        // Every output name is planned before any conversion, so a clash stops the run before
        // anything is written.
        if (collision is not null)
        {
            if (a.Json) JsonOut.PrintError("convert", UgcExit.Usage, collision);
            else Console.Error.WriteLine("ugc: " + collision);
            return UgcExit.Usage;
        }
        var log = a.Value("--log");
        if (log is not null)
        {
            UgcSandbox.Check(log, "記録");
            // The log path is checked against the planned inputs, outputs, sidecars and the given
            // .acrs files.
            if (LogOverlap(log, plans, format, outDir, writeOutAcrs, inAcrsPath, outAcrsPath) is { } clash)
                throw new UsageException($"--log のファイルが{clash}と同じです: {log}");
        }
        // 書き出しはライセンスが要る（--dry-run は要らない）。引数の誤りを先に知らせる
        if (!dryRun && !license.IsUnlocked)
        {
            // The licence check comes after all argument checks, so argument errors are reported
            // even without a licence.
            const string msg = "ファイル変換の書き出しは UwGCnv のライセンス（試用を含む）が要ります（--dry-run の判定・ugc check は無料）。";
            if (a.Json)
            {
                var env = JsonOut.Envelope("convert", UgcExit.License);
                env["status"] = "license_required";
                env["error"] = msg;
                JsonOut.Print(env);
            }
            else Console.Error.WriteLine("ugc: 🔒 " + msg);
            return UgcExit.License;
        }
        // The engine is started only once every check has passed.
        EngineService.Initialize();

        // Each plan has its own slot, so the parallel writes never share an index, and results
        // stay in plan order whatever order files finish in.
        var results = new FileResult[plans.Count];
        Parallel.For(0, plans.Count, new ParallelOptions { MaxDegreeOfParallelism = jobs },
            k => results[k] = ConvertOne(plans[k], format, outDir, outRefs, from, inAcrs, dryRun, false, overwrite, writeOutAcrs, null, merge is not null));

        // Merging runs only after every file's conversion has finished.
        JsonObject? merged = merge is not null ? Merge(results, format, merge, dryRun) : null;
        // A merge error counts as one more failure.
        var (ok, missing, failed, exit) = Tally(results, merged?["error"] is not null);
        var json = ToJson("convert", exit, results, ok, missing, failed, dryRun);
        if (merged is not null) json["merge"] = merged;
        // The log is written before the results are printed.
        if (log is not null) WriteLog(log, json, results);
        if (a.Json) JsonOut.Print(json);
        else
        {
            PrintHuman(results, ok, missing, failed, dryRun);
            if (merged is not null)
                UgcConsole.Out.WriteLine(merged["error"] is { } me ? $"✕ まとめ {merged[dryRun ? "plannedOutput" : "output"]} {me}"
                    : $"✓ まとめ → {merged[dryRun ? "plannedOutput" : "output"]}（{merged["files"]} ファイル・地物 {merged["features"]}）{(dryRun ? "（書き出す予定）" : "")}");
        }
        return exit;
    }

    /// <summary>ugc check "&lt;パターン&gt;"… [--from] [--in-acrs]。書き出さずに読めるか・足りない情報を確かめる（無料）。</summary>
    public static UgcExit RunCheck(UgcArgs a, List<string> rest)
    {
        // Lists the options this command takes.
        a.Allow("check", "--from", "--in-acrs", "--log");
        if (rest.Count == 0) throw new UsageException("ugc check \"<パターン>\"… [--from <座標系>] [--in-acrs <ファイル>]");
        var fromText = a.Value("--from");
        CoordRef? from = fromText is not null ? CrsArg.Parse(fromText) : null;
        var inAcrsPath = a.Value("--in-acrs");
        var inAcrs = inAcrsPath is not null ? ReadAcrs(inAcrsPath, "--in-acrs") : null;
        var inputs = ExpandInputs(rest, a.Json, "check");
        if (inputs is null) return UgcExit.Usage;
        // Check plans have no output name, because nothing is written.
        var plans = inputs.Select(i => new Plan(i, null)).ToList();
        var log = a.Value("--log");
        if (log is not null)
        {
            UgcSandbox.Check(log, "記録");
            if (LogOverlap(log, plans, null, null, false, inAcrsPath, null) is { } clash)
                throw new UsageException($"--log のファイルが{clash}と同じです: {log}");
        }
        EngineService.Initialize();
        // This fixed output reference only fills ConvertOne's parameter. With checkOnly true,
        // ConvertOne returns before it uses it.
        List<CoordRef> outRefs = [new CoordRef(Datum.Jgd2011)];
        // Check runs the files one at a time, with dry run and check-only both set.
        var results = plans.Select(p => ConvertOne(p, null, null, outRefs, from, inAcrs, true, true, false, false, null, false)).ToArray();
        var (ok, missing, failed, exit) = Tally(results);
        // check は書かないので dryRun の印は付けない
        var json = ToJson("check", exit, results, ok, missing, failed, false);
        if (log is not null) WriteLog(log, json, results);
        if (a.Json) JsonOut.Print(json);
        else PrintHuman(results, ok, missing, failed, false);
        return exit;
    }

    /// <summary>ok・足りない情報・失敗の数と終了コード（まとめの書き出しの失敗は失敗に 1 つ足す）</summary>
    private static (int Ok, int Missing, int Failed, UgcExit Exit) Tally(FileResult[] results, bool mergeFailed = false)
    {
        // Example: 3 ok, 1 missing and 1 other give failed 1, and ok+missing is 4, so the exit is
        // Partial. Any status other than ok or missing_parameters counts as failed. All ok gives
        // Ok, ok with missing gives Missing, and no ok or missing gives Failed.
        var ok = results.Count(r => r.Status == "ok");
        var missing = results.Count(r => r.Status == "missing_parameters");
        var failed = results.Length - ok - missing + (mergeFailed ? 1 : 0);
        var exit = failed == 0 ? (missing > 0 ? UgcExit.Missing : UgcExit.Ok)
            : ok + missing > 0 ? UgcExit.Partial : UgcExit.Failed;
        return (ok, missing, failed, exit);
    }

    /// <summary>
    /// 1 ファイル分。読み込み → 隣の .acrs・--in-acrs・--from の順に重ねる → 足りない情報を調べる → （check・dry-run でなければ）書く。
    /// </summary>
    private static FileResult ConvertOne(Plan plan, GeoFileFormat? outFormat, string? outDir, List<CoordRef> outRefs, CoordRef? from,
        CrsSidecar inAcrs, bool dryRun, bool checkOnly, bool overwrite, bool writeOutAcrs, Action<FileConversionSession> inspect, bool merge)
    {
        // Errors returned before the catch set Error but leave Status unchanged; only the catch
        // sets "failed".
        var r = new FileResult { Input = plan.Input };
        var session = new FileConversionSession(new IxbeVoTransformer(), null);
        try
        {
            session.LoadFile(plan.Input);
            // The pattern also binds inFormat, which is used for the result's format below.
            if (session.ErrorMessage is not null || session.InputFormat is not GeoFileFormat inFormat)
            {
                r.Error = session.ErrorMessage ?? "読めません";
                return r;
            }
            // 後ほど優先: --in-acrs は隣の .acrs の上に、--from はさらにその上に重ねる
            if (inAcrs is not null || from is not null)
            {
                // Without --in-acrs or --from, the draft set up when the file was loaded is left
                // as it is.
                if (inAcrs is not null)
                    session.Draft = AdditionalInfoDraft.FromSidecar(session.FileSidecar is { } near ? inAcrs.Merging(near) : inAcrs);
                if (from is CoordRef f) CrsArg.ApplyToDraft(f, session.Draft);
                session.ApplyDraft();
            }
            // A hook that sees the session after the overlays are applied; both callers shown pass
            // null.
            inspect?.Invoke(session);
            r.Format = GeoFileFormatInfo.RawValue(inFormat);
            r.UsedAcrs = session.InputSidecarPath;
            r.Features = session.FeatureCount;
            r.Vertices = session.VertexCount;
            r.Warnings.AddRange(session.InputWarnings);
            // Rows still missing go to Missing. Rows filled with "未設定" as the source are listed as
            // defaults.
            foreach (var row in session.InputSidecarStatus)
            {
                if (row.IsMissing) AddMissing(r, row.Item);
                else if (row.Source == "未設定") r.Defaults.Add(row.Item);
            }
            // Missing information ends the file here, before the readiness check and before any
            // output settings.
            if (r.Missing.Count > 0)
            {
                r.Status = "missing_parameters";
                r.Hint = MakeHint(plan.Input, r.Missing);
                return r;
            }
            r.InputCrs = CrsArg.Id(session.EffectiveInputRef);
            if (session.InputReadinessError() is { } notReady)
            {
                r.Error = notReady;
                return r;
            }
            // With check-only, or with no output format, the file passes once it is read and
            // ready.
            if (checkOnly || outFormat is not GeoFileFormat format)
            {
                r.Status = "ok";
                return r;
            }

            // The first reference is the main output, and the rest become additional systems.
            // Example: three refs give one SelectedRef and two extra.
            session.SelectedRef = outRefs[0];
            session.AdditionalSystems = outRefs.Skip(1).ToList();
            session.OutputFormat = format;
            session.OutputEncodingChoice = _outEncoding;
            session.Pos2JgdSelection = _pos2jgd;
            // No per-file sidecar is written when merging.
            session.WritesSidecar = writeOutAcrs && !merge;
            session.AllowOverwrite = overwrite;
            session.OutputFileName = plan.OutputName;
            session.NormalizeTargetRefIndex();
            // Without --out, the output goes beside the input. Example: data/a.csv writes into the
            // full path of data.
            var folder = Path.GetFullPath(outDir ?? Path.GetDirectoryName(Path.GetFullPath(plan.Input))!);
            var target = Path.Combine(folder, plan.OutputName);
            r.OutputCrs = CrsArg.Id(outRefs[0]);
            // A merged run reports no per-file output path.
            if (!merge) r.Output = target;
            if (dryRun)
            {
                // A dry run still works out the Pos2Jgd choice, so the plan shows it.
                r.Pos2Jgd = session.ResolvePos2JgdForConversion();
                r.Status = "ok";
                return r;
            }
            // 前の実行で作ったファイルは --overwrite が無ければ書かない
            if (!merge && !overwrite && File.Exists(target))
            {
                // The existing file is left as it is, and this file is reported as an error.
                r.Error = "出力が既にあるので書きませんでした（上書きするなら --overwrite）: " + target;
                return r;
            }
            // --merge は一時フォルダーに変換して結果だけ使う（まとめたファイルは Merge が書く）
            var temp = merge ? Directory.CreateTempSubdirectory("ugc-merge-").FullName : null;
            // The finally block below removes the temporary folder however the conversion ends.
            try
            {
                // The sandbox check and folder creation apply only to a real target, not to the
                // temporary merge folder.
                if (temp is null)
                {
                    UgcSandbox.Check(target, "出力");
                    Directory.CreateDirectory(folder);
                }
                session.OutputFolderPath = temp ?? folder;
                // A false result means the session recorded its reason in ErrorMessage.
                if (!session.ConvertFile())
                {
                    r.Error = session.ErrorMessage;
                    return r;
                }
            }
            finally
            {
                // A delete that fails with IOException is ignored, so a cleanup problem does not
                // change the file's result.
                if (temp is not null) try { Directory.Delete(temp, true); } catch (IOException) { }
            }
            r.Status = "ok";
            // The result set is kept so Merge can combine the files afterwards.
            r.ResultSet = session.LastResultSet;
            if (!merge)
            {
                r.Output = session.OutputFilePath ?? target;
                r.CcqOutput = session.CcqFilePath;
                r.AcrsOutput = session.SidecarFilePath;
            }
            // An empty CCQ display is stored as null.
            r.Ccq = session.TotalCcqDisplay is { Length: > 0 } c ? c : null;
            r.Pos2Jgd = session.LastPos2Jgd;
            r.Warnings.AddRange(session.Warnings);
            return r;
        }
        catch (Exception e) when (e is GeoFileException or IOException or UnauthorizedAccessException or UsageException or ArgumentException)
        {
            // Only this path sets Status to "failed"; the Error text comes from the exception.
            r.Status = "failed";
            r.Error = e.Message;
            return r;
        }
        finally
        {
            // 読み込みは記録の一覧を作り直すので、どこで終わっても最後の一覧を持たせる
            r.Log = session.LogMessages;
        }
    }
}
