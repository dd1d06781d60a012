using SolneRel.Core;

namespace Engine.Tests;

public class SmallFileTests
{
    [Fact]
    public void WriteJsonKeepsAFileThatCouldNotBeLoaded()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("smallfile-").FullName, "settings.json");
        Assert.Null(SmallFile.TryReadText(path));
        Assert.Null(SmallFile.WriteJson(path, "{\"a\":1}"));

        // 読み込み前に印を付け、読めずに終わった（印が残った）ファイルは、次の書き込みで横に残す
        File.WriteAllText(path, "{broken");
        SmallFile.MarkUnloadable(path);
        var kept = SmallFile.WriteJson(path, "{\"a\":2}");
        Assert.StartsWith(path + ".corrupt-", kept);
        Assert.Equal("{broken", File.ReadAllText(kept!));
        Assert.Equal("{\"a\":2}", SmallFile.ReadText(path));
        Assert.Null(SmallFile.WriteJson(path, "{\"a\":3}"));
    }
}
