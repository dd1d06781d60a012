/*
 * Reads delimited point tables into records that keep every raw field, then turns chosen columns
 * into coordinates, heights and names, and writes results back as CSV text. Read only keeps the
 * raw rows, so ResolveCoordinates must run on its headers and records before conversion. Write
 * then uses the conversion result either to overwrite the mapped columns or to append one column
 * group per output system. The quality report writes one line per point or per shape. All writers
 * use the same escaping, encoding step and optional BOM.
 */
using System.Globalization;

namespace GeoConverterJP.Formats;

/// <summary>
/// CSV 入出力。
///
/// 読み込んだ行は <see cref="GeoPointRecord.SourceFields"/> にそのまま保持し、
/// 出力時にヘッダで対応づいた列だけを差し替える。
/// </summary>
public static class CsvFormat
{
    private static readonly IFormatProvider Inv = CultureInfo.InvariantCulture;

    // MARK: - 読み込み

    public static GeoFeatureSet Read(byte[] data)
    {
        // A null text means every decoder in the detection chain rejected the bytes.
        var (text, encoding) = CsvParser.DecodeData(data);
        if (text is null) throw new GeoFileException(GeoFileErrorKind.DecodeFailed);

        var (headers, rows) = CsvParser.Parse(text);
        // A file with no header row is rejected here, but a header with no data rows still yields
        // an empty point set.
        if (headers.Count == 0)
        {
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "CSVファイルが空です");
        }
        // Rows are kept as raw strings; coordinates stay unset until ResolveCoordinates maps
        // columns to values.
        var points = rows.Select(r => new GeoPointRecord { SourceFields = r });
        return new GeoFeatureSet(points)
        {
            Headers = headers,
            EncodingName = encoding,
            Info = $"{headers.Count}列, {rows.Count}行"
        };
    }

    // MARK: - 座標値の解決

    /// <summary>
    /// CSV 行に記録された列名から、各点の入力座標と標高を取り出す。
    ///
    /// 「DMS」表示が選ばれ、入力系が地理座標のときだけ度分秒として解釈し、
    /// 表記形式は最初の緯度値から検出する。
    /// </summary>
    public static (List<GeoPointRecord> Points, DmsSubFormat DmsFormat) ResolveCoordinates(
        IReadOnlyList<string> headers,
        IReadOnlyList<GeoPointRecord> points,
        string  latColumn,
        string  lonColumn,
        string  heightColumn,
        string  nameColumn,
        CoordRef inputRef,
        string  displayMode,
        string  meshColumn = "",
        bool    meshCenter = true)
    {
        // Each column is found by exact header text, and an unmatched name leaves its index null,
        // so those values read as empty.
        int? latIdx    = Index(headers, latColumn);
        int? lonIdx    = Index(headers, lonColumn);
        int? meshIdx   = meshColumn.Length == 0 ? null : Index(headers, meshColumn);
        int? heightIdx = heightColumn.Length == 0 ? null : Index(headers, heightColumn);
        int? nameIdx   = nameColumn.Length == 0 ? null : Index(headers, nameColumn);

        // Degree-minute-second parsing applies only to geographic input; projected X/Y values are
        // always parsed as plain numbers.
        bool parseDMS = displayMode == "DMS" && !inputRef.Zone.IsProjected;
        var dmsFormat = DmsSubFormat.Space;
        // The notation is taken from the first non-empty latitude and used for every row; when
        // none is found it stays Space.
        if (parseDMS && latIdx is { } li)
        {
            foreach (var p in points)
            {
                // Short rows count as empty rather than throwing.
                string v = li < p.SourceFields.Count ? CsvParser.TrimWhitespaces(p.SourceFields[li]) : "";
                if (v.Length > 0)
                {
                    dmsFormat = DmsFormatter.DetectFormat(v);
                    break;
                }
            }
        }

        var result = new List<GeoPointRecord>(points.Count);
        for (int pi = 0; pi < points.Count; pi++)
        {
            var point = points[pi];
            // Field yields "" for a null index or for a row shorter than the index, so missing
            // columns parse like blank cells.
            string Field(int? idx) => idx is { } i && i < point.SourceFields.Count
                ? point.SourceFields[i]
                : "";

            double? lat    = parseDMS ? DmsFormatter.Parse(Field(latIdx)) : SwiftDouble.Parse(Field(latIdx));
            double? lon    = parseDMS ? DmsFormatter.Parse(Field(lonIdx)) : SwiftDouble.Parse(Field(lonIdx));

            // A readable mesh code replaces the parsed latitude and longitude with the mesh
            // position (its center when meshCenter is true).
            if (meshIdx is not null &&
                MeshCode.LatLon(Field(meshIdx), meshCenter) is var (meshLat, meshLon))
            {
                lat = meshLat;
                lon = meshLon;
            }

            var v = point;
            // With projected input the first mapped column becomes X and the second Y; once a mesh
            // column is in use the values are geographic, so they go to Lat/Lon even for projected
            // input.
            if (inputRef.Zone.IsProjected && meshIdx is null)
            {
                v = v with { X = lat, Y = lon };
            }
            else
            {
                v = v with { Lat = lat, Lon = lon };
            }
            // Height is always parsed as a plain number, even in DMS mode.
            v = v with { Height = SwiftDouble.Parse(Field(heightIdx)) };

            // 範囲外の地理座標は Lat/Lon を欠損扱いにする。
            if (v.Lat is double fLat && v.Lon is double fLon &&
                !GeoMath.IsValidGeographic(fLat, fLon))
            {
                v = v with { Lat = null, Lon = null };
            }

            // 非有限の座標は欠損扱いにしておく。
            v = v.WithoutNonFinite();

            string name = CsvParser.TrimWhitespaces(Field(nameIdx));
            // Unnamed rows are named by their 1-based position, so an unnamed third row becomes
            // "P3".
            v = v with { Name = name.Length == 0 ? $"P{pi + 1}" : name };
            result.Add(v);
        }
        return (result, dmsFormat);
    }

    /// <summary>点名列候補の自動検出。</summary>
    public static string AutoDetectNameColumn(IReadOnlyList<string> headers)
    {
        // Keywords are matched as substrings of the lowercased header, so short ones such as "pt"
        // or "id" also hit inside longer names.
        var nameKeywords = new[] { "点名", "点番", "名称", "測点", "name", "point", "pt", "id", "no" };
        foreach (var h in headers)
        {
            string lower = h.ToLowerInvariant();
            // Headers are checked in order and the first match wins.
            if (nameKeywords.Any(lower.Contains)) return h;
        }
        return "";
    }

    // MARK: - 書き出し

    public static byte[] Write(ConversionResultSet result, FileWriteOptions options) =>
        options.CsvMode == CsvWriteMode.Direct
            ? WriteDirect(result, options)
            : WriteAppend(result, options);

    /// <summary>
    /// 直接上書きモード。
    /// 新しい列を追加しない。入力行を読み、ヘッダで対応づいた位置の値だけを
    /// 出力 CRS で置き換える。高さ列は対象に含まれていれば楕円体高で上書きする。
    /// 元の列が無い場合は点名・座標・高さの 4 列で書き出す。
    /// </summary>
    private static byte[] WriteDirect(ConversionResultSet result, FileWriteOptions options)
    {
        var outputs = result.OutputRefs;
        if (outputs.Count == 0)
        {
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "出力座標系が指定されていません");
        }
        // The target index is clamped into range: with two output systems, 5 becomes 1 and -1
        // becomes 0.
        int ti = Math.Min(Math.Max(options.TargetRefIndex, 0), outputs.Count - 1);
        var target = outputs[ti];

        bool hasSource = result.SourceHeaders.Count > 0;
        var rows = new List<List<string>>();

        List<string> headerRow;
        if (!hasSource)
        {
            // Without source columns the header is labelled for the target output system, not for
            // the input system.
            headerRow = new List<string> { "点名", target.Zone.IsProjected ? "X" : "緯度",
                                           target.Zone.IsProjected ? "Y" : "経度", "高さ" };
        }
        else
        {
            headerRow = result.SourceHeaders.ToList();
        }
        rows.Add(headerRow);

        foreach (var pt in result.Points)
        {
            var c = ti < pt.Results.Count ? pt.Results[ti] : null;
            List<string> values;

            if (hasSource)
            {
                // The copy lets the source record's fields stay unchanged while the row is edited.
                values = pt.Source.SourceFields.ToList();

                // 入力側で欠けていた列を出力行にも足す
                while (values.Count < headerRow.Count) values.Add("");

                if (c is not null)
                {
                    var (lat, lon) = FormattedPair(c, target, result);
                    // Column positions come from the options; an index past the padded row is
                    // ignored and leaves that cell unchanged.
                    if (options.LatColumnIndex is { } li && li < values.Count) values[li] = lat;
                    if (options.LonColumnIndex is { } lo && lo < values.Count) values[lo] = lon;
                    if (options.HeightColumnIndex is { } hi && hi < values.Count)
                    {
                        // Height is written as ellipsoidal height with three decimals, or blank
                        // when there is none.
                        values[hi] = c.EllipsoidalHeight is double h2 ? h2.ToString("F3", Inv) : "";
                    }
                    // 点名列は触らない（元の値を残す）
                }
                else
                {
                    // Without a result the coordinate cells are blanked, while the height cell
                    // keeps its source value.
                    if (options.LatColumnIndex is { } li && li < values.Count) values[li] = "";
                    if (options.LonColumnIndex is { } lo && lo < values.Count) values[lo] = "";
                }
            }
            else
            {
                (string, string)? pair = c is not null ? FormattedPair(c, target, result) : null;
                values = new List<string>
                {
                    pt.Source.Name,
                    pair?.Item1 ?? "",
                    pair?.Item2 ?? "",
                    c?.EllipsoidalHeight is double h ? h.ToString("F3", Inv) : ""
                };
            }

            rows.Add(values);
        }

        // Rows are joined with a bare newline and each field is escaped individually.
        string csv = string.Join("\n", rows.Select(r =>
            string.Join(",", r.Select(CsvParser.EscapeField))));
        // A character the chosen encoding cannot represent makes Encode return null, which is
        // raised as an encode error naming the encoding label.
        return WithBom(TextEncodings.Encode(csv, options.Encoding) ?? throw new GeoFileException(
            GeoFileErrorKind.EncodeFailed, options.EncodingLabel), options);
    }

    /// <summary>
    /// 追記モード。元の列の後ろに出力座標系ごとの列と CCQ 列を追加する。
    /// </summary>
    private static byte[] WriteAppend(ConversionResultSet result, FileWriteOptions options)
    {
        var outputs  = result.OutputRefs;
        bool hasSource = result.SourceHeaders.Count > 0;

        List<string> headers;
        if (!hasSource)
        {
            // Unlike direct mode, these fallback columns describe the input system, since the
            // appended groups carry the outputs.
            headers = new List<string>
            {
                "点名",
                result.InputRef.Zone.IsProjected ? "X" : "緯度",
                result.InputRef.Zone.IsProjected ? "Y" : "経度",
                "高さ"
            };
        }
        else
        {
            headers = result.SourceHeaders.ToList();
        }

        foreach (var r in outputs)
        {
            // Each output group is named by its prefix, for example the prefix followed by "X",
            // "Y" and "ellH".
            string prefix = ColumnPrefix(r);
            if (r.Zone.IsProjected)
            {
                headers.Add($"{prefix}X");
                headers.Add($"{prefix}Y");
            }
            else
            {
                headers.Add($"{prefix}lat");
                headers.Add($"{prefix}lon");
            }
            headers.Add($"{prefix}ellH");
            // Auto-zone systems get an extra column for the chosen zone number.
            if (r.Zone.IsAuto) headers.Add($"{prefix}系番号");
        }
        headers.Add("CCQ");
        if (options.MeshCodeDigits > 0)
        {
            headers.Add("メッシュ" + MeshCode.Label(options.MeshCodeDigits));
        }

        // This must equal the number of per-system columns added above: three per system plus one
        // for auto zones, so two systems with one auto give 7.
        int appendedColumnCount = outputs.Sum(r => 3 + (r.Zone.IsAuto ? 1 : 0));
        var rows = new List<string>
        {
            string.Join(",", headers.Select(CsvParser.EscapeField))
        };

        foreach (var pt in result.Points)
        {
            List<string> values;
            if (hasSource)
            {
                values = pt.Source.SourceFields.ToList();
            }
            else
            {
                var pair = pt.Source.InputPair(result.InputRef);
                // Input values use three decimals when projected and nine-decimal degrees when
                // geographic, whatever the display mode.
                string f = result.InputRef.Zone.IsProjected ? "F3" : "F9";
                values = new List<string>
                {
                    pt.Source.Name,
                    pair?.Item1.ToString(f, Inv) ?? "",
                    pair?.Item2.ToString(f, Inv) ?? "",
                    pt.Source.Height is double h ? h.ToString("F3", Inv) : ""
                };
            }

            // A point without a WGS84 position gets blanks for every appended column, CCQ and mesh
            // included, so the row stays as wide as the header.
            if (pt.Wgs84Lat is null)
            {
                for (int i = 0; i < appendedColumnCount; i++) values.Add("");
                values.Add("");
                if (options.MeshCodeDigits > 0) values.Add("");
                rows.Add(string.Join(",", values.Select(CsvParser.EscapeField)));
                continue;
            }

            for (int ri = 0; ri < outputs.Count; ri++)
            {
                var r = outputs[ri];
                var c = ri < pt.Results.Count ? pt.Results[ri] : null;
                // A missing per-system result is padded with the same number of blanks that
                // system's header group holds.
                if (c is null)
                {
                    values.Add(""); values.Add(""); values.Add("");
                    if (r.Zone.IsAuto) values.Add("");
                    continue;
                }
                var (lat, lon) = FormattedPair(c, r, result);
                values.Add(lat);
                values.Add(lon);
                values.Add(c.EllipsoidalHeight is double h ? h.ToString("F3", Inv) : "");
                if (r.Zone.IsAuto) values.Add(c.ZoneNumber.ToString(Inv));
            }
            // Points with no CCQ data show "-/-" instead of a fraction.
            values.Add(pt.Ccq.HasData ? $"{pt.Ccq.Numerator}/{pt.Ccq.Denominator}" : "-/-");
            if (options.MeshCodeDigits > 0)
            {
                // The mesh code is computed from the WGS84 position; a null code is written as
                // blank.
                values.Add(pt.Wgs84Lat is double lat2 && pt.Wgs84Lon is double lon2
                    ? MeshCode.Code(lat2, lon2, options.MeshCodeDigits) ?? ""
                    : "");
            }

            rows.Add(string.Join(",", values.Select(CsvParser.EscapeField)));
        }

        // Rows were escaped as they were built, so only the line join remains.
        string csv = string.Join("\n", rows);
        return WithBom(TextEncodings.Encode(csv, options.Encoding) ?? throw new GeoFileException(
            GeoFileErrorKind.EncodeFailed, options.EncodingLabel), options);
    }

    /// <summary>
    /// 出力座標を出力単位に整形して返す。投影座標は X/Y を 3 桁、
    /// 地理座標は DMS 表示なら度分秒、それ以外は 10 進度 9 桁で出す。
    /// </summary>
    private static (string, string) FormattedPair(CoordinateValue c, CoordRef r, ConversionResultSet result)
    {
        // Projected output always uses three-decimal X/Y; display mode only affects geographic
        // output.
        if (r.Zone.IsProjected)
        {
            return (c.X?.ToString("F3", Inv) ?? "",
                    c.Y?.ToString("F3", Inv) ?? "");
        }
        // DMS output uses the notation detected on input, so written values follow the source's
        // style.
        if (result.CoordinateDisplayMode == "DMS")
        {
            return (
                c.Latitude  is double lat ? DmsFormatter.Format(lat, result.DmsSubFormat) : "",
                c.Longitude is double lon ? DmsFormatter.Format(lon, result.DmsSubFormat) : "");
        }
        return (
            c.Latitude  is double dlat ? dlat.ToString("F9", Inv) : "",
            c.Longitude is double dlon ? dlon.ToString("F9", Inv) : "");
    }

    /// <summary>
    /// Writes one CSV line per point vertex, one per non-point shape, and a closing total line;
    /// input columns use the input system's labels and precision.
    /// </summary>
    public static byte[] WriteCcqReport(ConversionResultSet result, FileWriteOptions options)
    {
        bool inputProjected = result.InputRef.Zone.IsProjected;
        string f0 = inputProjected ? "F3" : "F9";
        var rows = new List<string>
        {
            string.Join(",", new[]
            {
                "点名", inputProjected ? "入力X" : "入力緯度", inputProjected ? "入力Y" : "入力経度",
                "CCQ", "判定"
            }.Select(CsvParser.EscapeField))
        };
        foreach (var f in result.Features)
        {
            // A point feature may hold several vertices, and each gets its own line with its own
            // CCQ.
            if (f.Geometry.IsPoint)
            {
                // 点要素は頂点ごとに 1 行。
                foreach (var pt in f.Vertices)
                {
                    var pair = pt.Source.InputPair(result.InputRef);
                    var cols = new[]
                    {
                        pt.Source.Name,
                        pair?.Item1.ToString(f0, Inv) ?? "",
                        pair?.Item2.ToString(f0, Inv) ?? "",
                        CcqText(pt.Ccq),
                        JudgeText(pt.Ccq)
                    };
                    rows.Add(string.Join(",", cols.Select(CsvParser.EscapeField)));
                }
                continue;
            }

            // 点以外のフィーチャは形状単位で 1 行に集約する。
            var rep = f.Representative?.Source.InputPair(result.InputRef);
            // The label joins the feature name, geometry kind and vertex count; coordinates come
            // from the representative vertex and are blank when there is none.
            var fields = new[]
            {
                $"{f.Source.Name}（{f.Geometry.KindName} {f.Geometry.AllVertices.Count}頂点）",
                rep?.Item1.ToString(f0, Inv) ?? "",
                rep?.Item2.ToString(f0, Inv) ?? "",
                CcqText(f.Ccq),
                JudgeText(f.Ccq)
            };
            rows.Add(string.Join(",", fields.Select(CsvParser.EscapeField)));
        }
        // The total line leaves both coordinate cells empty.
        var total = result.TotalCcq;
        rows.Add(string.Join(",",
            new[] { "合計", "", "", CcqText(total), JudgeText(total) }.Select(CsvParser.EscapeField)));

        string csv = string.Join("\n", rows);
        return WithBom(TextEncodings.Encode(csv, options.Encoding) ?? throw new GeoFileException(
            GeoFileErrorKind.EncodeFailed, options.EncodingLabel), options);
    }

    private static string CcqText(Ccq c) => c.HasData ? $"{c.Numerator}/{c.Denominator}" : "-/-";
    /// <summary>
    /// Without data the verdict is "補正なし"; otherwise IsNormal chooses between "正常" and "注意".
    /// </summary>
    private static string JudgeText(Ccq c) => !c.HasData ? "補正なし" : c.IsNormal ? "正常" : "注意";

    /// <summary>
    /// 座標系別の列名プレフィックス。
    /// </summary>
    public static string ColumnPrefix(CoordRef r)
    {
        // The prefix joins the datum's short name with the zone kind; for a fixed Jp zone 9 it
        // becomes the short name followed by "(9系)_". Any other kind throws.
        return r.Zone.Kind switch
        {
            ZoneKind.Geographic => r.Datum.ShortName() + "_",
            ZoneKind.JpAuto     => r.Datum.ShortName() + "(Auto系)_",
            ZoneKind.Jp         => $"{r.Datum.ShortName()}({r.Zone.Number}系)_",
            ZoneKind.UtmAuto    => r.Datum.ShortName() + "(UTMAuto)_",
            ZoneKind.Utm        => $"{r.Datum.ShortName()}(UTM{r.Zone.Number})_",
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Matching is exact and ordinal, and with duplicate headers the first one is used.
    /// </summary>
    private static int? Index(IReadOnlyList<string> headers, string name)
    {
        for (int i = 0; i < headers.Count; i++)
        {
            if (headers[i] == name) return i;
        }
        return null;
    }

    // MARK: - エンコーディング

    /// <summary>
    /// 指定があれば UTF-8 BOM を付与する。
    /// </summary>
    private static byte[] WithBom(byte[] data, FileWriteOptions options)
    {
        // When WritesBom is set, the three UTF-8 BOM bytes are put in front of whatever bytes the
        // encoder produced.
        if (!options.WritesBom) return data;
        var withBom = new List<byte> { 0xEF, 0xBB, 0xBF };
        withBom.AddRange(data);
        return withBom.ToArray();
    }
}
