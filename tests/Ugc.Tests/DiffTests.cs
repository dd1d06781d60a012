/*
 * Checks diff in-process. An old zone-9 CSV with TP heights is compared with a new file in lat/lon
 * with ellipsoidal heights, or with variants in the same or another zone, and points are paired by
 * a key. The geoid height at A and point B's lat/lon are first obtained from the geoid and point
 * commands. The expected displacements therefore follow only from offsets the test applies itself.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Ugc.Tests;

/// <summary>diff（ゲートの後ろ: Cli.License は NotRequired）</summary>
public class DiffTests
{
    /// <summary>旧: 9系の X・Y と標高（TP）</summary>
    private const string Old = "name,X,Y,H,tag\nA,-35363.2377,-5992.9196,3.5,t1\nB,-35300.0,-5900.0,4.0,t2\nC,-35200.0,-5800.0,5.0,t3\n";

    /// <summary>一時フォルダに CSV を書き、隣に .acrs を置く。パスを返す</summary>
    private static string Csv(string dir, string name, string text, string crs, string axis, string height) =>
        Cli.WriteWithAcrs(Path.Combine(dir, name), text, "--crs", crs, "--axis", axis, "--height", height);

    /// <summary>
    /// Each test writes into its own folder.
    /// </summary>
    private static string Dir() => Directory.CreateTempSubdirectory("ugc-diff-").FullName;

    /// <summary>
    /// 新: 緯度経度と楕円体高。A は旧と同じ点・同じ高さ（楕円体高 = 標高 + ジオイド高 2011）、
    /// B は東へ −5 cm・高さ +2 cm、C は無く D が増えた。ΔH は楕円体高をジオイドで標高にしてから出す。
    /// </summary>
    [Fact]
    public void DiffPairsByNameInTheOldSystemAndComparesHeightsAsTP()
    {
        var dir = Dir();
        var old = Csv(dir, "old.csv", Old, "jgd2011:jp:9", "north,east", "TP");
        // n is the 2011 geoid height at A. New heights add n, so converting them back to TP should
        // recover the old heights.
        double n = Cli.Json("geoid", "35.681236", "139.767125", "--from", "jgd2011").Env["result"]!["geoid2011"]!.GetValue<double>();
        // B is moved 5 cm in Y (−5900.0 → −5900.05) before it is turned into lat/lon, so dY should
        // come out as −0.05.
        var b = Cli.Json("point", "-35300.0", "-5900.05", "--from", "jgd2011:jp:9", "--to", "jgd2011").Env["results"]![0]!;
        // InvariantCulture keeps '.' as the decimal separator whatever the machine culture. B's
        // height also reuses n taken at A.
        var @new = Csv(dir, "new.csv",
            string.Create(CultureInfo.InvariantCulture, $"name,lat,lon,h\nA,35.681236,139.767125,{3.5 + n}\nB,{b["lat"]},{b["lon"]},{4.02 + n}\nD,35.683,139.769,41.0\n"),
            "jgd2011", "lat,lon", "ellipsoidal");
        var csv = Path.Combine(dir, "d.csv");
        var (exit, env) = Cli.Json("diff", old, @new, "--key", "name", "--out", csv);
        Assert.Equal(0, exit);
        var r = env["result"]!;
        Assert.Equal("jgd2011:jp:9", r["crs"]!.GetValue<string>());
        Assert.Equal("TP", r["heightBasis"]!.GetValue<string>());
        // A and B are matched, D is added and C is removed.
        Assert.Equal([2, 1, 1], new[] { "matched", "added", "removed" }.Select(k => r[k]!.GetValue<int>()));
        var pts = ((JsonArray)r["points"]!).ToDictionary(p => p!["key"]!.GetValue<string>());
        Assert.Equal(-0.05, pts["B"]!["dY"]!.GetValue<double>(), 0.0002);
        Assert.Equal(0.02, pts["B"]!["dH"]!.GetValue<double>(), 0.0002);
        Assert.Equal(0.0, pts["A"]!["dH"]!.GetValue<double>(), 0.0002);
        // The two files declare different height bases (TP and ellipsoidal), which must raise a
        // warning.
        Assert.Contains(((JsonArray)r["warnings"]!).Select(w => w!.GetValue<string>()), w => w.StartsWith("高さの基準が違います"));
        // The output CSV also carries the removed and added points.
        Assert.Equal(5, File.ReadAllLines(csv).Length);   // 見出し＋A・B・C・D

        // 緯度経度で比べても変位は同じ（dX 北・dY 東の m）。しきい値を超えた点だけを出す
        var geo = Cli.Json("diff", old, @new, "--key", "name", "--crs", "jgd2011", "--threshold", "0.03").Env["result"]!;
        Assert.NotNull(geo["deltaNote"]);
        Assert.Equal(0.05, geo["maxHorizontal"]!.GetValue<double>(), 0.0002);
        Assert.Equal("B", Assert.Single((JsonArray)geo["points"]!)!["key"]!.GetValue<string>());
    }

    /// <summary>--key は点名か CSV の列。点名の重複は対応付けずに 1、値のままの比べは同じ系のときだけ</summary>
    [Theory]
    [InlineData("name", "B", "jgd2011:jp:9", null, 0, "ok")]
    [InlineData("tag", "Z", "jgd2011:jp:9", null, 0, "ok")]
    [InlineData("name", "A", "jgd2011:jp:9", null, 1, "invalid_input")]
    [InlineData("name", "B", "jgd2011:jp:9", "--as-is", 0, "ok")]
    [InlineData("name", "B", "jgd2011:jp:8", "--as-is", 2, null)]
    [InlineData("nope", "B", "jgd2011:jp:9", null, 2, null)]
    public void KeysPairThePoints(string key, string name2, string newCrs, string? flag, int exit, string? status)
    {
        var dir = Dir();
        var old = Csv(dir, "old.csv", Old, "jgd2011:jp:9", "north,east", "TP");
        // 2 行目は B の位置から東へ 2 cm
        var @new = Csv(dir, "new.csv", $"name,X,Y,H,tag\nA,-35363.2377,-5992.9196,3.5,t1\n{name2},-35300.0,-5900.02,4.0,t2\n", newCrs, "north,east", "TP");
        // The flag is added only when the row gives one.
        var r = Cli.Json(["diff", old, @new, "--key", key, .. flag is null ? Array.Empty<string>() : [flag]]);
        Assert.Equal(exit, r.Exit);
        // Rows with a null status check only the exit code.
        if (status is null) return;
        Assert.Equal(status, r.Env["status"]!.GetValue<string>());
        if (exit == 1)
            Assert.Equal("A", r.Env["files"]![1]!["duplicates"]![0]!.GetValue<string>());
        else
            Assert.Equal(0.02, r.Env["result"]!["maxHorizontal"]!.GetValue<double>(), 0.0001);
    }
}
