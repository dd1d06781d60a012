/*
 * Checks geometry area and length in-process, on a SIMA lot built from text and on GeoJSON files
 * with sidecars. The lot is a 100 m parcel square with a 20 m square parcel inside it. The inner
 * parcel's name decides whether it becomes a hole. Areas are checked on the plane, on GRS80 and
 * per feature. Invalid shapes, and the exit 4 refusal from a fresh child process, are covered too.
 */
using System.Text.Json.Nodes;

namespace Ugc.Tests;

/// <summary>geometry（ゲートの後ろ: Cli.License は NotRequired）</summary>
public class GeometryTests
{
    /// <summary>9系の 100 m 四方の区画と、その中の 20 m 四方（点 5〜8）。holeName の区画で点 5〜8 を囲む</summary>
    private static string Lot(string holeName) =>
        "G00,01,test,\nZ00,座標ﾃﾞｰﾀ,\nA00,\n" +
        "A01,1,P1,-35000.000,-6000.000,\nA01,2,P2,-35000.000,-5900.000,\nA01,3,P3,-34900.000,-5900.000,\nA01,4,P4,-34900.000,-6000.000,\n" +
        "A01,5,H1,-34960.000,-5960.000,\nA01,6,H2,-34960.000,-5940.000,\nA01,7,H3,-34940.000,-5940.000,\nA01,8,H4,-34940.000,-5960.000,\nA99,\n" +
        "Z00,区画ﾃﾞｰﾀ,\nD00,1,区画A,1,\nB01,1,P1,\nB01,2,P2,\nB01,3,P3,\nB01,4,P4,\nD99,\n" +
        $"D00,2,{holeName},1,\nB01,5,H1,\nB01,6,H2,\nB01,7,H3,\nB01,8,H4,\nD99,\n";

    /// <summary>一時フォルダにファイルを書き、隣に .acrs を置く</summary>
    private static string File1(string name, string text, params string[] acrs) =>
        Cli.WriteWithAcrs(Path.Combine(Directory.CreateTempSubdirectory("ugc-geometry-").FullName, name), text, acrs);

    /// <summary>
    /// SIMA lot with a zone-9, TP sidecar.
    /// </summary>
    private static string Sim(string holeName) => File1("lot.sim", Lot(holeName), "--crs", "jgd2011:jp:9", "--height", "TP");

    /// <summary>
    /// Wraps the features in a FeatureCollection with a WGS84 sidecar and no height.
    /// </summary>
    private static string GeoJson(string features) =>
        File1("g.geojson", "{\"type\":\"FeatureCollection\",\"features\":[" + features + "]}", "--crs", "wgs84", "--height", "none");

    [Fact]
    public void AreaOfAParcelWithAHoleOnThePlaneAndTheEllipsoid()
    {
        // The hole name matches parcel 区画A, so the inner square is cut out of it.
        var sim = Sim("区画A(穴1)");
        // The out folder does not exist beforehand.
        var csv = Path.Combine(Path.GetDirectoryName(sim)!, "out", "area.csv");
        var (exit, env) = Cli.Json("geometry", "area", sim, "--per-feature", "--out", csv);
        Assert.Equal(0, exit);
        var f = env["files"]![0]!;
        Assert.Equal(9600.0, f["area"]!.GetValue<double>());   // 100×100 − 20×20（平面直角のまま）
        Assert.Equal(1, f["features"]![0]!["holes"]!.GetValue<int>());
        // The CSV has a header plus one row, because the hole belongs to the single parcel.
        Assert.Equal(2, File.ReadAllLines(csv).Length);

        // 楕円体面上は縮尺係数（約 0.9999）の 2 乗の分だけ大きい
        var geo = Cli.Json("geometry", "area", sim, "--method", "geodesic").Env["files"]![0]!;
        Assert.Equal("GRS80", geo["ellipsoid"]!.GetValue<string>());
        // A scale factor between 0.99988 and 0.99992 gives bounds 9600/0.99992² ≈ 9601.54 to
        // 9600/0.99988² ≈ 9602.30.
        Assert.InRange(geo["area"]!.GetValue<double>(), 9600 / 0.99992 / 0.99992, 9600 / 0.99988 / 0.99988);
    }

