/*
 * Checks the argument rules that the ugc commands rely on. It covers turning CRS text into a
 * CoordRef, matching the --pos2jgd version against an @version in CRS text, and reading the daily
 * count from quota.json. It also checks that usage errors give exit code 2 with a JSON envelope.
 * The quota test overwrites quota.json in the application data directory, so it changes state that
 * lives outside the test.
 */
using System.Text.Json.Nodes;
using GeoConverterJP.Formats;
using GeoConverterJP.Ugc;
using IxbeVo.Desktop;

namespace Ugc.Tests;

/// <summary>コマンドが頼る決まり: 座標系の書き方・1 日の回数・終了コード</summary>
public class RuleTests
{
    [Theory]
    [InlineData("jgd2011:jp:9", Datum.Jgd2011, ZoneKind.Jp, 9)]
    [InlineData("JGD2011:JP9", Datum.Jgd2011, ZoneKind.Jp, 9)]
    [InlineData("jgd2011|jp:9", Datum.Jgd2011, ZoneKind.Jp, 9)]
    [InlineData("jgd2024", Datum.Jgd2024, ZoneKind.Geographic, 0)]
    [InlineData("tokyo:jp:auto", Datum.Tokyo, ZoneKind.JpAuto, 0)]
    [InlineData("jgd2011:utm54", Datum.Jgd2011, ZoneKind.Utm, 54)]
    [InlineData("jgd2024bd:utm:auto", Datum.Jgd2024BD, ZoneKind.UtmAuto, 0)]
    [InlineData("epsg:6677", Datum.Jgd2011, ZoneKind.Jp, 9)]
    [InlineData("jgd2024d@202607:jp:9", Datum.Jgd2024D, ZoneKind.Jp, 9)]
    [InlineData("jgd2024d:jp:9@202607", Datum.Jgd2024D, ZoneKind.Jp, 9)]
    public void CrsTextParses(string text, Datum datum, ZoneKind kind, int number)
    {
        var r = CrsArg.Parse(text);
        Assert.Equal(new CoordRef(datum, new Zone(kind, number)), r);
    }

    /// <summary>
    /// Each text must raise UsageException, never return a CoordRef: an unknown datum, a zone out
    /// of range, an unknown EPSG code, a short version, or @ placed between the zone kind and its
    /// number.
    /// </summary>
    [Theory]
    [InlineData("tokyo:utm:54")]        // 東京測地系の UTM は無い
    [InlineData("jgd2011:jp:20")]
    [InlineData("jgd2012")]
    [InlineData("epsg:1")]
    [InlineData("jgd2011@202607")]      // @ は jgd2024d・jgd2024bd だけ
    [InlineData("jgd2024d@2026")]
    [InlineData("jgd2024d@199901")]     // 同梱されていない版
    [InlineData("jgd2024d:jp@202607:9")]
    public void BadCrsTextIsAUsageError(string text) =>
        Assert.Throws<UsageException>(() => CrsArg.Parse(text));

    [Fact]
    public void Pos2JgdVersionsMustAgree()
    {
        // With --pos2jgd 202607, the same version in the CRS text is returned, and a different one
        // (202604) is a usage error.
        var a = UgcArgs.Parse(["--pos2jgd", "202607"]);
        Assert.Equal("202607", CrsArg.Pos2JgdSelection(a, "jgd2024d@202607:jp:9"));
        Assert.Throws<UsageException>(() => CrsArg.Pos2JgdSelection(a, "jgd2024d@202604"));
    }

    /// <summary>
    /// Count is a JsonNode so the test can store values a real run would not write, such as -5.
    /// </summary>
    private static void WriteQuota(string date, JsonNode count) =>
        File.WriteAllText(Path.Combine(IxbeVoDesktop.AppDataDirectory, "quota.json"),
            new JsonObject { ["date"] = date, ["count"] = count }.ToJsonString());

    [Fact]
    public void QuotaCountsOnlyTodayInJapanTime()
    {
        _ = Cli.License;
        // The date is taken at UTC+9, so the written string names the same Japan-time day that
        // Quota.Used compares against.
        var today = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9));
        WriteQuota(today.ToString("yyyy-MM-dd"), 40);
        Assert.Equal(40, Quota.Used());
        // 前の日の記録は 0 から（日本時間 0 時に戻る）
        WriteQuota(today.AddDays(-1).ToString("yyyy-MM-dd"), 64);
        Assert.Equal(0, Quota.Used());
        // A negative stored count reads back as 0, not as -5.
        WriteQuota(today.ToString("yyyy-MM-dd"), -5);
        Assert.Equal(0, Quota.Used());
    }

    [Fact]
    public void UsageErrorsReturnTwoWithOneEnvelope()
    {
        // point with --to but no --from must fail as a usage error: both the process exit and the
        // envelope's "exit" are 2, and the message names --from.
        var (exit, env) = Cli.Json("point", "35.68", "139.76", "--to", "jgd2024");
        Assert.Equal(2, exit);
        Assert.Equal(2, env["exit"]!.GetValue<int>());
        Assert.Contains("--from", env["error"]!.GetValue<string>());
        // geoid given --from and --to is also a usage error, and an unknown option throws while
        // parsing.
        Assert.Equal(2, Cli.Json("geoid", "35.68", "139.76", "--from", "jgd2011", "--to", "jgd2024").Exit);
        Assert.Throws<UsageException>(() => UgcArgs.Parse(["point", "--bogus"]));
    }
}
