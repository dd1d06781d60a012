/*
 * Helpers for reading the hand-over JSON: CRS ids, points, missing labels, paths and arguments.
 * ParseCrs turns "datum" or "datum:zone" text into a CoordRef. LoadFeatures reads a file in a
 * session of its own, and PointsByKey turns that result into a table of lat/lon by key value, used
 * to place diff points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using GeoConverterJP.Formats;
using GeoConverterJP.Survey;

namespace GeoConverterJP.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// CRS の識別子（datum または datum:zone。区切りは ':' と '|' のどちらも受ける）を読む。
    /// 読めなければ null。
    /// </summary>
    public static CoordRef? ParseCrs(string id)
    {
        // Trimmed, lower-cased, and '|' changed to ':', so "JGD2011|9" and "jgd2011:9" read the
        // same. Text without a colon is a bare datum and gets Zone.Geographic.
        var t = id.Trim().ToLowerInvariant().Replace('|', ':');
        var i = t.IndexOf(':');
        var datum = DatumExtensions.FromRawValue(i < 0 ? t : t[..i]);
        var zone = i < 0 ? Zone.Geographic : Zone.FromStorageString(t[(i + 1)..]);
        // Null if either the datum or the zone text can't be read.
        return datum is { } d && zone is { } z ? new CoordRef(d, z) : null;
    }

    /// <summary>入力の図形と系を読む（画面の作業状態は使わない）。</summary>
    private static (GeoFeatureSet set, CoordRef crs)? LoadFeatures(string path, CoordRef? from)
    {
        if (!File.Exists(path)) return null;
        // A fresh session with its own transformer, so the file conversion view's loaded file and
        // draft are left alone.
        var session = new FileConversionSession(new GeoConverterJP.Engine.IxbeVoTransformer(), null);
        session.LoadFile(path, false);
        // Null if the file is missing, fails to load or has no recognised format.
        if (session.ErrorMessage is not null || session.InputFormat is null) return null;
        if (from is { } f)
        {
            // --from is turned into a draft with the same mapping ApplyFromToDraft uses and then
            // applied, so its CRS replaces the one set on load.
            var draft = new AdditionalInfoDraft
            {
                Datum = f.Datum switch
                {
                    var d when d.IsJgd2024Family() => "JGD2024",
                    Datum.Tokyo => "Tokyo",
                    Datum.Jgd2000 => "JGD2000",
                    Datum.Jgd2011 => "JGD2011",
                    Datum.Wgs84 => "WGS84",
                    _ => "JGD2024"
                }
            };
            if (f.Datum.IsJgd2024Family()) draft.Jgd2024Variant = f.Datum.RawValue();
            switch (f.Zone.Kind)
            {
                case ZoneKind.Jp:
                    draft.System = "plane_rectangular";
                    draft.Zone = f.Zone.Number;
                    break;
                case ZoneKind.Utm:
                    draft.System = "utm";
                    draft.Zone = f.Zone.Number;
                    break;
                default:
                    draft.System = "geographic";
                    break;
            }
            session.Draft = draft;
            session.ApplyDraft();
        }
        // Null when the file still has no input CRS, because the points could not be placed.
        if (session.InputCRSIsUnset) return null;
        var set = session.InputFeatureSetForMap();
        // Falls back to the session's headers when the map set has none, so PointsByKey can still
        // find key columns.
        if (set.Headers.Count == 0) set.Headers = session.FeatureSet.Headers;
        return (set, session.EffectiveInputRef);
    }

    /// <summary>key（name・属性名・列名）の値ごとの点の緯度・経度を 1 ファイル分から引く。</summary>
    private static Dictionary<string, (double, double)> PointsByKey(
        (GeoFeatureSet set, CoordRef crs) f, string key)
    {
        // Keys are compared ordinally, so case and width must match exactly.
        var m = new Dictionary<string, (double, double)>(StringComparer.Ordinal);
        var (set, crs) = f;
        foreach (var rec in set.Features)
        {
            if (rec.PointRecord is null) continue;
            // "name" reads the point's name. Other keys try the feature's attributes, then the
            // point's attributes, then the column with that header name.
            string? keyValue = key == "name"
                ? rec.PointRecord.Name
                : rec.Attributes.TryGetValue(key, out var v) || rec.PointRecord.Attributes.TryGetValue(key, out v) ? v : null;
            if (keyValue is null && key != "name")
            {
                // 属性になければ見出しの列から
                int i = set.Headers.IndexOf(key);
                if (i >= 0 && i < rec.SourceFields.Count) keyValue = rec.SourceFields[i];
            }
            // Values are trimmed, and empty values and non-point features are skipped.
            if (string.IsNullOrEmpty(keyValue = keyValue?.Trim())) continue;
            if (rec.PointRecord.InputPair(crs) is not (var x, var y)) continue;
            (double, double)? position = crs.Zone.Kind is ZoneKind.Jp or ZoneKind.Utm
                ? SurveyCalc.Unproject(crs.Datum, crs.Zone, x, y)
                : (x, y);
            // With duplicate key values the first point wins.
            if (position is { } pt) m.TryAdd(keyValue, pt);
        }
        return m;
    }

    /// <summary>
    /// Both lat and lon must be numbers; otherwise null.
    /// </summary>
    private static (double lat, double lon)? LatLon(JsonNode? n) =>
        n?["lat"] is JsonValue a && a.TryGetValue<double>(out var lat) &&
        n["lon"] is JsonValue b && b.TryGetValue<double>(out var lon)
            ? (lat, lon)
            : null;

    /// <summary>点検が書いた missing[] の label を重複なしで並べる。</summary>
    private static List<string> MissingLabels(JsonObject f) =>
        (f["missing"] as JsonArray ?? new JsonArray())
            .Select(m => m?["label"]?.GetValue<string>())
            .OfType<string>()
            .Distinct()
            .ToList();

    /// <summary>
    /// Relative paths are combined with cwd and normalised; rooted paths are kept unchanged.
    /// </summary>
    private static string Abs(string cwd, string p) =>
        Path.IsPathRooted(p) ? p : Path.GetFullPath(Path.Combine(cwd, p));

    private static string? Option(JsonObject args, string name) =>
        args["options"]?[name]?.GetValue<string>();

    /// <summary>
    /// Null when positionals is missing or the index is past its end.
    /// </summary>
    private static string? Positional(JsonObject args, int i)
    {
        if (args["positionals"] is not JsonArray a || i >= a.Count) return null;
        return a[i]?.GetValue<string>();
    }
}
