/*
 * Fills the process-wide hooks in FormatSettings: the notes logged after a file is read and after
 * one is written, and the passthrough writer that rewrites only the coordinate values of a DXF,
 * SIMA or LandXML file written back into its own format. Both programs call Register once at
 * start-up.
 */
namespace GeoConverterJP.Formats;

/// <summary>形式ごとの注記と書き戻し（passthrough）を <see cref="FormatSettings"/> に登録する。</summary>
public static class FormatNotes
{
    /// <summary>
    /// Each call overwrites all three FormatSettings hooks, so a second call only reassigns the
    /// same methods.
    /// </summary>
    public static void Register()
    {
        FormatSettings.ReadNotes = ReadNotes;
        FormatSettings.WriteNotes = WriteNotes;
        FormatSettings.Passthrough = Passthrough;
    }

    /// <summary>読み込んだ形式の高さの扱い（画像の形式は高さを持たないので注記なし）。</summary>
    private static IEnumerable<string> ReadNotes(GeoFileFormat f)
    {
        // Worldfile and GeoTIFF give an empty sequence, so no height note is logged for them.
        if (f is GeoFileFormat.Worldfile or GeoFileFormat.Geotiff) yield break;
        // The height basis comes from the format itself, so the same format always gets the same
        // sentence.
        yield return $"高さ: {GeoFileFormatInfo.DisplayName(f)} の高さは{HeightDatumExtensions.DisplayName(GeoFileFormatInfo.HeightDatum(f))}として読みます（補足ファイルに高さの基準があればそちらに従います）";
    }

    /// <summary>書き出した形式の座標系・軸・書き戻しの注記。</summary>
    private static IEnumerable<string> WriteNotes(GeoFileFormat f, bool passthrough, IReadOnlyList<CoordRef> refs, int targetIndex, bool dxfXAxisNorth)
    {
        string name = GeoFileFormatInfo.DisplayName(f);
        // The passthrough note comes first, ahead of any coordinate-system or axis note.
        if (passthrough)
            yield return $"{name} の座標値だけを書き換えました（それ以外の行は元のファイルのまま）";
        // A WGS84-fixed format gets only the WGS84 note. Otherwise, the single-CRS note appears
        // only when several output systems were requested, the format is not CSV or GeoJSON, and
        // targetIndex lies inside refs. An out-of-range index drops the note rather than throwing.
        if (GeoFileFormatInfo.IsWgs84Fixed(f))
            yield return $"{name} は WGS84 の緯度経度で書きます（出力座標系の値は注記に書きました）";
        else if (refs.Count > 1 && f is not GeoFileFormat.Csv && f is not GeoFileFormat.Geojson && targetIndex >= 0 && targetIndex < refs.Count)
            yield return $"{name} は 1 ファイルに 1 つの座標系なので {refs[targetIndex].DisplayName()} を書きました";
        // The DXF axis note follows whichever other notes were yielded.
        if (f == GeoFileFormat.Dxf)
            yield return "DXF の X 方向: " + (dxfXAxisNorth ? "北" : "東");
    }

    /// <summary>
    /// 元のバイト列の座標値だけを <paramref name="convert"/> の結果で書き換える。
    /// 座標の並びは入力座標系に合わせて（北, 東）または（緯度, 経度）で渡し、戻りも同じ並び。
    /// </summary>
    private static byte[] Passthrough(FileConversionSession session, GeoFileFormat f, byte[] source, CoordRef target,
        Func<IReadOnlyList<(double, double, double?)>, CoordRef, List<(double, double, double?)?>> convert, Action<string> log)
    {
        switch (f)
        {
            case GeoFileFormat.Dxf:
            {
                var plan = DxfPassthrough.MakePlan(source);
                // DXF の X が北でなければ（東・経度）、X と Y を入れ替えて渡し、戻りも入れ替える。
                bool xNorth = session.EffectiveInputRef.Zone.IsProjected
                    && (session.FeatureSet.Sidecar?.AxisNorthFirst ?? session.DxfXAxisNorth);
                // Only a projected target keeps X as north. For a geographic target, the returned
                // (lat, lon) pairs are swapped back so that DXF X holds longitude.
                bool outNorth = target.Zone.IsProjected && xNorth;
                var points = plan.Points.Select(p => xNorth ? (p.X, p.Y, p.Z) : (p.Y, p.X, p.Z)).ToList();
                // Null results stay null in the same position, so Apply can leave those points as
                // they were and count them as skipped.
                var converted = convert(points, target)
                    .Select(c => c is { } v ? (outNorth ? (v.Item1, v.Item2, v.Item3) : (v.Item2, v.Item1, v.Item3)) : ((double X, double Y, double? Z)?)null)
                    .ToList();
                var (data, replaced, skipped) = DxfPassthrough.Apply(plan, converted);
                log($"DXF: 座標 {replaced}か所を書き換えました" + (skipped > 0 ? $"（変換できず元のまま {skipped}か所）" : ""));
                if (plan.Untouched.Count > 0)
                    log("DXF: 座標を書き換えない要素: " + string.Join("・", plan.Untouched.Select(u => $"{u.Key} {u.Value}")));
                return data;
            }
            case GeoFileFormat.Sima:
            {
                var plan = SimaPassthrough.MakePlan(source);
                var result = SimaPassthrough.Apply(plan, convert(plan.Points, target));
                log($"SIMA: A01 {result.Rewritten}件を書き換えました" + (result.Failed > 0 ? $"（変換できず元のまま {result.Failed}件）" : ""));
                return result.Data;
            }
            case GeoFileFormat.Landxml:
            {
                // A null plan from MakePlan is reported as a parse failure instead of writing
                // anything.
                var plan = LandXmlPassthrough.MakePlan(source)
                    ?? throw new GeoFileException(GeoFileErrorKind.ParseFailed, "LandXML を読めません");
                // Besides the converted points, Apply receives the target's name, the first of its
                // datum names and its EPSG code.
                var (bytes, repl, miss) = LandXmlPassthrough.Apply(plan, convert(plan.Points, target),
                    (CrsWkt.Name(target), CrsWkt.DatumNames(target.Datum).Item1, CrsWkt.Epsg(target)));
                log($"LandXML: 座標 {repl}点を書き換えました" + (miss > 0 ? $"（変換できず元のまま {miss}点）" : ""));
                return bytes;
            }
            default:
                // Any format without a passthrough writer ends here with an exception.
                throw GeoFileException.WriteUnsupported(f);
        }
    }
}