    /// <summary>WGS84 の緯度経度 0.002° 四方から 0.001° 四方を抜いた面。楕円体面上の面積は緯線・経線で囲む四角の式どおり</summary>
    [Fact]
    public void GeodesicAreaOfLatLonPolygonAndLengthOfALine()
    {
        // An outer 0.002° square minus an inner 0.001° square, plus a LineString that has no area.
        var g = GeoJson(
            "{\"type\":\"Feature\",\"properties\":{\"name\":\"P1\"},\"geometry\":{\"type\":\"Polygon\",\"coordinates\":[" +
            "[[139.760,35.680],[139.762,35.680],[139.762,35.682],[139.760,35.682],[139.760,35.680]]," +
            "[[139.7605,35.6805],[139.7605,35.6815],[139.7615,35.6815],[139.7615,35.6805],[139.7605,35.6805]]]}}," +
            "{\"type\":\"Feature\",\"properties\":{\"name\":\"L1\"},\"geometry\":{\"type\":\"LineString\",\"coordinates\":[[139.760,35.680],[139.765,35.680]]}}");
        var area = Cli.Json("geometry", "area", g, "--method", "geodesic");
        Assert.Equal(0, area.Exit);
        Assert.Equal(30132.222, area.Env["summary"]!["area"]!.GetValue<double>(), 0.002);
        var plane = Cli.Json("geometry", "area", g).Env["files"]![0]!;
        Assert.Equal(9, plane["zone"]!.GetValue<int>());
        // Without --method, the area is taken on the plane. Zone 9 is picked, and the plane area
        // must be about 0.9998 × the geodesic area, within 0.1 m².
        Assert.Equal(30132.222 * 0.9998, plane["area"]!.GetValue<double>(), 0.1);

        // 線だけが length に入る（0.005° 東へ: N·cosφ·Δλ ≈ 452.6 m）
        var (exit, text) = Cli.Run("geometry", "length", g, "--method", "geodesic", "--per-feature");
        Assert.Equal(0, exit);
        // The text line for L1 is prefixed with 2, and the length must start 452.
        Assert.Contains("2 L1: 452.", text);
    }

    /// <summary>SIMA の「名前(穴n)」は同じ名前の区画の穴。持ち主が無ければふつうの区画</summary>
    [Theory]
    [InlineData("区画A(穴1)", 9600.0, 1)]
    [InlineData("区画B(穴1)", 10400.0, 2)]
    [InlineData("区画A穴1", 10400.0, 2)]
    public void SimaHoleRowsGoToTheirParcel(string holeName, double area, int count)
    {
        // 区画A(穴1) becomes a hole of A: 10000 − 400 = 9600 m² with 1 feature. 区画B(穴1) has no parcel
        // B to belong to, and 区画A穴1 lacks the parentheses. Both of those stay separate parcels:
        // 10000 + 400 = 10400 m² with 2 features.
        var env = Cli.Json("geometry", "area", Sim(holeName)).Env;
        Assert.Equal(area, env["summary"]!["area"]!.GetValue<double>());
        Assert.Equal(count, env["summary"]!["features"]!.GetValue<int>());
    }

    [Theory]
    [InlineData("[[139.760,35.680],[139.762,35.682],[139.762,35.680],[139.760,35.682],[139.760,35.680]]", 1, "invalid_input", "外周が自己交差しています")]
    [InlineData("[[139.760,35.680],[139.762,35.680],[139.760,35.680]]", 1, "invalid_input", "外周の点が 3 つ未満です")]
    [InlineData(null, 3, "missing_parameters", null)]
    public void ShapesThatAreNoAreaAreRefused(string? ring, int exit, string status, string? reason)
    {
        // The first ring crosses itself. The second has 3 positions, but the last repeats the
        // first, leaving 2 distinct points. A null ring gives a Point, which has no area and
        // yields missing_parameters with exit 3.
        var geometry = ring is null ? "{\"type\":\"Point\",\"coordinates\":[139.767125,35.681236]}"
            : "{\"type\":\"Polygon\",\"coordinates\":[" + ring + "]}";
        var r = Cli.Json("geometry", "area", GeoJson("{\"type\":\"Feature\",\"properties\":{\"name\":\"X\"},\"geometry\":" + geometry + "}"));
        Assert.Equal(exit, r.Exit);
        var f = r.Env["files"]![0]!;
        Assert.Equal(status, f["status"]!.GetValue<string>());
        // The reason is checked only for the invalid_input rows.
        if (reason is not null) Assert.Equal(reason, f["invalid"]![0]!["reason"]!.GetValue<string>());
    }

    /// <summary>プログラムの始めから（ライセンスの記録なし）: geometry も diff も 4</summary>
    [Fact]
    public void GeometryAndDiffNeedTheLicenceFromTheProgramsStart()
    {
        var sim = Sim("区画A(穴1)");
        var home = Cli.NewHome();
        // geometry with --json reports license_required in the envelope; diff without --json shows
        // the lock mark on stderr.
        var geometry = Cli.Process(home, "geometry", "area", sim, "--json");
        Assert.Equal(4, geometry.Exit);
        Assert.Equal("license_required", JsonNode.Parse(geometry.Out)!["status"]!.GetValue<string>());
        var diff = Cli.Process(home, "diff", sim, sim, "--key", "name");
        Assert.Equal(4, diff.Exit);
        Assert.Contains("🔒", diff.Err);
    }
}
