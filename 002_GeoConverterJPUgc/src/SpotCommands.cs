/*
 * Handles the geoid command in two ways. Given one point, it reports the 2011 and 2024 geoid
 * heights there and their difference. Given the bare word "max", it reports the nationwide
 * extremes of that difference over the grid. The single-point path parses the point, checks the
 * free quota, locates the point, computes the heights and only then commits one point of quota. It
 * builds a single envelope that is printed either as JSON or as text lines. A --file option hands
 * the whole job to RunFile. The max path reads precomputed extremes from NationalMax and never
 * touches the quota.
 */
namespace GeoConverterJP.Ugc;

using System.Text.Json.Nodes;
using GeoConverterJP.Services;
using static IxbeVo.Desktop.IxbeVoDesktop;
using J = SpotCommands;

public static partial class SpotCommands
{
    /// <summary>ugc geoid（1 地点のジオイド高と差）と、ジオイド高の差（2024 − 2011）の全国の最大・最小。</summary>
    public static UgcExit RunGeoid(UgcArgs a, List<string> rest, LicenseManager license)
    {
        a.Allow("geoid", "--from", "--crs", "--file", "--out");
        // The max form is taken only when "max" is the sole positional word and no point or file
        // option is set. "max" together with --from falls through to ParsePoint, which rejects it
        // because it needs exactly two values.
        if (rest.Count == 1 && rest[0] == "max" && a.Value("--from") == null && a.Value("--crs") == null
            && a.Value("--file") == null)
            return GeoidMax(a);
        if (a.Value("--file") != null) return RunFile("geoid", a, rest, license, null);

        var (from, v1, v2) = ParsePoint(a, rest,
            "ugc geoid <値1> <値2> --from <座標系>（ugc geoid --help）");
        // The quota is checked before any conversion, so a used-up quota stops the command early.
        // It is committed only after GeoidJson returns, so a point that throws in Locate or
        // GeoidJson uses no count.
        Quota.Check(points: 1);
        var spot = Locate(from, v1, v2);
        var data = J.GeoidJson(spot);
        var quota = Quota.Commit(points: 1);

        var env = JsonOut.Envelope("geoid", UgcExit.Ok);
        env["status"] = "ok";
        env["point"] = PointJson(spot);
        env["result"] = data;
        env["attribution"] = GeoidAttribution;
        env["quota"] = quota;

        // In text mode, any expiryWarning found anywhere in the envelope is printed ahead of the
        // body. In JSON mode the warnings stay inside the envelope.
        if (!a.Json) PrintExpiry(env);
        if (a.Json) JsonOut.Print(env);
        else
        {
            var w = UgcConsole.Out;
            w.WriteLine($"地点 {CrsArg.Id(from)}: {F(v1, 9)} {F(v2, 9)}"
                        + $"（JGD2011 {F(spot.Lat11, 8)} {F(spot.Lon11, 8)}）");
            w.WriteLine("ジオイド高 2011（日本のジオイド2011）: " + Gs(data["geoid2011"]));
            w.WriteLine("ジオイド高 2024（ジオイド2024日本とその周辺）: " + Gs(data["geoid2024"]));
            // diff is null when either model has no value there, so the difference line is left
            // out rather than printed as zero.
            if (data["diff"] is { } diff) w.WriteLine("差（2024 − 2011）: " + F(diff.GetValue<double>(), 4) + " m");
            if (data["note"] is { } gnote) w.WriteLine("注意: " + gnote);
            w.WriteLine(GeoidAttribution);
            QuotaLine(quota);
        }
        return UgcExit.Ok;
    }

