/*
 * Runs the acrs subcommands through the Cli helper on SIMA files in temp folders, checking exit
 * codes and JSON envelopes. SetThenShow covers writing a sidecar and refusing to replace one.
 * AuditThenApply audits a glob, writes an answers file, and applies it. It then checks which files
 * were written, skipped or backed up.
 */
using System.Text.Json.Nodes;

namespace Ugc.Tests;

/// <summary>acrs show・set・audit・apply</summary>
public class AcrsTests
{
    [Fact]
    public void SetThenShow()
    {
        var dir = Directory.CreateTempSubdirectory("ugc-acrs-").FullName;
        var sim = Path.Combine(dir, "a.sim");
        File.WriteAllText(sim, Cli.Sima);
        // jgd2011:jp:9 is expected to appear as EPSG 6677 in the written sidecar.
        Assert.Equal(0, Cli.Run("acrs", "set", sim, "--crs", "jgd2011:jp:9", "--height", "TP").Exit);
        // 既にあれば --overwrite が要る
        Assert.Equal(1, Cli.Run("acrs", "set", sim, "--crs", "jgd2011:jp:8").Exit);
        var (exit, env) = Cli.Json("acrs", "show", sim);
        Assert.Equal(0, exit);
        Assert.Equal("jgd2011:jp:9", env["crs"]!.GetValue<string>());
        Assert.Equal(6677, env["acrs"]!["crs"]!["epsg"]!.GetValue<int>());
    }

    /// <summary>audit → apply: 回答した項目だけ書く・控えを残す・audit のあとで変わったファイルは書かない</summary>
    [Fact]
    public void AuditThenApply()
    {
        var dir = Directory.CreateTempSubdirectory("ugc-acrs-").FullName;
        foreach (var n in new[] { "a", "b", "c" }) File.WriteAllText(Path.Combine(dir, n + ".sim"), Cli.Sima);
        Assert.Equal(0, Cli.Run("acrs", "set", Path.Combine(dir, "c.sim"), "--crs", "jgd2011:jp:9").Exit);
        var report = Path.Combine(dir, "audit.json");
        var (exit, env) = Cli.Json("acrs", "audit", Path.Combine(dir, "*.sim"), "--report", report);
        // audit exits with 3 and counts all three files as missing, including c.sim, which has a
        // reference but no height datum.
        Assert.Equal(3, exit);
        Assert.Equal(3, env["summary"]!["missing"]!.GetValue<int>());
        var answers = Path.Combine(dir, "answers.json");
        // The default gives every file a reference and a TP height. The entry for c.sim adds only
        // a height datum, so its existing reference is kept.
        File.WriteAllText(answers, new JsonObject
        {
            ["default"] = new JsonObject { ["crs"] = "jgd2011:jp:9", ["height.datum"] = "TP" },
            ["files"] = new JsonArray(new JsonObject { ["file"] = Path.Combine(dir, "c.sim"), ["height.datum"] = "TP" }),
        }.ToJsonString());
        // dry-run は書かない
        Assert.Equal(0, Cli.Json("acrs", "apply", report, "--answers", answers, "--dry-run").Exit);
        Assert.False(File.Exists(Path.Combine(dir, "a.sim.acrs")));
        // b は audit のあとで変わったので飛ばす（一部だけ書いた: 5）
        File.AppendAllText(Path.Combine(dir, "b.sim"), "A99,\n");
        var (applied, result) = Cli.Json("acrs", "apply", report, "--answers", answers);
        // Two files are written, a and c, while b gets no sidecar.
        Assert.Equal(5, applied);
        Assert.Equal(2, result["summary"]!["written"]!.GetValue<int>());
        Assert.False(File.Exists(Path.Combine(dir, "b.sim.acrs")));
        Assert.Equal("jgd2011:jp:9", Cli.Json("acrs", "show", Path.Combine(dir, "a.sim")).Env["crs"]!.GetValue<string>());
        // c は控えを残し、座標系は元のまま高さだけ足す
        Assert.True(File.Exists(Path.Combine(dir, "c.sim.acrs.bak")));
        var c = Cli.Json("acrs", "show", Path.Combine(dir, "c.sim")).Env;
        Assert.Equal("jgd2011:jp:9", c["crs"]!.GetValue<string>());
        Assert.Equal("TP", c["acrs"]!["height"]!["datum"]!.GetValue<string>());
        // check passes on a.sim once its sidecar has been written.
        Assert.Equal(0, Cli.Run("check", Path.Combine(dir, "a.sim")).Exit);
    }
}
