/*
 * Gathers for one point what the other spot commands report separately. It gives place values
 * (WGS84, plane rectangular, UTM), geoid heights when the edition has them, and every earthquake
 * and current-epoch shift. Like the other point commands, it checks the quota, locates the point,
 * computes, commits one point, and then prints JSON or text. A --file option goes to RunFile,
 * which applies the same three computations to every point.
 */
namespace GeoConverterJP.Ugc;

using System.Text.Json.Nodes;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using static IxbeVo.Desktop.IxbeVoDesktop;
using J = SpotCommands;

/// <summary>ugc inspect（1 地点の座標変換・ジオイド高の差・地震時の補正をまとめる）。</summary>
public static partial class SpotCommands
{
    public static UgcExit RunInspect(UgcArgs a, List<string> rest, LicenseManager license)
    {
        a.Allow("inspect", "--from", "--crs", "--file", "--out");
        if (a.Value("--file") != null) return RunFile("inspect", a, rest, license, null);

        var (from, v1, v2) = ParsePoint(a, rest,
            "ugc inspect <値1> <値2> --from <座標系>（ugc inspect --help）");
        Quota.Check(points: 1);
        var spot = Locate(from, v1, v2);
        var data = J.PlaceJson(spot);
        // Geoid heights are skipped in the limited edition instead of failing, because GeoidJson
        // would throw an edition error there.
        if (Capabilities.Geoid) data["geoid"] = J.GeoidJson(spot);
        // Passing null as the event asks for all events that affect the point. The in-range flag
        // is not needed here, so it is discarded.
        data["quake"] = J.QuakesJson(spot, null, out _);
        var quota = Quota.Commit(points: 1);

        var env = JsonOut.Envelope("inspect", UgcExit.Ok);
        env["status"] = "ok";
        env["point"] = J.PointJson(spot);
        env["result"] = data;
        // The geoid source text loses as many leading characters as the "出典: " label has, so the
        // combined attribution carries that label only once.
        env["attribution"] = QuakeAttribution
                             + (Capabilities.Geoid ? "。" + GeoidAttribution["出典: ".Length..] : "");
        env["hint"] = "地震ごとの詳細は ugc quake at、地図で見るなら -open を付ける";
        env["quota"] = quota;

        if (!a.Json) PrintExpiry(env);
        if (a.Json) JsonOut.Print(env);
        else
        {
            var w = UgcConsole.Out;
            w.WriteLine($"地点 {CrsArg.Id(from)}: {F(v1, 9)} {F(v2, 9)}");
            w.WriteLine($"  JGD2011 {F(spot.Lat11, 8)} {F(spot.Lon11, 8)}・JGD2024 {F(spot.Lat24, 8)} {F(spot.Lon24, 8)}");
            // The plane block exists only when jp:auto resolves to a plane rectangular zone, so
            // other points print no plane line.
            if (data["planeRectangular"] is JsonObject plane)
                w.WriteLine($"  平面直角 第{plane["zone"]}系（jp:auto）: X {Gs(plane["x"], "")} Y {Gs(plane["y"], "")}（JGD2024）");
            // PlaceJson always adds a utm object, which is why the null-forgiving accesses hold.
            w.WriteLine($"  UTM {data["utm"]!["zone"]} 帯: 北 {Gs(data["utm"]!["northing"], "")} 東 {Gs(data["utm"]!["easting"], "")}");
            if (data["geoid"] is JsonObject g)
                w.WriteLine("  ジオイド高 2011 " + Gs(g["geoid2011"]) + "・2024 " + Gs(g["geoid2024"]));
            HumanQuakes(w, (JsonObject)data["quake"]!);
            w.WriteLine(env["attribution"]!.GetValue<string>());
            QuotaLine(quota);
        }
        return UgcExit.Ok;
    }
}
