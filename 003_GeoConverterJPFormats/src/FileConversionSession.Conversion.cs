/*
 * The conversion step of FileConversionSession. PerformConversion takes the features as loaded
 * (CSV rows resolved from the chosen columns), sends every vertex through the coordinate engine
 * into WGS84 and from there into each output CRS, and gathers the results, the per-vertex CCQ and
 * the totals into a ConversionResultSet. It then writes the output body through GeoFileIO (or the
 * passthrough hook for DXF, SIMA and LandXML written back into their own format), the _ccq.csv
 * report when the format cannot embed the CCQ, and the .acrs sidecar, all committed together
 * through CommitFiles. The engine takes and gives heights as orthometric height plus geoid height
 * (the Tokyo result alone comes back as a Bessel ellipsoidal height); an ellipsoidal input height
 * is turned into an orthometric one with the input geoid, the results are turned back into
 * ellipsoidal height plus geoid height, and an orthometric input height is also kept as
 * PassedOrthometricHeight for when no geoid height is available.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GeoConverterJP.Formats;

public sealed partial class FileConversionSession
{
    /// <summary>
    /// ConvertFile の検査を通った後の変換と書き出し。失敗は ErrorMessage に入れる（例外は投げない）。
    /// </summary>
    private void PerformConversion(string outputFolder)
    {
        // Clears every result field first, so a cancelled or failed run leaves no paths or CCQ
        // total from an earlier run.
        Warnings = [];
        TotalCcqDisplay = "";
        OutputFilePath = null;
        CcqFilePath = null;
        SidecarFilePath = null;
        ErrorMessage = null;

        CoordRef inputRef = EffectiveInputRef;
        // Each output CRS keeps its index in refs; every vertex's Results list is filled in this
        // same order, and the warnings and TargetRefIndex rely on it.
        List<CoordRef> refs = OutputRefs;
        // 書き出す座標系（補足ファイル・CCQ の対象）は MakeOutputSidecar と同じ規則で選ぶ。
        CoordRef target = WrittenOutputRefs().DefaultIfEmpty(CoordRef.Wgs84).First();
        // The height rule is decided once per run from the input sidecar and format, and then
        // applied to every vertex.
        HeightRule rule = InputHeightRule(inputRef);

        // CSV は選んだ列から座標を読み直す。他の形式は読み込んだ地物のまま。
        List<GeoFeatureRecord> sources;
        // Only CSV can change this; other formats keep Space.
        DmsSubFormat dmsFormat = DmsSubFormat.Space;
        if (InputFormat == GeoFileFormat.Csv)
        {
            // For CSV the loaded rows are reparsed from the chosen latitude, longitude, height,
            // name and mesh-code columns, so changing a column choice takes effect without
            // reloading the file.
            var resolved = CsvFormat.ResolveCoordinates(FeatureSet.Headers, FeatureSet.Points, LatitudeColumn, LongitudeColumn, HeightColumn, NameColumn, inputRef, CoordinateDisplayMode, MeshCodeColumn, MeshCodeCenter);
            sources = resolved.Points.Select(p => new GeoFeatureRecord(p)).ToList();
            dmsFormat = resolved.DmsFormat;
        }
        else
        {
            sources = FeatureSet.Features;
        }
        // Uses the same condition as ConvertVertex, so the log line appears exactly when the
        // Helmert step is applied to vertices.
        if (Helmert is Helmert2D helmert && inputRef.Zone.IsProjected)
            AddLog($"Helmert 変換を適用: 縮尺 {helmert.Scale.ToString("F6", Inv)}・回転 {helmert.RotationDegrees.ToString("F4", Inv)}°");

        var resultSet = new ConversionResultSet
        {
            InputSidecar = FeatureSet.Sidecar,
            SourceHeaders = InputFormat == GeoFileFormat.Csv ? FeatureSet.Headers.ToList() : [],
            InputRef = inputRef,
            OutputRefs = refs,
            CoordinateDisplayMode = CoordinateDisplayMode,
            DmsSubFormat = dmsFormat,
            GeoidModel = CrsSidecar.Wgs84HeightGeoid(inputRef, InputGeoidModel, GeoidModel),
        };

        // One counter per output CRS, which counts converted vertices lying farther than
        // FarFromZoneKm from that zone's origin.
        var farFromZone = new int[refs.Count];
        Ccq total = Ccq.Zero;
        for (int i = 0; i < sources.Count; i++)
        {
            // Checked once per feature; cancelling returns before anything is written and leaves
            // the output paths null.
            if (CancelRequested)
            {
                ErrorMessage = "変換を中止しました";
                AddLog("⏹ " + ErrorMessage);
                return;
            }
            GeoFeatureRecord source = sources[i];
            int failed = 0;
            Ccq featureCcq = Ccq.Zero;
            Geometry<ConvertedPoint> geometry = source.Geometry.Map(p =>
            {
                ConvertedPoint cp = ConvertVertex(p, inputRef, refs, target, rule);
                // A vertex fails when it has no WGS84 position or when every output result is
                // null; for example, with two output CRSs both null, it counts as failed even
                // though its WGS84 position exists.
                if (cp.Wgs84Lat is not double lat || cp.Wgs84Lon is not double lon || !cp.Results.Any(r => r is not null))
                {
                    failed++;
                }
                else
                {
                    for (int k = 0; k < refs.Count; k++)
                        if (IsFarFromZone(refs[k], lat, lon)) farFromZone[k]++;
                }
                // CCQ is added for every vertex, failed or not, and the feature sum then goes into
                // the run total.
                featureCcq += cp.Ccq;
                return cp;
            });
            total += featureCcq;
            resultSet.Features.Add(new ConvertedFeature(source, geometry) { Ccq = featureCcq, FailedVertexCount = failed });
            // Progress is the share of features done; with 4 features it reports 0.25, 0.5, 0.75
            // and 1.
            Progress?.Invoke((i + 1) / (double)Math.Max(sources.Count, 1));
        }
        resultSet.TotalCcq = total;

        int failedFeatures = resultSet.Features.Count(f => !f.IsComplete);
        if (failedFeatures > 0)
            Warnings.Add($"座標を変換できない頂点を含む地物が {failedFeatures}件あります（範囲外・座標なし）");
        for (int k = 0; k < refs.Count; k++)
        {
            if (farFromZone[k] > 0)
                Warnings.Add($"{refs[k].DisplayName()} の原点から {FarFromZoneKm.ToString("F0", Inv)} km より遠い点が {farFromZone[k]}点あります。系の選択を確かめてください");
        }
        // Heights need the geoid to convert between orthometric and ellipsoidal, so without one
        // they cannot be converted.
        if (rule.UsesHeight && InputHasHeight && !_transformer.HasGeoid)
            Warnings.Add("ジオイドを使えないため、標高と楕円体高を換算できません（換算が要る高さは書きません）");
        if (_transformer.ReadFailureCount > 0)
            Warnings.Add($"補正データを読めなかった箇所が {_transformer.ReadFailureCount}件あります" + (_transformer.FirstReadFailure is string firstFailure ? "（" + firstFailure + "）" : ""));
        // If no feature converted completely, the run stops here and no file is written.
        if (resultSet.CompleteFeatures.Count == 0)
        {
            ErrorMessage = "変換できた地物がありません（座標が範囲外か、座標の列の選択が違います）";
            AddLog("❌ " + ErrorMessage);
            return;
        }

        // 書き出しの直前にも書き出しの可否を確かめる。
        if (ExportLockCheck?.Invoke() is string locked)
        {
            // The lock check runs again just before writing, so a licence change during conversion
            // still stops the export.
            ErrorMessage = locked;
            AddLog("🔒 " + locked);
            return;
        }

        // The encoding is resolved from the user's choice, the detected input encoding and the
        // output format.
        var (encoding, encodingLabel) = OutputEncodingChoiceExtensions.Resolve(OutputEncodingChoice, DetectedEncoding, OutputFormat);
        var options = new FileWriteOptions
        {
            Encoding = encoding,
            EncodingLabel = encodingLabel,
            TargetRefIndex = TargetRefIndex,
            CsvMode = CsvWriteMode,
            LatColumnIndex = IndexOrNull(FeatureSet.Headers, LatitudeColumn),
            LonColumnIndex = IndexOrNull(FeatureSet.Headers, LongitudeColumn),
            HeightColumnIndex = HeightColumn.Length == 0 ? null : IndexOrNull(FeatureSet.Headers, HeightColumn),
            MeshCodeDigits = MeshCodeOutputDigits,
            SourceFileName = InputFileName,
            OutputFileName = OutputFileName,
            DxfXAxisNorth = DxfXAxisNorth,
        };

        string outputPath = Path.Combine(outputFolder, OutputFileName);
        bool passthrough = false;
        // The order of entries is fixed: body first, then the CCQ report, then the sidecar; the
        // path assignments after the try depend on it.
        var files = new List<(string Target, byte[] Content)>();
        try
        {
            byte[] body;
            // DXF・SIMA・LandXML を同じ形式で書き出すときは、元のファイルの座標値だけを書き換える。
            if (FormatSettings.Passthrough is { } writeBack && InputFormat == OutputFormat
                && OutputFormat is GeoFileFormat.Dxf or GeoFileFormat.Sima or GeoFileFormat.Landxml
                && InputFilePath is string inputPath)
            {
                // The passthrough branch rewrites the original file's bytes, changing only the
                // coordinates, through the ConvertForPassthrough callback.
                FileAccessGuard.Read(inputPath);
                body = writeBack(this, OutputFormat, File.ReadAllBytes(inputPath), target,
                    (points, to) => ConvertForPassthrough(points, inputRef, to, rule), AddLog);
                passthrough = true;
            }
            else
            {
                body = GeoFileIO.Write(resultSet, OutputFormat, options);
            }
            files.Add((outputPath, body));
            if (NeedsCcqSidecar)
                files.Add((Path.Combine(outputFolder, CcqFileName), CsvFormat.WriteCcqReport(resultSet, options)));
            if (WritesSidecar)
                files.Add((Path.Combine(outputFolder, CrsSidecarIO.SidecarFileName(OutputFileName)), CrsSidecarIO.Encode(MakeOutputSidecar(resultSet, options))));
            // All files are handed over together, so body, CCQ report and sidecar are committed as
            // one set.
            CommitFiles(files);
        }
        catch (Exception ex) when (ex is GeoFileException or IOException or UnauthorizedAccessException)
        {
            // Only format, IO and access errors are caught here; the error message is set and the
            // success fields stay unset.
            ErrorMessage = ex.Message;
            AddLog("❌ 書き出しエラー: " + ErrorMessage);
            return;
        }

        OutputFilePath = outputPath;
        // files[1] is the CCQ report because it is added right after the body; files[^1] is the
        // sidecar because it is added last.
        if (NeedsCcqSidecar) CcqFilePath = files[1].Target;
        if (WritesSidecar) SidecarFilePath = files[^1].Target;
        TotalCcqDisplay = total.DisplayPlain;
        LastResultSet = resultSet;
        ConversionCompleted = true;
        foreach (string note in FormatSettings.TakeWriteNotes(OutputFormat, passthrough, refs, options.TargetRefIndex, DxfXAxisNorth))
            AddLog(note);
        foreach (string warning in Warnings)
            AddLog("⚠\uFE0F " + warning);
        AddLog("✅ 書き出し: " + Path.GetFileName(outputPath) + $"（地物 {resultSet.Features.Count}・CCQ 合計 {TotalCcqDisplay}）");
        if (CcqFilePath != null) AddLog("CCQ: " + Path.GetFileName(CcqFilePath));
        if (SidecarFilePath != null) AddLog("補足ファイル: " + Path.GetFileName(SidecarFilePath));
    }

    /// <summary>
    /// 対象の座標系の変換結果に、出力形式の高さ（標高または楕円体高）があるか。
    /// 対象が出力座標系に無いとき（WGS84 固定の形式）は WGS84 の楕円体高で見る。
    /// </summary>
    private bool VertexHasOutputHeight(ConvertedPoint p, int targetIndex)
    {
        // Formats fixed to WGS84 give an index outside Results, so the WGS84 ellipsoidal height
        // decides instead.
        if (targetIndex < 0 || targetIndex >= p.Results.Count)
            return p.Wgs84Height.HasValue;
        if (p.Results[targetIndex] is not { } value) return false;
        return GeoFileFormatInfo.HeightDatum(OutputFormat) == HeightDatum.Ellipsoidal
            ? value.EllipsoidalHeight.HasValue
            : value.OrthometricHeight.HasValue;
    }

    /// <summary>入力の高さの読み方（標高か楕円体高か、T.P. への補正、ジオイド面）。</summary>
    private readonly record struct HeightRule(bool UsesHeight, bool Orthometric, double? OffsetToTP, GeoidModel Geoid);

    /// <summary>
    /// 補足ファイルの高さの基準が優先、無ければ入力形式の既定。"none" なら高さを使わない。
    /// </summary>
    private HeightRule InputHeightRule(CoordRef inputRef)
    {
        CrsSidecar? sidecar = FeatureSet.Sidecar;
        // "none" is compared case-insensitively; it turns heights off even when the file has them.
        bool none = string.Equals(sidecar?.HeightInfo?.Datum, "none", StringComparison.OrdinalIgnoreCase);
        // Falls back to the input format's own datum, and to orthometric when no input format is
        // set.
        HeightDatum datum = sidecar?.HeightDatum ?? (InputFormat is GeoFileFormat f ? GeoFileFormatInfo.HeightDatum(f) : HeightDatum.Orthometric);
        double offset = sidecar?.HeightOffsetToTP ?? 0.0;
        // An offset of exactly 0 is stored as null, meaning no T.P. correction.
        return new HeightRule(!none, datum == HeightDatum.Orthometric, offset != 0.0 ? offset : null,
            CrsSidecar.OutputGeoidModel(inputRef, InputGeoidModel ?? GeoidModel));
    }

    /// <summary>
    /// 1 頂点を WGS84 経由で各出力座標系へ。変換できない出力は null のまま並びを保つ。
    /// CCQ は <paramref name="ccqTarget"/> への経路で数える（null なら数えない）。
    /// </summary>
    private ConvertedPoint ConvertVertex(GeoPointRecord p, CoordRef inputRef, List<CoordRef> refs, CoordRef? ccqTarget, HeightRule rule)
    {
        var cp = new ConvertedPoint(p);
        // Without an input coordinate pair the point returns with an empty Results list, which the
        // failed-vertex check and passthrough both treat as failure.
        if (p.InputPair(inputRef) is not { } pair)
            return cp;
        var (a, b) = pair;
        if (Helmert is Helmert2D helmert && inputRef.Zone.IsProjected)
            (a, b) = helmert.Apply(a, b);
        // The first conversion without height gives the horizontal position used to look up the
        // geoid height.
        if (_transformer.ToWgs84(a, b, null, null, inputRef) is not { } plain)
            return cp;
        var wgs = plain;
        double? passedOrthometric = null;
        double? height = rule.UsesHeight ? SumOrFirst(p.Height, rule.OffsetToTP) : null;
        if (height is double h)
        {
            double? geoid = _transformer.ValidGeoid(rule.Geoid, plain.Lat, plain.Lon);
            // 変換エンジンには標高とジオイド高を渡す。ジオイド高が無ければ楕円体高だけを素通しする。
            double? engineHeight = rule.Orthometric ? (geoid is null ? null : h) : (geoid is double n ? h - n : h);
            if (rule.Orthometric) passedOrthometric = h;
            // If the conversion with height fails, the horizontal result without height is kept.
            if (_transformer.ToWgs84(a, b, engineHeight, geoid, inputRef) is { } withHeight)
                wgs = withHeight;
        }
        cp.Wgs84Lat = wgs.Lat;
        cp.Wgs84Lon = wgs.Lon;
        // Orthometric height plus geoid height gives ellipsoidal height (13.3 + 36.7 = 50); if the
        // geoid height is null, the sum is null and the orthometric value is used alone.
        cp.Wgs84Height = wgs.Height + wgs.GeoidHeight ?? wgs.Height;
        cp.Wgs84GeoidHeight = wgs.GeoidHeight;
        foreach (CoordRef r in refs)
        {
            CoordinateValue? value = _transformer.ConvertFromWgs84(wgs.Lat, wgs.Lon, wgs.Height, wgs.GeoidHeight, r);
            // 戻りの高さは標高（旧日本測地系だけは Bessel の楕円体高）なので、楕円体高に直す。
            if (value is not null && r.Datum != Datum.Tokyo)
                value = value with { EllipsoidalHeight = value.EllipsoidalHeight + value.GeoidHeight ?? value.EllipsoidalHeight };
            if (value is not null && passedOrthometric is double po)
                value = value with { PassedOrthometricHeight = po };
            // Null is added as well, so index k in Results always matches refs[k].
            cp.Results.Add(value!);
        }
        // CCQ is counted only on the path to the chosen target, not for every output CRS.
        if (ccqTarget is CoordRef ct)
            cp.Ccq = _transformer.ComputeCcq(a, b, inputRef, wgs.Lat, wgs.Lon, wgs.Height, wgs.GeoidHeight, ct);
        return cp;
    }

    /// <summary>
    /// 書き戻し（passthrough）用: 入力座標系の (北または緯度, 東または経度, 標高) を出力座標系の同じ並びへ。
    /// </summary>
    private List<(double, double, double?)?> ConvertForPassthrough(IReadOnlyList<(double, double, double?)> points, CoordRef inputRef, CoordRef target, HeightRule rule)
    {
        var list = new List<(double, double, double?)?>(points.Count);
        foreach (var (first, second, height) in points)
        {
            // For projected input the first value is X and the second is Y; otherwise they are
            // latitude and longitude.
            GeoPointRecord p = inputRef.Zone.IsProjected
                ? new GeoPointRecord { X = first, Y = second, Height = height }
                : new GeoPointRecord { Lat = first, Lon = second, Height = height };
            // 書き戻しは CCQ を使わないので数えない
            ConvertedPoint cp = ConvertVertex(p, inputRef, [target], null, rule);
            if (cp.Results.Count == 0 || cp.Results[0] is not { } c)
            {
                list.Add(null);
                continue;
            }
            // The height written back is orthometric, matching the value the input side treats as
            // the vertex height.
            if (target.Zone.IsProjected && c.X is double x && c.Y is double y)
                list.Add((x, y, c.OrthometricHeight));
            else if (!target.Zone.IsProjected && c.Latitude is double lat && c.Longitude is double lon)
                list.Add((lat, lon, c.OrthometricHeight));
            else
                list.Add(null);
        }
        return list;
    }
}
