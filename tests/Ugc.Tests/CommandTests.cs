/*
 * Checks each command separately through Cli.Run or Cli.Json, running in-process behind the gate.
 * Each test asserts the exit code and selected fields of the JSON envelope, or fragments of the
 * text output. Tests share no state except files under Cli.Home or their own temporary folders.
 */
using System.Text.Json.Nodes;

namespace Ugc.Tests;

/// <summary>issue 5 のコマンド: 1 つずつ Program.Dispatch から（ゲートの後ろ）</summary>
public class CommandTests
{
    /// <summary>
    /// A missing field fails with a null-reference error rather than an assertion message.
    /// </summary>
    private static double D(JsonNode? n) => n!.GetValue<double>();

    [Fact]
    public void PointConvertsTokyoPlaneToJgd2011Plane()
    {
        // Converts Tokyo-datum plane coordinates to JGD2011 plane coordinates, staying in zone 9.
        var (exit, env) = Cli.Json("point", "-35362.1", "-5998.4", "--from", "tokyo:jp:9", "--to", "jgd2011:jp:9");
        Assert.Equal(0, exit);
        var r = env["results"]![0]!;
        Assert.Equal("jgd2011:jp:9", r["crs"]!.GetValue<string>());
        // 旧日本測地系から JGD2011 へは北西へ 450 m 余り
        Assert.InRange(D(r["movement"]!["horizontal"]), 400, 500);
        // Plane X points north and Y east, so a northwest shift shows as X growing and Y
        // shrinking.
        Assert.True(D(r["x"]) > -35362.1 && D(r["y"]) < -5998.4);
    }

    [Fact]
    public void PointTextAddsHeightsAndPlaneValues()
    {
        // --to takes a comma list. The expected zone-9 values equal Cli.Sima's P1 once the extra
        // digit is included. The input height 40.0 must come back with four decimals.
        var (exit, text) = Cli.Run("point", "35.681236", "139.767125", "40.0", "--from", "jgd2011", "--to", "jgd2024,jgd2011:jp:9");
        Assert.Equal(0, exit);
        Assert.Contains("X -35363.2377  Y -5992.9196（9系）", text);
        Assert.Contains("楕円体高 40.0000", text);
    }

    [Fact]
    public void PointPicksThePos2JgdVersionByDate()
    {
        // --date chooses the pos2jgd version. 2026-08-01 must select version "202605".
        var (exit, env) = Cli.Json("point", "35.681236", "139.767125", "--from", "jgd2024", "--to", "jgd2024d", "--date", "2026-08-01");
        Assert.Equal(0, exit);
        Assert.Equal("202605", env["results"]![0]!["pos2jgd"]!["version"]!.GetValue<string>());
    }

    [Fact]
    public void MeasureDistanceTokyoToOsaka()
    {
        // Points are given as "lat,lon" single arguments. The distance must match to 3 decimal
        // places, and azimuth12 must lie between 255° and 256°.
        var (exit, env) = Cli.Json("measure", "distance", "35.681236,139.767125", "34.702485,135.495951", "--crs", "jgd2011");
        Assert.Equal(0, exit);
        Assert.Equal(403_826.686, D(env["result"]!["geodesicDistance"]), 3);
        Assert.InRange(D(env["result"]!["azimuth12"]), 255, 256);
    }

    [Fact]
    public void MeasureDestinationOnTheGrid()
    {
        // With --grid, distance and azimuth are taken on the plane. Worked example: −35363.2377 +
        // 70.7107 = −35292.5270, and −5992.9196 + 70.7107 = −5922.2089.
        var (exit, text) = Cli.Run("measure", "destination", "-35363.2377,-5992.9196", "--distance", "100", "--azimuth", "45", "--grid", "--crs", "jgd2011:jp:9");
        Assert.Equal(0, exit);
        // 方向角 45° に 100 m: X・Y とも 70.7107 m 進む
        Assert.Contains("X -35292.5270  Y -5922.2089", text);
    }

    [Fact]
    public void GeoidGivesBothModelsAndTheirDifference()
    {
        var (exit, env) = Cli.Json("geoid", "35.681236", "139.767125", "--from", "jgd2011");
        Assert.Equal(0, exit);
        var r = env["result"]!;
        // diff must equal geoid2024 minus geoid2011, so its sign is new model minus old.
        Assert.Equal(D(r["geoid2024"]) - D(r["geoid2011"]), D(r["diff"]), 4);
        Assert.InRange(D(r["geoid2011"]), 30, 45);
    }

    [Fact]
    public void GeoidMaxReadsTheGrid()
    {
        // Takes no point and reads the whole grid; only the ordering of the max and min entries is
        // checked.
        var (exit, env) = Cli.Json("geoid", "max");
        Assert.Equal(0, exit);
        Assert.True(D(env["result"]!["max"]!["diff"]) >= D(env["result"]!["min"]!["diff"]));
    }

