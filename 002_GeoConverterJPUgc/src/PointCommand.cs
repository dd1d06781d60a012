/*
 * Converts one point given on the command line into every requested target coordinate system and
 * reports each result. Parse checks the arguments and builds an Input. Run turns the two values
 * into decimal latitude and longitude. Where it can, it turns an ellipsoidal height into an
 * orthometric one using a geoid. It then asks PointConverter.ConvertAll for all datums at once and
 * picks each target out of that list. Every row gets coordinates, heights, movement and, for
 * JGD2024 targets, version and edge information; earthquake gaps are added afterwards by index.
 * The quota is checked before converting and committed only after every row exists, then output is
 * printed as JSON or text.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using GeoConverterJP.Survey;

namespace GeoConverterJP.Ugc;

public static class PointCommand
{
    /// <summary>
    /// Invariant culture keeps number parsing and printing independent of the user's locale, so
    /// "1,5" is never read as 1.5.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// V1 and V2 are plane, UTM or latitude/longitude values depending on From.Zone.Kind;
    /// HeightKind is already lower-cased to "ellipsoidal" or "tp".
    /// </summary>
    public sealed record Input(CoordRef From, List<CoordRef> Targets, double V1, double V2,
        double? Height, string HeightKind, string Pos2Jgd = "", string? SurveyDate = null);

    public static Input Parse(UgcArgs a, List<string> rest)
    {
        a.Allow("point", "--from", "--to", "--height", "--pos2jgd", "--date");
        // Accepts two values plus an optional height; one value or four values are usage errors.
        if (rest.Count is < 2 or > 3)
            throw new UsageException("ugc point <値1> <値2> [<高さ>] --from <座標系> --to <座標系>[,<座標系>…]（ugc point --help）");
        var from = a.Value("--from") ?? throw new UsageException("入力の座標系 --from がありません（例 jgd2011:jp:9・jgd2011:jp9・jgd2024:geographic・tokyo:jp:auto・jgd2011:utm:54・epsg:6677）");
        var to = a.Value("--to") ?? throw new UsageException("出力の座標系 --to がありません（例 jgd2011:jp:9・jgd2011:jp9・jgd2024:geographic・tokyo:jp:auto・jgd2011:utm:54・epsg:6677）");
        var f = CrsArg.Parse(from);
        var targets = CrsArg.ParseList(to);
        if (targets.Count == 0) throw new UsageException("出力の座標系 --to が空です");
        // The input zone must be a concrete number to invert a projection; auto is only resolved
        // for outputs from the result position.
        if (f.Zone.IsAuto) throw new UsageException("入力の座標系に auto は使えません（系番号を指定してください）");
        double v1 = Num(rest[0], "値1"), v2 = Num(rest[1], "値2");
        double? height = rest.Count == 3 ? Num(rest[2], "高さ") : null;
        var hk = (a.Value("--height") ?? "ellipsoidal").ToLowerInvariant();
        // Matching after lower-casing, so "TP" and "tp" are both accepted.
        if (hk is not ("ellipsoidal" or "tp"))
            throw new UsageException("--height は ellipsoidal（楕円体高）か TP（標高）です");
        if (height is not null && hk == "ellipsoidal" && f.Datum == Datum.Tokyo)
            throw new UsageException("東京測地系の高さは --height TP（標高）で指定してください");
        // For geographic input the order is latitude then longitude; "139.7 35.6" fails because
        // 139.7 is outside ±90.
        if (!f.Zone.IsProjected && (v1 is < -90 or > 90 || v2 is < -180 or > 180))
            throw new UsageException("地理座標は「緯度 経度」（十進の度）で指定してください");
        string pos2 = CrsArg.Pos2JgdSelection(a, from, to);
        string? date = a.Value("--date");
        if (date is not null && !Pos2JgdChooser.ParseDate(date).HasValue)
            throw new UsageException("--date は観測日（YYYY-MM-DD）です");
        return new Input(f, targets, v1, v2, height, hk, pos2, date);
    }

    public static UgcExit Run(UgcArgs a, List<string> rest)
    {
        var (from, targets, v1, v2, height, hk, pos2Flag, dateFlag) = Parse(a, rest);
        // A pos2jgd version is resolved later only when the source or some target uses it.
        bool needsP2J = FileConversionSession.UsesPos2Jgd(from.Datum)
                        || targets.Any(t => FileConversionSession.UsesPos2Jgd(t.Datum));
        // 入力を 10 進の緯度経度に直す
        double lat0, lon0;
        switch (from.Zone.Kind)
        {
            case ZoneKind.Jp:
                var pl = PointConverter.FromPlane(from.Datum, v1, v2, from.Zone.Number)
                    ?? throw new UsageException("平面直角座標から緯度経度に直せませんでした");
                (lat0, lon0) = pl; break;
            case ZoneKind.Utm:
                var ut = UtmProjection.ToGeodetic(v1, v2, from.Zone.Number, from.Datum.Ellipsoid())
                    ?? throw new UsageException("UTM から緯度経度に直せませんでした");
                (lat0, lon0) = ut; break;
            default:
                lat0 = v1; lon0 = v2;
                if (lat0 is < -90 or > 90 || lon0 is < -180 or > 180)
                    throw new UsageException("地理座標は「緯度 経度」（十進の度）で指定してください");
                break;
        }
        // Run checks the quota before any conversion work; Commit happens only after every result
        // row is built, so an exception thrown in between never reaches Commit.
        Quota.Check(1);
        GeoConverterJP.Services.EngineService.Initialize();
        double? orthoHeight = null;
        string heightNote = "";
        // A TP height passes through unchanged; an ellipsoidal height becomes orthometric as h
        // minus the geoid height, e.g. 50.0 − 36.7 = 13.3. When no height can be derived, orthoHeight
        // stays null and ConvertAll gets no height.
        if (height is double h)
        {
            if (hk == "tp")
                orthoHeight = h;
            else
            {
                if (from.Datum == Datum.Tokyo)
                    throw new UsageException("東京測地系の高さは --height TP（標高）で指定してください");
                if (!IxbeVo.Desktop.IxbeVoDesktop.Capabilities.Geoid)
                {
                    heightNote = "この版はジオイドを含まないため、高さは換算しません。";
                }
                else
                {
                    // The geoid model follows the source datum: GEOID2011 where UsesGeoid2011 says
                    // so, otherwise GEOID2024.
                    double nt = PointConverter.UsesGeoid2011(from.Datum)
                        ? IxbeVo.Converter.GeoidCorrection.CalculateGeoid2011(lat0, lon0)
                        : IxbeVo.Converter.GeoidCorrection.CalculateGeoid2024(lat0, lon0);
                    // An invalid geoid value means the point is outside the model; the height is
                    // then dropped with a note rather than guessed.
                    if (IxbeVo.Converter.GeoidCorrection.IsValidGeoid(nt))
                        orthoHeight = h - nt;
                    else
                        heightNote = "この地点はジオイド・モデルの範囲外のため、高さは換算しません。";
                }
            }
        }
        Pos2JgdChoice? overrideP2J = null;
        // Resolve's ArgumentException is rethrown as a UsageException so it is reported like any
        // other bad argument.
        try { overrideP2J = needsP2J ? Pos2JgdChooser.Resolve(pos2Flag, null, dateFlag) : null; }
        catch (ArgumentException ex) { throw new UsageException(ex.Message); }
        var all = PointConverter.ConvertAll(from.Datum, lat0, lon0, orthoHeight,
            null, out string dropped, overrideP2J?.Id);
        // Notes are joined with one space, e.g. a geoid note followed by ConvertAll's
        // dropped-height message.
        if (dropped.Length > 0) heightNote = heightNote.Length > 0 ? heightNote + " " + dropped : dropped;
        var results = new List<JsonObject>();
        // These cache the JGD2011 latitude and longitude, so they are looked up at most once
        // however many JGD2024 targets there are.
        double? jgd2011Lat = null, jgd2011Lon = null;
        foreach (var t in targets)
        {
            // A target datum missing from ConvertAll's results is treated as unavailable in this
            // edition.
            var r = all.FirstOrDefault(x => x.Datum == t.Datum)
                ?? throw new EditionException("この版では使えません: " + CrsArg.Id(t));
            var row = Row(t, r);
            row["movement"] = Movement(lat0, lon0, orthoHeight, r);
            // JGD2024 系の結果には、補正パラメータの版（長期固定の plate／定常時補正の pos2jgd）を付ける
            if (t.Datum is Datum.Jgd2024C or Datum.Jgd2024D or Datum.Jgd2024BC or Datum.Jgd2024BD)
            {
                // jgd2024c and jgd2024bc use the jgd2024c parameter set; the pos2jgd variants
                // use jgd2024d, and only those pass the chosen pos2jgd id.
                string dataset = t.Datum is Datum.Jgd2024C or Datum.Jgd2024BC ? "jgd2024c" : "jgd2024d";
                string? chosen = dataset == "jgd2024d" ? overrideP2J?.Id : null;
                var dataVer = NationalMax.VersionOf(dataset, chosen);
                if (dataVer is not null) row["dataVersion"] = SpotCommands.VersionJson(dataVer);
                // どの版が選ばれたか・観測日・その根拠を付ける
                var p2dInfo = (dataset == "jgd2024d" && overrideP2J is not null)
                    ? SpotCommands.Pos2JgdJson(overrideP2J) : null;
                if (p2dInfo is not null) row["pos2jgd"] = p2dInfo;
                // The first JGD2024 target fills the cache; without a JGD2011 result the input
                // latitude and longitude stand in.
                double jLat = jgd2011Lat ??= Jgd2011LatOf(all, lat0);
                double jLon = jgd2011Lon ??= Jgd2011LonOf(all, lon0);
                if (!NationalMax.OnLand(jLat, jLon))
                    row["edgeNote"] = "この地点は陸のメッシュ（TKY2JGD の 3 次メッシュ）の外（海上など）で、補正パラメータの範囲の端です。" +
                                      "値は誤りではありませんが、近くの陸の点と同じ大きさになることがあります";
            }
            results.Add(row);
        }
        // Gap lookup needs both the latest JGD2011 and the JGD2000 positions. results[i] matches
        // targets[i] because the loop above adds exactly one row per target, in order.
        var q11 = all.FirstOrDefault(x => x.Datum == Datum.Jgd2011);
        if (q11 is not null)
        {
            var j2000 = all.FirstOrDefault(x => x.Datum == Datum.Jgd2000);
            if (j2000 is not null)
                for (int i = 0; i < targets.Count; i++)
                {
                    var gaps = QuakeLookup.GapsOnPath(from.Datum, targets[i].Datum,
                        (q11.Latitude, q11.Longitude), (j2000.Latitude, j2000.Longitude));
                    if (gaps.Count > 0)
                        results[i]["quakeGaps"] = new JsonArray(gaps.Select(g => (JsonNode)GapJson(g)).ToArray());
                }
        }
        // First requires a WGS84 entry in ConvertAll's results for the summary.
        var wgs84 = all.First(x => x.Datum == Datum.Wgs84);
        // The committed quota object goes into the JSON output and supplies "remaining" for text
        // output.
        var quota = Quota.Commit(1);
        if (a.Json)
        {
            var env = JsonOut.Envelope("point", UgcExit.Ok);
            env["input"] = new JsonObject { ["crs"] = CrsArg.Id(from), ["values"] = new JsonArray(v1, v2), ["height"] = height, ["heightKind"] = hk == "tp" ? "TP" : "ellipsoidal" };
            env["wgs84"] = new JsonObject { ["lat"] = wgs84.Latitude, ["lon"] = wgs84.Longitude, ["ellipsoidalHeight"] = Ellipsoidal(wgs84) };
            env["results"] = new JsonArray(results.Select(x => (JsonNode)x).ToArray());
            if (heightNote.Length > 0) env["note"] = heightNote;
            env["quota"] = quota;
            JsonOut.Print(env);
        }
        else
        {
            // Expiry messages for every row are printed before any result lines.
            foreach (var x in results) SpotCommands.PrintExpiry(x);
            var W = UgcConsole.Out;
            W.WriteLine($"入力 {CrsArg.Id(from)}: {F(v1, 9)} {F(v2, 9)}" + (height is { } hh ? $"（{(hk == "tp" ? "標高" : "楕円体高")} {F(hh, 4)} m）" : ""));
            foreach (var x in results)
            {
                W.WriteLine(Human(x));
                // A row without quakeGaps iterates an empty collection.
                foreach (var gg in x["quakeGaps"] as JsonArray ?? [])
                    W.WriteLine("    ⚠️ " + gg!["message"]?.ToString());
            }
            if (heightNote.Length > 0) UgcConsole.Out.WriteLine("注意: " + heightNote);
            if (quota["remaining"] is { } left)
                UgcConsole.Out.WriteLine($"今日の無料の残り: 1 点ずつの計算 {left} 回");
        }
        return UgcExit.Ok;
    }

    /// <summary>JGD2011 の結果の緯度。なければ代わりの値を使う。</summary>
    static double Jgd2011LatOf(IReadOnlyList<PointResult> all, double fallback) =>
        all.FirstOrDefault(x => x.Datum == Datum.Jgd2011)?.Latitude ?? fallback;

    static double Jgd2011LonOf(IReadOnlyList<PointResult> all, double fallback) =>
        all.FirstOrDefault(x => x.Datum == Datum.Jgd2011)?.Longitude ?? fallback;

    /// <summary>
    /// "confirmed" is true only when the hole has a Reason; "source" is written only when one
    /// exists.
    /// </summary>
    public static JsonObject GapJson(QuakeGap g)
    {
        var o = new JsonObject
        {
            ["id"] = g.Hole.Event.Id,
            ["name"] = g.Hole.Event.Name,
            ["period"] = g.Hole.Event.Period,
            ["excluded"] = g.Excluded,
            ["holeCorners"] = g.HoleCorners,
            ["reason"] = g.Hole.Label,
            ["confirmed"] = g.Hole.Reason is not null,
        };
        if (g.Hole.Source is { } src) o["source"] = src;
        o["message"] = g.Message;
        return o;
    }

    /// <summary>
    /// Horizontal distance and bearing come from the GRS80 geodesic from the input position to the
    /// result. North and east come from the arc-second differences scaled at the mean latitude.
    /// </summary>
    public static JsonObject Movement(double lat0, double lon0, double? h0, PointResult r)
    {
        // 方位は真北から右回り
        var (dist, bearing, _) = SurveyCalc.Inverse(Datum.Jgd2011.Ellipsoid(),
            lat0, lon0, r.Latitude, r.Longitude);
        bearing = SurveyCalc.Norm360(bearing);
        // Degrees times 3600 gives arc-seconds, e.g. a 0.0001° shift is 0.36″.
        double dLat = (r.Latitude - lat0) * 3600.0, dLon = (r.Longitude - lon0) * 3600.0;
        var (north, east) = QuakeLookup.Meters((lat0 + r.Latitude) / 2, dLat, dLon);
        dist = Math.Round(dist, 4);
        // Adding 0 turns a rounded −0 into +0, so tiny negative shifts don't print as "-0".
        var m = new JsonObject
        {
            ["horizontal"] = dist,
            ["north"] = Math.Round(north, 4) + 0,
            ["east"] = Math.Round(east, 4) + 0,
            ["dLatSec"] = Math.Round(dLat, 6) + 0,
            ["dLonSec"] = Math.Round(dLon, 6) + 0,
        };
        // Azimuth and direction are emitted only when the rounded distance is nonzero, since a
        // zero shift has no bearing.
        if (dist > 0)
        {
            m["azimuth"] = Math.Round(bearing, 1);
            m["direction"] = QuakeLookup.Direction16(bearing);
        }
        // "up" needs both an input orthometric height and one for the result.
        if (h0 is double h0v && Orthometric(r) is double h1)
            m["up"] = Math.Round(h1 - h0v, 4);
        m["note"] = "入力の点から、この結果の緯度経度までの水平の差（GRS80 の測地線）。向きは真北から右回り。up は標高の差（高さを入れたときだけ）";
        return m;
    }

    /// <summary>
    /// Builds one result row. The zone is resolved from the result position, so an auto target gets
    /// a concrete zone. If the projection returns null, the row keeps only latitude and longitude.
    /// </summary>
    static JsonObject Row(CoordRef t, PointResult r)
    {
        var o = new JsonObject { ["crs"] = CrsArg.Id(t), ["name"] = t.DisplayName(), ["lat"] = r.Latitude, ["lon"] = r.Longitude };
        var z = t.Zone.Resolved(r.Latitude, r.Longitude);
        if (z.Kind == ZoneKind.Jp && PointConverter.ToPlane(t.Datum, r.Latitude, r.Longitude, z.Number) is { } pl)
        {
            o["zone"] = z.Number; o["x"] = pl.Item1; o["y"] = pl.Item2;
        }
        else if (z.Kind == ZoneKind.Utm && UtmProjection.ToUtm(r.Latitude, r.Longitude, z.Number, t.Datum.Ellipsoid()) is { } ut)
        {
            o["zone"] = z.Number; o["northing"] = ut.Item1; o["easting"] = ut.Item2;
        }
        if (Orthometric(r) is { } oh) o["height"] = oh;
        if (Ellipsoidal(r) is { } eh) o["ellipsoidalHeight"] = eh;
        if (r.GeoidHeight is { } gh) o["geoidHeight"] = gh;
        return o;
    }

    /// <summary>
    /// For non-Tokyo results Height is already orthometric. For Tokyo results it is ellipsoidal and
    /// needs the geoid height subtracted; without a geoid height the result is null.
    /// </summary>
    static double? Orthometric(PointResult r) => r.Height is { } h
        ? (r.Datum != Datum.Tokyo ? h : r.GeoidHeight is { } gh ? h - gh : null)
        : null;

    /// <summary>
    /// Mirrors Orthometric. Height 13.3 with geoid height 36.7 gives 50.0 for a non-Tokyo result,
    /// and Tokyo Height is returned unchanged.
    /// </summary>
    static double? Ellipsoidal(PointResult r) => r.Height is { } h
        ? (r.Datum == Datum.Tokyo ? h : r.GeoidHeight is { } gh ? h + gh : null)
        : null;

    static string Human(JsonObject o)
    {
        var lines = new List<string> { $"{(string?)o["crs"]}:" };
        // Plane rows print X/Y with their zone, UTM rows print N/E with the zone and a
        // northern-hemisphere "N".
        if (o["x"] is not null) lines.Add($"X {F((double)o["x"]!, 4)}  Y {F((double)o["y"]!, 4)}（{(int)o["zone"]!}系）");
        else if (o["northing"] is not null) lines.Add($"N {F((double)o["northing"]!, 4)}  E {F((double)o["easting"]!, 4)}（UTM {(int)o["zone"]!}N）");
        lines.Add("緯度 " + F((double)o["lat"]!, 9) + "  経度 " + F((double)o["lon"]!, 9));
        if (o["height"] is not null) lines.Add($"標高 {F((double)o["height"]!, 4)}  楕円体高 {F((double)o["ellipsoidalHeight"]!, 4)}  ジオイド高 {F((double)o["geoidHeight"]!, 4)}");
        if (o["movement"] is JsonObject mv)
            lines.Add($"移動 {F((double)mv["horizontal"]!, 3)} m" + (mv["direction"] is { } dir ? $"・{dir}向き" : ""));
        if (o["dataVersion"]?["short"] is { } dv) lines.Add($"データ {dv}");
        // Main fields share one line separated by two spaces; pos2jgd details and the edge note
        // follow on indented lines.
        string s = string.Join("  ", lines);
        if (o["pos2jgd"] is JsonObject p)
        {
            s += $"\n    定常時補正の版: pos2jgd {(string)p["version"]!}（適用 {(string)p["validPeriod"]!}・{(string)p["source"]!}）";
            if (p["note"] is { } n) s += "\n    ⚠️ " + (string)n;
        }
        return o["edgeNote"] is { } nte ? s + "\n    ※" + nte : s;
    }

    static double Num(string s, string what)
    {
        // Float style accepts forms like "1.5e3". IsFinite rejects "NaN" and "Infinity", which
        // parse successfully under the invariant culture.
        if (!double.TryParse(s, NumberStyles.Float, Inv, out double v) || !double.IsFinite(v))
            throw new UsageException(what + " が数値ではありません: " + s);
        return v;
    }
    /// <summary>
    /// Fixed-point with a set number of decimals, e.g. F(35.5, 4) gives "35.5000".
    /// </summary>
    static string F(double v, int digits) => v.ToString("F" + digits, Inv);
}
