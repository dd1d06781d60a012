/*
 * The rest of AcrsAudit: RawValues reads a file's coordinate values as written, before any
 * coordinate system is known, for the hints and the plausibility test; ApplyOne writes one file's
 * answers into its .acrs after checking that neither the file nor its .acrs changed since the
 * audit, keeping the old .acrs as .acrs.bak (then .acrs.bak2, …).
 */
using System.Text.Json.Nodes;
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;

namespace GeoConverterJP.Ugc;

public static partial class AcrsAudit
{
    /// <summary>
    /// 本体の座標値をそのまま（座標系を決めずに）最初の 2000 点まで読む。CSV は自動で選んだ座標列の値。
    /// 読めなければ空。
    /// </summary>
    internal static List<(double No, double Ea)> RawValues(string input)
    {
        // This list is returned empty whenever the file cannot be loaded or the load reports an
        // error.
        var values = new List<(double No, double Ea)>();
        // A new session is made for each call, so reading values never touches another session's
        // state.
        var s = new FileConversionSession(new IxbeVoTransformer(), null);
        // Only these three exception types end the read quietly with an empty list; any other
        // exception propagates to the caller.
        try { s.LoadFile(input); }
        catch (Exception e) when (e is GeoFileException or IOException or UnauthorizedAccessException) { return values; }
        // A load that fails without throwing sets ErrorMessage, and that also gives an empty list.
        if (s.ErrorMessage is not null) return values;
        // CSV の行は座標列を決めるまで点にならないので、選ばれた 2 列の値を読む
        var ni = s.FeatureSet.Headers.IndexOf(s.LatitudeColumn);
        // IndexOf returns -1 for a column not in the headers, which turns off the CSV-field branch
        // below.
        var ei = s.FeatureSet.Headers.IndexOf(s.LongitudeColumn);
        foreach (var f in s.FeatureSet.Features)
        {
            foreach (var p in f.Geometry.AllVertices)
            {
                // The limit is checked before each add, across both loops, so at most 2000 pairs
                // come back, and reading stops as soon as the limit is reached.
                if (values.Count >= 2000) return values;
                // Preference order is projected X/Y, then Lat/Lon, then the two CSV fields. X or
                // Lat goes into No, and Y or Lon into Ea, whatever the real axis meaning.
                if (p.X is double x && p.Y is double y) values.Add((x, y));
                else if (p.Lat is double lat && p.Lon is double lon) values.Add((lat, lon));
                else if (ni >= 0 && ei >= 0 && ni < f.SourceFields.Count && ei < f.SourceFields.Count
                    && ParseNumber(f.SourceFields[ni]) is double n && ParseNumber(f.SourceFields[ei]) is double e)
                    values.Add((n, e));
            }
        }
        return values;
    }

