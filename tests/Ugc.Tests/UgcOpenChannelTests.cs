/*
 * Checks the -open handoff between the ugc command and a running GUI. The GUI is a pipe server
 * started for a fake executable path. The first test points UGC_GUI at that path, runs quake map
 * through UgcOpen, and confirms that the server receives the handoff path the command reports. It
 * then checks the written JSON. The second test sends paths straight through TrySend and checks
 * that only a real handoff file is accepted and passed to the callback. UGC_GUI is process-wide,
 * so it is restored in finally.
 */
using System.Text.Json.Nodes;
using GeoConverterJP.Services;
using GeoConverterJP.Ugc;

namespace Ugc.Tests;

/// <summary>ugc -open の受け渡し: 結果を handoff ファイルに書き、動いている画面の受け口（名前付きパイプ）へパスを渡す。</summary>
public class UgcOpenChannelTests
{
    /// <summary>画面の実行ファイルの代わり（パイプ名はこのパスから決まる）</summary>
    private static string FakeGui()
    {
        // A new temp subdirectory per call gives each test its own path, and so its own pipe name.
        var gui = Path.Combine(Directory.CreateTempSubdirectory("ugc-gui-").FullName, "GeoConverterJP");
        File.WriteAllText(gui, "");
        return gui;
    }

    // 仕事: ugc quake map --event jgd2011:7 -open が、動いている画面へ handoff を渡す
    [Fact]
    public void Open_writes_handoff_and_passes_it_to_running_gui()
    {
        var gui = FakeGui();
        // The callback runs on the server's thread; the TaskCompletionSource hands its path back
        // to the test, and TrySetResult ignores any second call.
        var got = new TaskCompletionSource<string>();
        Assert.True(UgcOpenChannel.StartServer(gui, p => got.TrySetResult(p)));
        var before = Environment.GetEnvironmentVariable("UGC_GUI");
        Environment.SetEnvironmentVariable("UGC_GUI", gui);
        try
        {
            int code;
            JsonObject r;
            // Console output is thrown away; only the returned code, the JSON and the handoff file
            // are checked.
            using (UgcConsole.Redirect(TextWriter.Null))
                (code, r) = UgcOpen.Run(["quake", "map", "--event", "jgd2011:7"], Cli.License);
            Assert.Equal(0, code);
            Assert.True(r["opened"]!.GetValue<bool>());
            // Waits at most five seconds so a lost message fails the test instead of hanging it.
            Assert.True(got.Task.Wait(5000));
            var path = got.Task.Result;
            Assert.Equal(r["handoff"]!.GetValue<string>(), path);
            var o = JsonNode.Parse(File.ReadAllText(path))!;
            File.Delete(path);
            Assert.Equal(1, o["open"]!["version"]!.GetValue<int>());
            Assert.Equal("quake_map", o["open"]!["command"]!.GetValue<string>());
            Assert.Equal("datum_jgd2011_yn7.png", o["result"]!["image"]!.GetValue<string>());
        }
        finally { Environment.SetEnvironmentVariable("UGC_GUI", before); }
    }

    // 受け口は handoff ファイルでないパス（利用者のファイル・無いファイル）を ng で断り、開かない
    [Fact]
    public void Server_refuses_paths_that_are_not_handoff_files()
    {
        var gui = FakeGui();
        var opened = new List<string?>();
        Assert.True(UgcOpenChannel.StartServer(gui, p => { lock (opened) opened.Add(p); }));
        // An ordinary JSON file beside the fake GUI must be refused.
        var own = Path.Combine(Path.GetDirectoryName(gui)!, "a.json");
        File.WriteAllText(own, "{}");
        Assert.False(UgcOpenChannel.TrySend(gui, own));
        // A handoff-style name in the temp directory is refused when no such file exists.
        Assert.False(UgcOpenChannel.TrySend(gui, Path.Combine(Path.GetTempPath(), "ugc-open-0123456789abcdef.json")));
        var handoff = UgcOpen.WriteHandoff(new JsonObject());
        Assert.True(UgcOpenChannel.TrySend(gui, handoff));
        File.Delete(handoff);
        // Gives the callback time to run before checking that only the real handoff reached it;
        // the lock guards against that thread.
        Thread.Sleep(200);
        lock (opened) Assert.Equal(new[] { handoff }, opened);
        // A refused file is left in place.
        Assert.True(File.Exists(own));
    }
}
