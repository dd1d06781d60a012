/*
 * The start of ugc. Main keeps the real stdout through UgcConsole.Capture before anything else,
 * hands "mcp" to McpServer and a first or last -open/--open to UgcOpen, answers --help, --version
 * and a bare "ugc" with the help texts, and otherwise parses the arguments, builds the licence
 * through Init and runs Dispatch. Dispatch runs one command and turns its exceptions into exit
 * codes; with --json it always prints exactly one envelope, because MCP and -open parse what it
 * prints.
 */
using System.Reflection;
using System.Text;
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using IxbeVo.Desktop;
using IxbeVo.Logging;

namespace GeoConverterJP.Ugc;

/// <summary>ugc の入口。</summary>
public static class Program
{
    /// <summary>コマンドの名前（これ以外の最初の語は convert の短縮形のパターン）</summary>
    private static readonly HashSet<string> Commands = new(StringComparer.Ordinal)
    {
        "convert", "check", "point", "list", "acrs", "measure", "geometry", "diff",
        "geoid", "quake", "inspect", "info", "mcp",
    };

    public static int Main(string[] argv)
    {
        // 何より先に本物の標準出力を取っておく（ログなどの Console への書き込みを結果に混ぜない）
        UgcConsole.Capture();
        try
        {
            var (open, list) = UgcOpen.Extract(argv);
            if (open)
            {
                var sub = UgcArgs.Parse(list);
                if (sub.Flag("--help"))
                {
                    UgcConsole.Out.WriteLine(Help.For("open"));
                    return (int)UgcExit.Ok;
                }
                // acrs set・apply は UgcOpen.Run が断る
                if (sub.Positionals.FirstOrDefault() == "mcp")
                    throw new UsageException("-open は mcp では使えません（ugc open --help）");
                return UgcOpen.Run(list, null).Code;
            }
            if (list.FirstOrDefault() == "mcp")
                return McpServer.Run(list.Skip(1).ToList());
            if (list.Count == 0)
            {
                UgcConsole.Out.WriteLine(Help.Main);
                return (int)UgcExit.Ok;
            }

            var a = UgcArgs.Parse(list);
            if (a.Flag("--help"))
            {
                UgcConsole.Out.WriteLine(Help.For(a.Positionals.FirstOrDefault() ?? ""));
                return (int)UgcExit.Ok;
            }
            if (a.Flag("--version"))
            {
                if (a.Json)
                {
                    var env = JsonOut.Envelope("version", UgcExit.Ok);
                    env["version"] = InfoCommand.Version;
                    JsonOut.Print(env);
                }
                else UgcConsole.Out.WriteLine("ugc " + InfoCommand.Version);
                return (int)UgcExit.Ok;
            }
            return Dispatch(a, Init());
        }
        catch (UsageException e)
        {
            // 引数を読む前の誤り。--json なら JSON の誤りとして返す
            if (argv.Contains("--json")) JsonOut.PrintError("ugc", UgcExit.Usage, e.Message);
            else Console.Error.WriteLine("ugc: " + e.Message);
            return (int)UgcExit.Usage;
        }
    }

    /// <summary>画面の起動と同じ準備をして、ライセンスを返す。エンジンは各コマンドが開く。</summary>
    public static LicenseManager Init()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // 補正データの供給元（同梱の Data）を登録する。これが無いとエンジンはデータを読めない
        IxbeVoDesktop.Configure();
        Log.Initialize(null, "ugc");
        FormatNotes.Register();
        GeoPackageFormat.Register();

        // ライセンスの確認は常に入れる（画面と同じ license.json を読む）
        LicenseGate.Enable();
        FileConversionSession.ExportLockCheck = () => LicenseGate.IsOpen ? null : new LicenseLockedException().Message;
        var license = new LicenseManager();
        Quota.Configure(license);
        return license;
    }

    /// <summary>コマンドの名前か（違えば、-open では check、ふつうは convert の短縮形とみなす）</summary>
    public static bool IsSubcommand(string word) => Commands.Contains(word);

    /// <summary>1 つのコマンドを実行して終了コードを返す。結果は UgcConsole.Out へ。</summary>
    public static int Dispatch(UgcArgs a, LicenseManager license)
    {
        string command = a.Positionals.FirstOrDefault() ?? "";
        var rest = a.Positionals.Skip(1).ToList();
        // 短縮形（ugc "<パターン>"… <形式> <出力フォルダ>）の結果も convert として返す
        string name = command.Length == 0 ? "ugc" : IsSubcommand(command) ? command : "convert";
        try
        {
            UgcExit exit = command switch
            {
                "" => throw new UsageException("コマンドがありません（ugc --help）"),
                "convert" => ConvertCommand.Run(a, rest, license),
                "check" => ConvertCommand.RunCheck(a, rest),
                "point" => PointCommand.Run(a, rest),
                "measure" => MeasureCommand.Run(a, rest),
                "geometry" => GeometryCommand.Run(a, rest, license),
                "diff" => DiffCommand.Run(a, rest, license),
                "geoid" => SpotCommands.RunGeoid(a, rest, license),
                "quake" => SpotCommands.RunQuake(a, rest, license),
                "inspect" => SpotCommands.RunInspect(a, rest, license),
                "list" => ListCommand.Run(a, rest),
                "acrs" => AcrsCommand.Run(a, rest),
                "info" => InfoCommand.Run(a, rest, license),
                "mcp" => throw new UsageException("mcp は ugc mcp --allow <フォルダ> で始めます（ugc mcp --help）"),
                _ => ConvertCommand.Run(a, a.Positionals, license),
            };
            return (int)exit;
        }
        catch (UsageException e)
        {
            return Fail(a, name, UgcExit.Usage, e.Message, null);
        }
        catch (QuotaException e)
        {
            return Fail(a, name, UgcExit.License, e.Message, e);
        }
        catch (EditionException e)
        {
            return Fail(a, name, UgcExit.Failed, e.Message, null);
        }
        catch (Exception e)
        {
            // ほかの失敗も 1（--json の呼び出し元は必ず封筒を 1 つ受け取る）
            return Fail(a, name, UgcExit.Failed, e.GetType().Name + ": " + e.Message, null);
        }
    }

    /// <summary>誤りを出す（--json なら封筒 1 つ、それ以外は標準エラーに 1 行）</summary>
    private static int Fail(UgcArgs a, string command, UgcExit exit, string message, QuotaException? quota)
    {
        if (a.Json)
        {
            var env = JsonOut.Envelope(command, exit);
            if (quota != null)
            {
                env["status"] = "license_required";
                env["quota"] = quota.QuotaJson();
            }
            env["error"] = message;
            JsonOut.Print(env);
        }
        else
        {
            Console.Error.WriteLine((quota != null ? "ugc: 🔒 " : "ugc: ") + message);
        }
        return (int)exit;
    }
}
