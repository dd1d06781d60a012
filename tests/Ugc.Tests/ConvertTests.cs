/*
 * Checks convert and check in-process on CSV and SIMA files in fresh temporary folders, with .acrs
 * sidecars written by acrs set. The tests cover * and ** patterns, per-file and merged outputs,
 * skipping existing outputs, dry-run naming that avoids collisions, the precedence of CRS sources,
 * and reports of missing parameters. The last test starts ugc as a child process and shows that
 * writing is refused with exit 4 when there is no license record, while --dry-run still runs.
 */
using System.Text.Json.Nodes;

namespace Ugc.Tests;

/// <summary>convert・check（ゲートの後ろ: Cli.License は NotRequired）</summary>
public class ConvertTests
{
    /// <summary>
    /// Two zone-9 points in north/east order with heights. A equals Cli.Sima's P1 to 4 decimals.
    /// </summary>
    private const string Csv = "name,X,Y,H\nA,-35363.2377,-5992.9196,3.5\nB,-35300.0,-5900.0,4.0\n";
    /// <summary>
    /// Cli.Sima followed by a parcel section header with no parcel rows.
    /// </summary>
    private const string Sima = Cli.Sima + "Z00,区画ﾃﾞｰﾀ,\n";

    /// <summary>一時フォルダにファイルを作る（パス → 中身）。フォルダを返す</summary>
    private static string Files(params (string Path, string Text)[] files)
    {
        // Every call makes its own folder, so outputs from one test never meet another.
        var dir = Directory.CreateTempSubdirectory("ugc-convert-").FullName;
        foreach (var (p, t) in files)
        {
            var full = Path.Combine(dir, p);
            // Creates subfolders for nested names such as "sub/deep/p.sim".
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, t);
        }
        return dir;
    }

    /// <summary>CSV の隣の .acrs を ugc acrs set で書く</summary>
    private static void Acrs(string file, string crs = "jgd2011:jp:9") =>
        Assert.Equal(0, Cli.Run("acrs", "set", file, "--crs", crs, "--axis", "north,east", "--height", "TP").Exit);

    [Fact]
    public void ConvertWritesTheOutputAndItsAcrs()
    {
        var dir = Files(("pts.csv", Csv));
        Acrs(Path.Combine(dir, "pts.csv"));
        // The pattern is passed as one argument with no shell, so ugc itself expands "*.csv".
        var (exit, env) = Cli.Json("convert", Path.Combine(dir, "*.csv"), "--to", "geojson", "--crs", "wgs84");
        Assert.Equal(0, exit);
        var f = env["files"]![0]!;
        Assert.Equal("ok", f["status"]!.GetValue<string>());
        // The output lands beside the input with the extension replaced, and it gets its own .acrs
        // sidecar.
        Assert.Equal(Path.Combine(dir, "pts.geojson"), f["output"]!.GetValue<string>());
        Assert.Contains("\"Point\"", File.ReadAllText(Path.Combine(dir, "pts.geojson")));
        Assert.True(File.Exists(Path.Combine(dir, "pts.geojson.acrs")));

        // 2 回目は既にある出力を飛ばし（失敗 1）、--overwrite なら書く
        Assert.Equal(1, Cli.Json("convert", Path.Combine(dir, "*.csv"), "--to", "geojson", "--crs", "wgs84").Exit);
        Assert.Equal(0, Cli.Json("convert", Path.Combine(dir, "*.csv"), "--to", "geojson", "--crs", "wgs84", "--overwrite").Exit);
    }

    [Fact]
    public void MergeWritesOneFileFromEveryInput()
    {
        var dir = Files(("a.csv", Csv), ("b.csv", Csv));
        Acrs(Path.Combine(dir, "a.csv"));
        Acrs(Path.Combine(dir, "b.csv"));
        var merged = Path.Combine(dir, "all.kml");
        // --merge writes a single file: 2 inputs × 2 points = 4 features, and no per-file a.kml is
        // created.
        var (exit, env) = Cli.Json("convert", Path.Combine(dir, "*.csv"), "--merge", merged, "--crs", "wgs84");
        Assert.Equal(0, exit);
        Assert.Equal(4, env["merge"]!["features"]!.GetValue<int>());
        // Splitting on "<Placemark" gives one more piece than there are placemarks, hence the −1.
        Assert.Equal(4, File.ReadAllText(merged).Split("<Placemark").Length - 1);
        Assert.False(File.Exists(Path.Combine(dir, "a.kml")));
    }

    /// <summary>出力名は書く前に決める（同じ名前は元の拡張子・フォルダ名で分ける）</summary>
    [Theory]
    [InlineData("a.csv", "a.sim", "a_csv.geojson", "a_sim.geojson")]
    [InlineData("x/a.csv", "y/a.csv", "x_a_csv.geojson", "y_a_csv.geojson")]
    public void PlannedNamesDoNotCollide(string first, string second, string out1, string out2)
    {
        // Names ending in .sim get SIMA text; all others get Csv.
        var dir = Files((first, first.EndsWith(".sim") ? Sima : Csv), (second, second.EndsWith(".sim") ? Sima : Csv));
        Acrs(Path.Combine(dir, first));
        Acrs(Path.Combine(dir, second));
        var outDir = Path.Combine(dir, "out");
        // "**" must reach both files, including those in x/ and y/. --dry-run reports
        // plannedOutput without creating the out folder. Names are sorted so file order does not
        // matter. Example: a.csv and a.sim would both map to a.geojson, so each name takes its
        // source extension.
        var (exit, env) = Cli.Json("convert", Path.Combine(dir, "**"), "--to", "geojson", "--crs", "wgs84", "--out", outDir, "--dry-run");
        Assert.Equal(0, exit);
        var planned = ((JsonArray)env["files"]!).Select(f => Path.GetFileName(f!["plannedOutput"]!.GetValue<string>())).Order().ToList();
        Assert.Equal(new[] { out1, out2 }, planned);
        Assert.False(Directory.Exists(outDir));
    }

    /// <summary>補足ファイルの順: 隣の .acrs → --in-acrs → --from（後ほど優先）</summary>
    [Theory]
    [InlineData(false, false, "jgd2011:jp:9")]
    [InlineData(true, false, "jgd2011:jp:8")]
    [InlineData(true, true, "jgd2011:jp:7")]
    public void SidecarsApplyInOrder(bool inAcrs, bool from, string expected)
    {
        // pts.csv's own sidecar says zone 9 and other.csv's says zone 8. --in-acrs borrows zone 8,
        // and --from gives zone 7. The expected inputCrs follows the order in the summary.
        var dir = Files(("pts.csv", Csv), ("other.csv", Csv));
        Acrs(Path.Combine(dir, "pts.csv"));
        Acrs(Path.Combine(dir, "other.csv"), "jgd2011:jp:8");
        var args = new List<string> { "check", Path.Combine(dir, "pts.csv") };
        if (inAcrs) args.AddRange(["--in-acrs", Path.Combine(dir, "other.csv.acrs")]);
        if (from) args.AddRange(["--from", "jgd2011:jp:7"]);
        // The list is spread into an array to fill the params argument.
        var (exit, env) = Cli.Json([.. args]);
        Assert.Equal(0, exit);
        Assert.Equal(expected, env["files"]![0]!["inputCrs"]!.GetValue<string>());
    }

    [Fact]
    public void CheckListsWhatIsMissingAndFindsFilesUnderDoubleStar()
    {
        // p.sim has no sidecar, so check must report it as missing parameters; q.csv has one.
        var dir = Files(("sub/deep/p.sim", Sima), ("sub/q.csv", Csv));
        Acrs(Path.Combine(dir, "sub", "q.csv"));
        var (exit, env) = Cli.Json("check", Path.Combine(dir, "**", "*.*"));
        Assert.Equal(3, exit);   // 足りない情報があった
        var files = (JsonArray)env["files"]!;
        Assert.Equal(2, files.Count);   // .acrs は入力に入らない
        var sim = files.Single(f => f!["file"]!.GetValue<string>().EndsWith("p.sim"))!;
        Assert.Equal("missing_parameters", sim["status"]!.GetValue<string>());
        var ids = ((JsonArray)sim["missing"]!).Select(m => m!["id"]!.GetValue<string>()).ToList();
        Assert.Contains("crs.datum", ids);
        Assert.Contains("height.datum", ids);
        // The hint starts with a ready-to-run acrs set command line.
        Assert.StartsWith("ugc acrs set", sim["hint"]!.GetValue<string>());
    }

    /// <summary>プログラムの始めから（ライセンスの記録なし）: 書き出しは 4、--dry-run は通る</summary>
    [Fact]
    public void WritingNeedsTheLicenceFromTheProgramsStart()
    {
        var dir = Files(("pts.csv", Csv));
        Acrs(Path.Combine(dir, "pts.csv"));
        // A home with no license or quota records; the sidecar was still written in-process.
        var home = Cli.NewHome();
        var pattern = Path.Combine(dir, "*.csv");
        // Both the convert form and the form without a command word must stop with exit 4.
        Assert.Equal(4, Cli.Process(home, "convert", pattern, "--to", "kml", "--crs", "wgs84").Exit);
        Assert.Equal(4, Cli.Process(home, pattern, "kml", dir, "--crs", "wgs84").Exit);
        Assert.Equal(0, Cli.Process(home, "convert", pattern, "--to", "kml", "--crs", "wgs84", "--dry-run").Exit);
        // None of the three runs may have written pts.kml, including the dry run.
        Assert.False(File.Exists(Path.Combine(dir, "pts.kml")));
    }
}