    private static UgcExit GeoidMax(UgcArgs a)
    {
        // The limited edition has no geoid models, so this fails with an edition error before any
        // data is read.
        if (!Capabilities.Geoid) throw new EditionException("この版（限定版）はジオイド・モデルを含みません");
        var m = NationalMax.Geoid();
        // A null result means the bundled data has no precomputed extremes. The failure goes out
        // as a Failed envelope in JSON mode, or as one stderr line otherwise.
        if (m == null)
        {
            var fail = JsonOut.Envelope("geoid", UgcExit.Failed);
            fail["operation"] = "max";
            fail["status"] = "failed";
            fail["error"] = "同梱データにジオイド・モデルがありません";
            if (a.Json) JsonOut.Print(fail); else Console.Error.WriteLine("ugc: " + fail["error"]);
            return UgcExit.Failed;
        }

        // Local helper that gives the max and min entries the same five-field shape.
        JsonObject P(double lat, double lon, double diff, double g11, double g24) => new()
        {
            ["lat"] = lat, ["lon"] = lon, ["diff"] = diff, ["geoid2011"] = g11, ["geoid2024"] = g24,
        };
        var data = new JsonObject
        {
            ["max"] = P(m.MaxLat, m.MaxLon, m.MaxDiff, m.MaxG11, m.MaxG24),
            ["min"] = P(m.MinLat, m.MinLon, m.MinDiff, m.MinG11, m.MinG24),
            ["largestAbs"] = Math.Abs(m.MaxDiff) >= Math.Abs(m.MinDiff) ? "max" : "min",
            ["gridPoints"] = m.Points,
        };
        var versions = new JsonArray();
        if (m.V2011 is { } v1) versions.Add(VersionJson(v1));
        if (m.V2024 is { } v2) versions.Add(VersionJson(v2));
        data["dataVersions"] = versions;

        var env = JsonOut.Envelope("geoid", UgcExit.Ok);
        env["operation"] = "max";
        env["status"] = "ok";
        env["result"] = data;
        env["note"] = "両方のジオイド・モデルに値のある格子点（緯度 1 分・経度 1.5 分）で、同じ緯度経度の値の差（2024 − 2011）を比べた最大・最小です。"
                      + "格子点の値そのもの（補間なし）なので、その地点を ugc_geoid で引いた値（補間）とは数 mm 違うことがあります。"
                      + "差が正なら 2024 の方が高い（同じ楕円体高なら標高が低くなる）。";
        env["attribution"] = GeoidAttribution;
        // The same comparison picks the coordinates for the hint, so the suggested follow-up
        // command points at the larger-magnitude extreme. Those coordinates are read as JGD2011.
        var at = Math.Abs(m.MaxDiff) >= Math.Abs(m.MinDiff) ? (m.MaxLat, m.MaxLon) : (m.MinLat, m.MinLon);
        env["hint"] = "その地点を詳しく調べるなら ugc geoid " + F(at.Item1, 4) + " " + F(at.Item2, 4) + " --from jgd2011";

        if (!a.Json) PrintExpiry(env);
        if (a.Json) JsonOut.Print(env);
        else
        {
            var w = UgcConsole.Out;
            // The two model names are added to the title only when both version records are
            // present.
            w.WriteLine("ジオイドの新旧差（2024 − 2011）の全国の最大・最小"
                        + (m.V2011 != null && m.V2024 != null ? $"（{m.V2011.Name}・{m.V2024.Name}）" : ""));
            w.WriteLine($"  最大 {F(m.MaxDiff, 4)} m: 北緯 {F(m.MaxLat, 4)}・東経 {F(m.MaxLon, 4)}"
                        + $"（2011 {F(m.MaxG11, 4)} m・2024 {F(m.MaxG24, 4)} m）");
            w.WriteLine($"  最小 {F(m.MinDiff, 4)} m: 北緯 {F(m.MinLat, 4)}・東経 {F(m.MinLon, 4)}"
                        + $"（2011 {F(m.MinG11, 4)} m・2024 {F(m.MinG24, 4)} m）");
            w.WriteLine($"  格子点 {m.Points} 点の中で。"
                        + "両方のジオイド・モデルに値のある格子点（緯度 1 分・経度 1.5 分）で、同じ緯度経度の値の差（2024 − 2011）を比べた最大・最小です。"
                        + "格子点の値そのもの（補間なし）なので、その地点を ugc_geoid で引いた値（補間）とは数 mm 違うことがあります。");
            w.WriteLine(GeoidAttribution);
        }
        return UgcExit.Ok;
    }
}
