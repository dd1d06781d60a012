/*
 * Starts ugc as a child process with a fresh HOME, so program start enables the gate and finds no
 * license record. The tests check the daily count kept in quota.json, the exit 4 refusal for file
 * forms, and the exit 2 refusals of unknown options before any command runs.
 */
using System.Text.Json.Nodes;

namespace Ugc.Tests;

/// <summary>
/// ゲートの前: ugc を別のプロセスで起動する（Init が LicenseGate.Enable を呼び、ライセンスの記録が無いので未登録）。
/// </summary>
public class GateTests
{
    [Fact]
    public void The65thPointOfTheDayNeedsALicence()
    {
        var home = Cli.NewHome();
        var dir = Path.Combine(home, ".local", "share", "GeoConverterJP");
        Directory.CreateDirectory(dir);
        // The date is taken in UTC+9 to match the date key in quota.json.
        var today = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd");
        // Seeded with count 63, so the next counted call is the 64th. It succeeds with remaining 0
        // and the file then shows 64; the call after that is refused.
        File.WriteAllText(Path.Combine(dir, "quota.json"), $"{{\"date\":\"{today}\",\"count\":63}}");
        string[] point = ["point", "35.681236", "139.767125", "--from", "jgd2011", "--to", "jgd2011:jp:9", "--json"];

        var first = Cli.Process(home, point);
        Assert.Equal(0, first.Exit);
        Assert.Equal(0, JsonNode.Parse(first.Out)!["quota"]!["remaining"]!.GetValue<int>());
        Assert.Contains("\"count\":64", File.ReadAllText(Path.Combine(dir, "quota.json")));

        var second = Cli.Process(home, point);
        Assert.Equal(4, second.Exit);
        var env = JsonNode.Parse(second.Out)!;
        Assert.Equal("license_required", env["status"]!.GetValue<string>());
        // The refused call leaves used at 64; it is not counted.
        Assert.Equal(64, env["quota"]!["used"]!.GetValue<int>());
        // 数えないコマンドはそのまま
        Assert.Equal(0, Cli.Process(home, "quake", "list").Exit);
    }

    [Theory]
    [InlineData("geoid")]
    [InlineData("inspect")]
    [InlineData("quake", "at")]
    public void FileFormsNeedALicence(params string[] command)
    {
        var home = Cli.NewHome();
        var csv = Path.Combine(home, "pts.csv");
        File.WriteAllText(csv, "name,lat,lon\nA,35.681236,139.767125\n");
        // Passing --file without a license exits 4 and prints the lock mark on stderr.
        var r = Cli.Process(home, [.. command, "--file", csv, "--from", "jgd2011"]);
        Assert.Equal(4, r.Exit);
        Assert.Contains("🔒", r.Err);
    }

    [Fact]
    public void StartRefusesWhatItCannotRun()
    {
        var home = Cli.NewHome();
        // An unknown option with --json still exits 2 and prints a JSON envelope whose exit field
        // is also 2.
        var unknown = Cli.Process(home, "point", "35.68", "139.76", "--bogus", "--json");
        Assert.Equal(2, unknown.Exit);
        Assert.Equal(2, JsonNode.Parse(unknown.Out)!["exit"]!.GetValue<int>());
        // "-open" is refused both as the first argument and after an acrs set command.
        Assert.Equal(2, Cli.Process(home, "-open", "mcp").Exit);
        Assert.Equal(2, Cli.Process(home, "acrs", "set", "a.sim", "--crs", "jgd2011:jp:9", "-open").Exit);
        var help = Cli.Process(home, "quake", "--help");
        Assert.Equal(0, help.Exit);
        // Help exits 0, and its stdout starts with the first quake usage line.
        Assert.StartsWith("ugc quake list", help.Out);
    }
}
