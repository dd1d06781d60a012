/*
 * Runs ugc commands for the tests in one of two ways. The first is in-process through
 * Program.Dispatch, with a LicenseManager built after the app folder is configured under a
 * temporary Home, capturing what UgcConsole writes. The second starts ugc.dll as a separate dotnet
 * process with its own HOME, so the checks made at program start can be exercised. Json builds on
 * Run by appending --json and parsing the captured text as one object. WriteWithAcrs also uses
 * Run, so every sidecar a test relies on is written by the CLI itself.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using GeoConverterJP.Services;
using GeoConverterJP.Ugc;
using IxbeVo.Desktop;

// UgcConsole・Quota・LicenseGate は静的な状態なので、試験は 1 本ずつ走らせる
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ugc.Tests;

/// <summary>
/// 試験の共通の入口。書き込み先（quota.json・ログ・キャッシュ）は一時フォルダ。
/// ゲートを有効にしない LicenseManager（NotRequired）で Program.Dispatch を呼ぶ（ゲートの後ろ）。
/// ゲートの前（ライセンス・回数の拒否）は、ugc を別のプロセスで起動して確かめる。
/// </summary>
internal static class Cli
{
    /// <summary>
    /// One temporary folder for the whole test run, created when the type is first used. Nothing
    /// here deletes it.
    /// </summary>
    public static readonly string Home = Directory.CreateTempSubdirectory("ugc-tests-").FullName;
    public static readonly LicenseManager License;

    /// <summary>9 系の 1 点の SIMA</summary>
    public const string Sima = "G00,01,test,\nZ00,座標ﾃﾞｰﾀ,\nA00,\nA01,1,P1,-35363.237,-5992.919,3.500,\nA99,\n";

    static Cli()
    {
        // Configure runs before the LicenseManager is constructed, so in-process runs keep their
        // app data under Home/app rather than the user's own profile.
        IxbeVoDesktop.Configure(Path.Combine(Home, "app"), null);
        License = new LicenseManager();
    }

    /// <summary>Program.Dispatch で 1 つのコマンドを実行し、UgcConsole.Out に出た文を返す</summary>
    public static (int Exit, string Out) Run(params string[] args)
    {
        var sw = new StringWriter();
        int exit;
        // The redirect is disposed before sw is read, so everything Dispatch wrote is in the
        // returned text. The exit code is returned as-is and not asserted here.
        using (UgcConsole.Redirect(sw)) exit = Program.Dispatch(UgcArgs.Parse(args), License);
        return (exit, sw.ToString());
    }

    /// <summary>--json を付けて実行し、封筒を読む</summary>
    public static (int Exit, JsonObject Env) Json(params string[] args)
    {
        // --json is appended after the caller's arguments. The captured text must be exactly one
        // JSON object, otherwise Parse or the cast throws and the test fails.
        var (exit, text) = Run([.. args, "--json"]);
        return (exit, (JsonObject)JsonNode.Parse(text)!);
    }

    /// <summary>ファイルを書き、隣に .acrs を ugc acrs set で置く。パスを返す</summary>
    public static string WriteWithAcrs(string path, string text, params string[] acrs)
    {
        File.WriteAllText(path, text);
        // A failed acrs set fails the calling test at once, before the file is used as input.
        Assert.Equal(0, Run(["acrs", "set", path, .. acrs]).Exit);
        return path;
    }

    /// <summary>別のプロセスの HOME（ライセンス・回数の記録なし）</summary>
    public static string NewHome() => Directory.CreateTempSubdirectory("ugc-home-").FullName;

    /// <summary>ugc を別のプロセスで起動する（HOME は毎回新しい一時フォルダ。ライセンスの記録なし）</summary>
    public static (int Exit, string Out, string Err) Process(string home, params string[] args) => Process(home, [], args);

    /// <summary>標準入力に行を書いてから閉じる形</summary>
    public static (int Exit, string Out, string Err) Process(string home, IEnumerable<string> input, params string[] args)
    {
        // All three streams are redirected, so the child never reads from or writes to the test
        // runner's console.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ugc.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        // HOME and both XDG variables point into the given folder, so the child sees only the
        // records a test places there. GateTests writes quota.json under .local/share for this
        // reason.
        psi.Environment["HOME"] = home;
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        using var p = System.Diagnostics.Process.Start(psi)!;
        // stderr is read asynchronously while stdin is written and stdout read synchronously, so a
        // child that fills the stderr pipe cannot block the run.
        var err = p.StandardError.ReadToEndAsync();
        foreach (var l in input) p.StandardInput.WriteLine(l);
        // Closing stdin ends the child's input. With no input lines it is closed straight away.
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // err.Result is taken only after WaitForExit, once the stderr read has completed.
        return (p.ExitCode, output, err.Result);
    }
}