    [Fact]
    public void QuakeListAtMaxAndMap()
    {
        // list, at, max and map run in sequence in one test; later calls use event ids listed
        // here.
        var (listExit, list) = Cli.Json("quake", "list");
        Assert.Equal(0, listExit);
        Assert.Contains(list["events"]!.AsArray(), e => e!["id"]!.GetValue<string>() == "jgd2024b:1");

        var (atExit, at) = Cli.Json("quake", "at", "36.70", "137.21", "--from", "jgd2011", "--event", "jgd2024b:1");
        Assert.Equal(0, atExit);
        Assert.True(D(at["result"]!["event"]!["horizontal"]) > 0);

        var (maxExit, max) = Cli.Json("quake", "max", "--event", "jgd2011:7");
        Assert.Equal(0, maxExit);
        Assert.True(D(max["result"]!["max"]!["horizontal"]) > 1);
        // An event id without the ":n" suffix is also accepted by max.
        Assert.Equal(0, Cli.Json("quake", "max", "--event", "jgd2024d").Exit);

        // 埋め込みのヒートマップ（heatmaps/<名前>）を書き出す
        var png = Path.Combine(Cli.Home, "map.png");
        Assert.Equal(0, Cli.Json("quake", "map", "--event", "jgd2024b:1", "--out", png).Exit);
        // Only the first four bytes are checked: 0x89 followed by "PNG", the start of the PNG
        // signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(png)[..4]);
    }

    [Fact]
    public void QuakeNameThatMatchesTwoEventsAsksWhichOne()
    {
        // A name that matches two events exits 3 and returns both as candidates instead of picking
        // one.
        var (exit, env) = Cli.Json("quake", "max", "--event", "能登半島地震");
        Assert.Equal(3, exit);
        Assert.Equal(2, env["candidates"]!.AsArray().Count);
    }

    [Fact]
    public void InspectSummarisesThePoint()
    {
        var (exit, env) = Cli.Json("inspect", "35.681236", "139.767125", "--from", "jgd2011");
        Assert.Equal(0, exit);
        // For the Tokyo Station coordinates, the plane zone must be 9 and the UTM zone 54.
        Assert.Equal(9, env["result"]!["planeRectangular"]!["zone"]!.GetValue<int>());
        Assert.Equal(54, env["result"]!["utm"]!["zone"]!.GetValue<int>());
    }

    [Fact]
    public void InfoListsTheBundledData()
    {
        var (exit, env) = Cli.Json("info");
        Assert.Equal(0, exit);
        // Because Cli.License is built without the gate, info reports the state "NotRequired".
        Assert.Equal("NotRequired", env["license"]!["state"]!.GetValue<string>());
        Assert.Contains(env["data"]!["datasets"]!.AsArray(), d => d!["id"]!.GetValue<string>() == "tky2jgd");
        // Exactly one pos2jgd version may carry default true.
        Assert.Single(env["data"]!["pos2jgdVersions"]!.AsArray(), v => v!["default"]!.GetValue<bool>());
    }

    [Fact]
    public void ListFormatsAndCrsForSima()
    {
        var (exit, formats) = Cli.Json("list", "formats");
        Assert.Equal(0, exit);
        // The dm format must report write false.
        Assert.False(formats["formats"]!.AsArray().First(f => f!["id"]!.GetValue<string>() == "dm")!["write"]!.GetValue<bool>());
        // SIMA に書けるのは平面直角・UTM だけ
        var crs = Cli.Json("list", "crs", "--format", "sima").Env["crs"]!.AsArray();
        // For SIMA, no id may end in ":geographic", and zone 9 must be offered.
        Assert.DoesNotContain(crs, c => c!["id"]!.GetValue<string>().EndsWith(":geographic"));
        Assert.Contains(crs, c => c!["id"]!.GetValue<string>() == "jgd2011:jp:9");
    }

    [Theory]
    [InlineData("geoid")]
    [InlineData("inspect")]
    [InlineData("quake", "at")]
    public void FileFormsRunBehindTheGate(params string[] command)
    {
        // Each theory case gets its own folder. Two points must give summary.points 2, and the
        // output must have 3 lines: a header plus one per point.
        var csv = Path.Combine(Directory.CreateTempSubdirectory("ugc-file-").FullName, "pts.csv");
        File.WriteAllText(csv, "name,lat,lon\nA,35.681236,139.767125\nC,36.70,137.21\n");
        Assert.Equal(0, Cli.Run("acrs", "set", csv, "--crs", "jgd2011", "--axis", "lat,lon", "--height", "none").Exit);
        var output = Path.ChangeExtension(csv, ".out.csv");
        var (exit, env) = Cli.Json([.. command, "--file", csv, "--out", output]);
        Assert.Equal(0, exit);
        Assert.Equal(2, env["summary"]!["points"]!.GetValue<int>());
        Assert.Equal(3, File.ReadAllLines(output).Length);
    }
}