    /// <summary>
    /// 1 ファイル分の回答を .acrs に書く（dry なら書く予定だけ）。audit のあとで本体か .acrs が変わっていれば書かない。
    /// 回答の項目: crs・axis.order・height.datum・height.geoid・encoding・epoch.geodetic_results。
    /// </summary>
    private static JsonObject ApplyOne(string file, JsonObject r, JsonObject ans, bool dry)
    {
        // The result object. Every return path, including skips, carries the file name.
        var o = new JsonObject { ["file"] = file };
        try
        {
            UgcSandbox.Check(file, "補足ファイルを書く元のファイル");
            if (!File.Exists(file)) return Skip(o, "ファイルがありません");
            // 本体と .acrs のフィンガープリントを audit の時と比べる
            if (r["fileSha256"]?.GetValue<string>() != Sha256(file)) return Skip(o, "audit のあとで本体が変わりました（audit し直してください）");
            var auditedAcrs = r["acrsPath"]?.GetValue<string>();
            var now = CrsSidecarIO.Load(file);
            // If the audit found no .acrs, any .acrs now means a skip. If it found one, a skip
            // follows when none exists now, when the one found now is at another path, or when its
            // hash differs from acrsSha256.
            if (auditedAcrs is null ? now is not null : now is not { } n || n.Path != auditedAcrs || r["acrsSha256"]?.GetValue<string>() != Sha256(auditedAcrs))
                return Skip(o, "audit のあとで .acrs が変わりました（audit し直してください）");
            var old = now?.Sc;
            // An existing .acrs is rewritten in place. Otherwise a new one is placed beside the
            // file under the name SidecarFileName gives.
            var path = now?.Path ?? Path.Combine(Path.GetDirectoryName(file)!, CrsSidecarIO.SidecarFileName(Path.GetFileName(file)));
            o["acrsPath"] = path;

            // The draft starts from the current .acrs, so items not answered keep their values.
            var draft = old is not null ? AdditionalInfoDraft.FromSidecar(old) : new AdditionalInfoDraft();
            var changes = new JsonArray();
            CoordRef? crs = null;
            // Answers are handled in order. The first bad item skips the whole file and discards
            // the earlier changes, so nothing is written.
            foreach (var (key, node) in ans)
            {
                // The file key names the target file and is not an answer.
                if (key == "file") continue;
                // A null answer becomes "", which then fails the checks of every key except
                // encoding.
                var value = node?.ToString() ?? "";
                string? before;
                switch (key)
                {
                    case "crs":
                        crs = CrsArg.Parse(value);
                        // A sidecar needs a fixed zone number, so an auto zone is refused.
                        if (crs.Value.Zone.IsAuto) return Skip(o, "補足ファイルの座標系に auto は使えません（系番号を指定してください）");
                        before = old?.ResolvedCoordRef is CoordRef oc ? CrsArg.Id(oc) : null;
                        CrsArg.ApplyToDraft(crs.Value, draft);
                        // after records the canonical id from CrsArg.Id, not the text as typed.
                        value = CrsArg.Id(crs.Value);
                        break;
                    case "axis.order":
                        if (value is not ("north,east" or "east,north" or "lat,lon" or "lon,lat")) return Skip(o, "axis.order は north,east・east,north・lat,lon・lon,lat のどれかです");
                        before = old?.AxisInfo?.Order;
                        draft.AxisOrder = value;
                        break;
                    case "height.datum":
                        if (value is not ("ellipsoidal" or "TP" or "none")) return Skip(o, "height.datum は ellipsoidal・TP・none のどれかです");
                        before = old?.HeightInfo?.Datum;
                        draft.HeightDatum = value;
                        break;
                    case "height.geoid":
                        if (value is not ("2011" or "2024")) return Skip(o, "height.geoid は 2011 か 2024 です");
                        before = old?.HeightInfo?.Geoid;
                        draft.Geoid = value;
                        break;
                    // encoding is taken as given, with no check against a list of allowed values.
                    case "encoding":
                        before = old?.Encoding;
                        draft.Encoding = value;
                        break;
                    case "epoch.geodetic_results":
                        if (value is not ("2000" or "2011" or "2024")) return Skip(o, "epoch.geodetic_results は 2000・2011・2024 のどれかです");
                        before = old?.EpochInfo?.GeodeticResults;
                        draft.GeodeticResults = value;
                        break;
                    default:
                        return Skip(o, "知らない項目です: " + key + "（crs・axis.order・height.datum・height.geoid・encoding・epoch.geodetic_results）");
                }
                // before is null when the old .acrs has no value for that item, or when there is
                // no old .acrs.
                changes.Add(new JsonObject { ["id"] = key, ["before"] = before, ["after"] = value });
            }
            // An answer holding only the file key leaves changes empty, and the file is skipped.
            if (changes.Count == 0) return Skip(o, "回答に項目がありません");

            // 回答した項目だけ替え、ほかは今の .acrs のまま
            var sidecar = old is not null ? draft.MakeSidecar().Merging(old) : draft.MakeSidecar();
            sidecar.File = Path.GetFileName(file);
            if (crs is CoordRef c)
            {
                // After a crs answer, the EPSG code is worked out again from the new datum and the
                // merged system and zone; a null system is passed as "".
                if (sidecar.Crs is CrsSidecar.CRS sc) sc.Epsg = CrsSidecar.Epsg(c.Datum, sc.System ?? "", sc.Zone);
                sidecar.Note = CrsSidecar.WithVariantNote(sidecar.Note, c.Datum);
            }
            o["changes"] = changes;
            // A dry run reports the planned changes without making a backup or writing anything.
            if (dry)
            {
                o["status"] = "planned";
                return o;
            }
            UgcSandbox.Check(path, "補足ファイル");
            if (File.Exists(path))
            {
                // 控えは .acrs.bak、あれば .acrs.bak2・.acrs.bak3 …
                var bak = path + ".bak";
                // Example: when .acrs.bak and .acrs.bak2 both exist, the copy goes to .acrs.bak3.
                for (var k = 2; File.Exists(bak); k++) bak = path + ".bak" + k;
                File.Copy(path, bak);
                o["backup"] = bak;
            }
            // The new .acrs is written only after the old one has been copied to its backup.
            File.WriteAllBytes(path, CrsSidecarIO.Encode(sidecar));
            o["status"] = "written";
            return o;
        }
        catch (Exception e) when (e is UsageException or EditionException or GeoFileException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The listed exception types turn into a skip carrying their message; any other
            // exception propagates.
            return Skip(o, e.Message);
        }
    }
}
