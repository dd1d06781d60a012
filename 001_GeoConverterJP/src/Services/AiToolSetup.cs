/*
 * Registers the app's MCP server, plus a skill where the tool takes one, with each supported AI
 * tool, and reports each tool's state. Install and status first run Stage, which unpacks embedded
 * resources under DataDir; each add path then points the tool's command line or settings file at
 * those staged files. JSON settings go through ReadJson, EditJson and WriteWithBackup, and the
 * Codex TOML goes through CodexInfo and CodexWithout, so a changed settings file gets a backup. An
 * entry under the server's name counts as ours only when IsOurCommand accepts its launch command;
 * any other entry is left in place.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SolneRel.Core;
namespace GeoConverterJP.Services;

/// <summary>「AI ツールの連携」のしくみ。Windows / macOS / Linux で動く（AiToolHost が
/// OS ごとの場所を出す）。Claude Code（プラグイン）／Gemini CLI（拡張）は MCP ＋スキルを
/// 一つの物として入れる。Codex・VS Code は MCP を設定に直接書き、スキルは共有の
/// 置き場（~/.agents/skills）に置く。Claude Desktop は MCP だけをアプリの設定に書く。
/// 手で登録した同じ名の MCP は書き換えない。</summary>
public sealed class AiToolSetup(string Product, string Command, string ConfigDir,
                                string Version, System.Reflection.Assembly ResourceAssembly,
                                AiToolHost? Host = null)
{
    /// <summary>
    /// Every path, environment variable, OS check, command lookup and process run goes through this
    /// host. When none is passed, AiToolHost.Current is used.
    /// </summary>
    private readonly AiToolHost _h = Host ?? AiToolHost.Current;

    /// <summary>
    /// File name shared by all three OS locations that DesktopConfigAsync returns.
    /// </summary>
    private const string DesktopConfigName = "claude_desktop_config.json";

    /// <summary>
    /// Returns en when English is set and ja otherwise. Only user-facing messages go through it;
    /// text written into config files does not.
    /// </summary>
    private string T(string ja, string en) => English ? en : ja;

    /// <summary>メッセージを英語で出すか。設定ファイルへ書く追記文は日本語のまま。</summary>
    public bool English { get; set; }

    public string ProductName => Product;

    public string CommandName => Command;

    /// <summary>今の OS で使えるか。</summary>
    public static bool IsSupported => true;

    // 対応する AI ツールの一覧。
    public static readonly AiTool[] AllTools = { AiTool.Claude, AiTool.ClaudeDesktop, AiTool.Codex, AiTool.Gemini, AiTool.VsCode };

    /// <summary>
    /// Name prefixes for the packaged desktop app. DesktopPackageDirAsync tries them in this order
    /// as folder prefixes under Packages, and joins them with commas for the Get-AppxPackage query.
    /// </summary>
    internal static readonly string[] DesktopPackageNames = { "AnthropicPBC.Claude", "Claude" };

    // コメントと末尾のカンマを許す読み方（JSONC）。
    private static readonly JsonDocumentOptions Jsonc = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>
    /// A value outside the switch falls back to the enum member's own name.
    /// </summary>
    public static string DisplayName(AiTool t) => t switch
    {
        AiTool.Claude => "Claude Code",
        AiTool.ClaudeDesktop => "Claude Desktop",
        AiTool.Codex => "Codex",
        AiTool.Gemini => "Gemini CLI",
        AiTool.VsCode => "VS Code (Copilot)",
        _ => t.ToString(),
    };

    /// <summary>スキル本体を配るかどうか。Claude Desktop には MCP だけを書き、スキルは入れない。</summary>
    public static bool HasSkill(AiTool t) => t != AiTool.ClaudeDesktop;


    /// <summary>
    /// All home-relative locations below come from the host, not straight from the process
    /// environment.
    /// </summary>
    private string Home => _h.Home;

    /// <summary>
    /// Uses the variable's value whole when the host returns one; otherwise joins Home with the
    /// fallback parts. For example, XdgOr("XDG_DATA_HOME", ".local", "share") with the variable
    /// unset gives Home/.local/share.
    /// </summary>
    private string XdgOr(string env, params string[] fallback)
        => _h.Var(env) ?? Path.Combine([Home, .. fallback]);

    /// <summary>配布一式を置く場所（製品ごとに分ける）。</summary>
    public string DataDir => _h.IsWindows
        ? Path.Combine(_h.LocalAppData, Product + "-ai")
        : Path.Combine(XdgOr("XDG_DATA_HOME", ".local", "share"), Product + "-ai");

    /// <summary>
    /// Every staged file's location is built this way, so Stage and the paths read elsewhere
    /// (launchers, skill, plugin folders) stay in step.
    /// </summary>
    private string DataPath(params string[] parts) => Path.Combine([DataDir, .. parts]);

    /// <summary>許可リストの置き場。</summary>
    public string AllowFile =>
        Path.Combine(XdgOr("XDG_CONFIG_HOME", ".config"), ConfigDir, Command + "-mcp-allow");

    /// <summary>許可リスト（改行区切り・空行と '#' で始まる行は無視・重複は一つに）。無ければ空。</summary>
    public List<string> LoadAllowed()
    {
        var r = new List<string>();
        // A missing file is the same as an empty list. Read errors from an existing file are not
        // caught here and reach the caller; AllowedMissing turns them into true.
        if (!File.Exists(AllowFile)) return r;
        foreach (var raw in SmallFile.ReadLines(AllowFile))
        {
            // Lines are trimmed before the checks, so an indented # line is also a comment.
            // Duplicates are compared ordinally and keep their first position. For example, "
            // /a", "#x", "", "/a", "/b" yields [/a, /b].
            var p = raw.Trim();
            if (p.Length == 0 || p.StartsWith('#')) continue;
            if (!r.Contains(p)) r.Add(p);
        }
        return r;
    }

    /// <summary>許可リストが無い／空／読めないとき true。</summary>
    public bool AllowedMissing()
    {
        // Any I/O or permission failure counts as missing, so InstallAsync stops before writing
        // anything.
        try { return LoadAllowed().Count == 0; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// InstallAsync returns this as the whole log when the list is empty. It names AllowFile so the
    /// user can see which file to fill.
    /// </summary>
    public string AllowedMissingMessage =>
        T($"許可リストが必要です。先に MCP の許可フォルダを足してください（{AllowFile} にフォルダが 1 つもありません）。どの AI ツールにも書いていません。",
          $"An allowed-folder list is required. Add MCP allowed folders first (no folder in {AllowFile}). Nothing was written to any AI tool.");

    /// <summary>許可リストを書く。<paramref name="folders"/> は前後の空白を除き、
    /// 空行と重複を落とす。</summary>
    public void SaveAllowed(IEnumerable<string> folders)
    {
        // The parent folder (ConfigDir under the config home) may not exist yet on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(AllowFile)!);
        // Distinct here is case-sensitive and keeps the first order, so "/A" and "/a" both stay,
        // the same way LoadAllowed dedupes.
        var list = folders.Select(f => f.Trim()).Where(f => f.Length > 0).Distinct().ToList();
        // An empty list writes an empty file rather than deleting it; AllowedMissing then reports
        // true. A non-empty list ends with one newline, so ["/a","/b"] becomes "/a\n/b\n".
        SmallFile.WriteText(AllowFile, list.Count == 0 ? "" : string.Join("\n", list) + "\n");
    }

    /// <summary>インストール先の本体のパス。</summary>
    public string CliPath => Path.Combine(_h.AppDir, _h.IsWindows ? Command + ".exe" : Command);

    /// <summary>MCP 設定に書くコマンドと引数。Windows はインストール先の本体を直に呼び、
    /// 許可リストの置き場を引数で渡す。そのほかの OS は配布一式の包みを呼ぶ。</summary>
    public (string Command, string[] Args) McpLaunch => _h.IsWindows
        ? (CliPath, new[] { "mcp", "--allow-file", AllowFile })
        : (Path.Combine(DataDir, "bin", Command + "-mcp"), Array.Empty<string>());

    private string ReadResource(string relative)
    {
        // Looks for the manifest resource whose name, with backslashes turned into slashes, equals
        // ai/ plus relative, and the first match wins. It returns null when there is none, so each
        // caller decides whether the file is optional (README.md) or required (Res).
        var want = "ai/" + relative;
        var name = ResourceAssembly.GetManifestResourceNames()
                                    .FirstOrDefault(n => n.Replace('\\', '/') == want);
        if (name is null) return null!;
        // The stream is decoded as UTF-8 and read whole.
        using var s = ResourceAssembly.GetManifestResourceStream(name)!;
        using var rd = new StreamReader(s, Encoding.UTF8);
        return rd.ReadToEnd();
    }

    /// <summary>
    /// A missing resource throws InvalidOperationException naming the ai/ path. InstallAsync turns
    /// it into a log line, but StatusAsync runs Stage outside its per-tool try, so there the
    /// exception reaches the caller.
    /// </summary>
    private string Res(string relative)
        => ReadResource(relative) ?? throw new InvalidOperationException(
            T($"アプリに一式が入っていません（ai/{relative}）。", $"The app does not contain the setup files (ai/{relative})."));

    /// <summary>配布一式を DataDir へ置く。書く前にリソースからテキストを集め切る。</summary>
    public void Stage()
    {
        // Puts Version in place of @VERSION@. Only the marketplace, plugin and extension templates
        // pass through it; the launcher, skill and setup script are written as read.
        string Fill(string t) => t.Replace("@VERSION@", Version);
        // All resources are read before the first Write, so a missing required resource throws
        // before any file under DataDir is touched.
        var launcher = Res($"launcher/{Command}-mcp");
        var skill = Res($"skill/{Command}/SKILL.md");
        var setup = Res($"setup/{Command}-ai-setup");
        // README.md is optional; when it is absent, an empty README is still written.
        var ReadmeBody = ReadResource("README.md") ?? "";
        var marketTpl = Fill(Res("claude/marketplace.template.json"));
        // The plugin and extension manifests also get their launch command rewritten for Windows
        // by WithLaunch; the marketplace file is only version-filled.
        var pluginTpl = WithLaunch(Fill(Res("claude/plugin.template.json")));
        var gemTpl = WithLaunch(Fill(Res("gemini/gemini-extension.template.json")));
        // GEMINI.md is the head resource, a newline, then the skill text with its front matter
        // removed by SkillBody.
        var geminiMd = Res("gemini/GEMINI.head.md") + "\n" + SkillBody(skill);

        // The setup script and every launcher copy get execute bits off Windows; the rest are
        // plain files.
        Write(DataPath(Command + "-ai-setup"), setup, exec: true);
        Write(DataPath("bin", Command + "-mcp"), launcher, exec: true);
        Write(DataPath("skill", Command, "SKILL.md"), skill);
        Write(DataPath("README.md"), ReadmeBody);

        // The DataDir/claude folder is what ClaudeAddAsync registers as a marketplace. It holds a
        // marketplace manifest at its root and one plugin folder named after Product, with that
        // plugin's manifest, launcher and skill.
        Write(DataPath("claude", ".claude-plugin", "marketplace.json"), marketTpl);
        Write(DataPath("claude", "plugins", Product, ".claude-plugin", "plugin.json"), pluginTpl);
        Write(DataPath("claude", "plugins", Product, "bin", Command + "-mcp"), launcher, exec: true);
        Write(DataPath("claude", "plugins", Product, "skills", Command, "SKILL.md"), skill);

        // The DataDir/gemini/Product folder is what GeminiAddAsync installs as the extension, so
        // its manifest, launcher, skill and GEMINI.md must all live in it.
        Write(DataPath("gemini", Product, "gemini-extension.json"), gemTpl);
        Write(DataPath("gemini", Product, "bin", Command + "-mcp"), launcher, exec: true);
        Write(DataPath("gemini", Product, "skills", Command, "SKILL.md"), skill);
        Write(DataPath("gemini", Product, "GEMINI.md"), geminiMd);
    }

    /// <summary>プラグイン／拡張の MCP の起動（テンプレートは Unix の形で作っている）。
    /// Windows ではインストール先の本体を直に書く。ほかの OS はそのまま。</summary>
    private string WithLaunch(string json)
    {
        // Off Windows the template already has the launcher form and is returned as text, with no
        // re-serialising.
        if (!_h.IsWindows) return json;
        // A template that does not parse, or has no object at mcpServers.<Command>, throws and
        // stops Stage before any write.
        var root = JsonNode.Parse(json)!.AsObject();
        var server = root["mcpServers"]?[Command]?.AsObject()
                     ?? throw new InvalidOperationException(T($"型紙に mcpServers.{Command} がありません。", $"The template has no mcpServers.{Command}."));
        var (cmd, args) = McpLaunch;
        server["command"] = cmd;
        // Both fields come from McpLaunch, so on Windows the server starts CliPath with mcp
        // --allow-file AllowFile instead of the launcher the template names.
        server["args"] = new JsonArray(args.Select(a => JsonValue.Create(a)!).ToArray());
        // The Windows copy is re-serialised through ToJson, so its layout is indented and
        // LF-terminated rather than the template's own.
        return ToJson(root);
    }

    /// <summary>SKILL.md から先頭の frontmatter（--- で囲んだ部分）を捨てた本体。</summary>
    internal static string SkillBody(string skill)
    {
        var sb = new StringBuilder();
        // Counts lines that are exactly ---. Each one is dropped, and only lines after the second
        // are kept. For "---\nname: x\n---\nBody\n" the result is "Body\n". Any later --- line is
        // dropped too, and a text with fewer than two such lines yields just a newline.
        int fenceCount = 0;
        // CRLF is folded to LF first, so a --- line that ended in \r still matches.
        foreach (var l in skill.Replace("\r\n", "\n").Split('\n'))
        {
            if (l == "---") { fenceCount++; continue; }
            if (fenceCount >= 2) sb.Append(l).Append('\n');
        }
        // Trailing blank lines collapse to exactly one final newline.
        return sb.ToString().TrimEnd('\n') + "\n";
    }

    /// <summary>ファイルを書く（中身が同じなら触らない・exec なら実行ビットを付ける）。</summary>
    private void Write(string path, string text, bool exec = false)
    {
        // Creates the parent folders so Stage can write deep paths into a fresh DataDir.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        text = text.Replace("\r\n", "\n");   // 改行は LF にそろえる
        // The file is rewritten only when its content differs, so the repeated Stage calls from
        // every status refresh and install leave unchanged files alone. The comparison is against
        // the LF text, so a staged file holding CRLF is rewritten.
        if (!File.Exists(path) || SmallFile.ReadText(path) != text)
            File.WriteAllText(path, text, new UTF8Encoding(false));   // BOM なし
        // Uses the running OS rather than the host flag, since SetUnixFileMode is not supported on
        // Windows. The mode is set on every call, even when the content was unchanged: rwx for the
        // owner and r-x for group and others.
        if (exec && !OperatingSystem.IsWindows())
            File.SetUnixFileMode(path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }

    /// <summary>各ツールの状態。読めないツールは Unknown にして止まらない。先に配布一式を置く。</summary>
    public async Task<Dictionary<AiTool, AiToolState>> StatusAsync(CancellationToken ct = default)
    {
        // Every tool starts as Unknown, so a tool whose check throws keeps that value.
        var map = AllTools.ToDictionary(t => t, _ => AiToolState.Unknown);
        // Stage runs outside the per-tool try, so a missing resource ends the whole call instead
        // of marking tools Unknown.
        Stage();
        foreach (var t in AllTools)
        {
            // Tools are checked one after another, so a slow external command delays the rest.
            // Cancellation is rethrown; any other exception marks only that tool Unknown.
            try { map[t] = await StateAsync(t, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { map[t] = AiToolState.Unknown; }
        }
        return map;
    }

    private async Task<AiToolState> StateAsync(AiTool t, CancellationToken ct)
    {
        switch (t)
        {
            case AiTool.Claude:
            {
                // プラグイン（plugin list）か、直接の設定（mcpServers）か、手で登録した物か。
                bool direct = JsonHas(ClaudeJson, "mcpServers");
                // Both branches test hand before direct, because JsonHas is also true for a
                // hand-made entry under the same name.
                bool hand = HandEntry(ClaudeJson, "mcpServers") is not null;
                var cmd = Which("claude");
                // Without the claude command the state comes from the settings alone: a hand entry
                // first, then our direct entry, then whether a config file or desktop app exists
                // to write into (DirectAvailable), and otherwise Missing.
                if (cmd is null) return hand ? AiToolState.HandRegistered : direct ? AiToolState.Installed : await ClaudeDirectAvailableAsync(ct) ? AiToolState.DirectAvailable : AiToolState.Missing;
                var list = await RunAsync(cmd, ["plugin", "list"], ct);
                // The plugin shows in plugin list as Product@Product. An ordinal substring match
                // in the output is enough, and it wins over any direct or hand entry.
                if (list.Output.Contains(Product + "@" + Product, StringComparison.Ordinal)) return AiToolState.Installed;
                // With the command present but no plugin, the tool is at least DirectAvailable,
                // since ClaudeAddAsync can install the plugin.
                return hand ? AiToolState.HandRegistered : direct ? AiToolState.Installed : AiToolState.DirectAvailable;
            }
            case AiTool.Gemini:
            {
                var cmd = Which("gemini");
                if (cmd is null) return AiToolState.Missing;
                var list = await RunAsync(cmd, ["extensions", "list"], ct);
                // Any output text containing Product counts as installed; the match is a substring
                // test on the whole listing.
                return list.Output.Contains(Product, StringComparison.Ordinal) ? AiToolState.Installed : AiToolState.DirectAvailable;
            }
            case AiTool.Codex:
                // The state follows CodexInfo. Only when there is no entry does it fall back to
                // whether the codex command or CodexHome exists.
                return CodexInfo().Kind switch
                {
                    CodexKind.Ours => AiToolState.Installed,
                    CodexKind.Hand => AiToolState.HandRegistered,
                    CodexKind.Unreadable => AiToolState.Unreadable,
                    _ => Which("codex") is not null || Directory.Exists(CodexHome) ? AiToolState.DirectAvailable : AiToolState.Missing,
                };
            case AiTool.VsCode:
                // Same order as the mcpServers checks: a foreign entry first, then our own entry,
                // then whether the code command or user settings folder exists.
                if (HandEntry(VsCodeMcpJson, "servers") is not null) return AiToolState.HandRegistered;
                if (JsonHas(VsCodeMcpJson, "servers")) return AiToolState.Installed;
                return Which("code") is not null || Directory.Exists(VsCodeUserDir) ? AiToolState.DirectAvailable : AiToolState.Missing;
            case AiTool.ClaudeDesktop:
            {
                // A null path means no desktop app was detected on this OS.
                var p = await DesktopConfigAsync(ct);
                if (p is null) return AiToolState.Missing;
                if (HandEntry(p, "mcpServers") is not null) return AiToolState.HandRegistered;
                return JsonHas(p, "mcpServers") ? AiToolState.Installed : AiToolState.DirectAvailable;
            }
            default:
                return AiToolState.Unknown;
        }
    }

    /// <summary>入れる。失敗しても理由を行で積んだ log を返す。</summary>
    public async Task<(bool ok, string log)> InstallAsync(AiTool tool, CancellationToken ct = default)
    {
        // Each add step appends user-facing lines here. On an exception, the lines gathered so far
        // are kept and the exception's message is added last.
        var log = new List<string>();
        try
        {
            // Checked before Stage and before any tool is touched, so an empty allowed-folder list
            // writes nothing at all.
            if (AllowedMissing()) return (false, AllowedMissingMessage);
            Stage();
            // On Windows every tool entry launches CliPath directly, so registering without it
            // would point at a file that is not there.
            if (_h.IsWindows && !File.Exists(CliPath))
                return (false, T(Command + " の本体が見つかりません（" + CliPath + "）。アプリを入れ直してください。", Command + " was not found (" + CliPath + "). Please reinstall the app."));
            // An unknown tool value gives false with an empty log.
            bool ok = tool switch
            {
                AiTool.Claude => await ClaudeAddAsync(log, ct),
                AiTool.Gemini => await GeminiAddAsync(log, ct),
                AiTool.Codex => CodexAdd(log),
                AiTool.VsCode => VsCodeAdd(log),
                AiTool.ClaudeDesktop => await DesktopAddAsync(log, ct),
                _ => false,
            };
            return (ok, string.Join("\n", log));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.Add(ex.Message);
            return (false, string.Join("\n", log));
        }
    }

    /// <summary>外す。</summary>
    public async Task<(bool ok, string log)> RemoveAsync(AiTool tool, CancellationToken ct = default)
    {
        // Removal neither checks the allowed-folder list nor runs Stage; it only undoes what the
        // add paths wrote.
        var log = new List<string>();
        try
        {
            switch (tool)
            {
                case AiTool.Claude: await ClaudeRemoveAsync(log, ct); break;
                case AiTool.Gemini: await GeminiRemoveAsync(log, ct); break;
                case AiTool.Codex: CodexRemove(log); break;
                case AiTool.VsCode: VsCodeRemove(log); break;
                case AiTool.ClaudeDesktop: await DesktopRemoveAsync(log, ct); break;
            }
            // An unknown tool value falls through the switch and still reports success with an
            // empty log.
            return (true, string.Join("\n", log));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.Add(ex.Message);
            return (false, string.Join("\n", log));
        }
    }

    // ---------------- Claude Code（プラグイン。claude コマンドが無ければ直接の設定） ----------------

    private async Task<bool> ClaudeAddAsync(List<string> log, CancellationToken ct)
    {
        var cmd = Which("claude");
        // With no claude command, the server is written straight into the settings file instead.
        if (cmd is null) return await ClaudeDirectAddAsync(log, ct);
        var marketDir = Path.Combine(DataDir, "claude");
        // The same Product@Product string that StateAsync looks for in plugin list.
        var id = Product + "@" + Product;

        // 入っていれば更新する（何度やっても同じ結果になるように）。
        if ((await RunAsync(cmd, ["plugin", "marketplace", "add", marketDir, "--scope", "user"], ct)).Code != 0)
            await RunAsync(cmd, ["plugin", "marketplace", "update", Product], ct);

        var list = await RunAsync(cmd, ["plugin", "list"], ct);
        if (list.Output.Contains(id, StringComparison.Ordinal))
        {
            // An installed plugin is updated in place. Its exit code is not checked, and the log
            // still says updated.
            await RunAsync(cmd, ["plugin", "update", id, "--scope", "user"], ct);
            log.Add(T("更新しました（プラグイン " + id + "）", "Updated (plugin " + id + ")"));
        }
        else
        {
            // The help text is probed for -y, and the flag is added only when the help output
            // mentions it. Stdin is closed by RunProcessAsync, so a prompt could not be answered.
            var help = await RunAsync(cmd, ["plugin", "install", "--help"], ct);
            var installArgs = new List<string> { "plugin", "install", id, "--scope", "user" };
            if (help.Output.Contains("-y", StringComparison.Ordinal)) installArgs.Add("-y");
            var (code, output) = await RunAsync(cmd, installArgs, ct);
            // A failed install logs a hint and the command output, then returns before the cleanup
            // below, so a direct entry of ours is kept when the plugin could not be added.
            if (code != 0)
            {
                log.Add(T("入れられませんでした（claude plugin install " + id + " を手で試してください）。", "Could not install (try claude plugin install " + id + " by hand)."));
                if (output.Length > 0) log.Add(output);
                return false;
            }
            log.Add(T($"入れました（プラグイン {id}＝MCP {Command} ＋ スキル {Command}）",
                      $"Installed (plugin {id} = MCP {Command} + skill {Command})"));
        }

        // 直接書いた MCP が同居しているとツールが二重になるので、自分の物なら外す。
        if (ClaudeDirectIsOurs())
        {
            // Only an entry that IsOurCommand accepts is removed. A hand-made one stays, and the
            // note further down tells the user about it.
            var changes = new List<string>();
            EditJson(ClaudeJson, root => (root["mcpServers"] as JsonObject)?.Remove(Command), changes);
            log.Add(T($"前に {ClaudeJson} に直接書いた MCP {Command} は、プラグインと重ならないように外しました。",
                      $"Removed the MCP {Command} written directly in {ClaudeJson} earlier, so it does not overlap the plugin."));
            log.AddRange(changes);
        }
        // Deletes a skill folder that ClaudeDirectAddAsync placed, but only when it carries the
        // Product mark, since the plugin now brings the skill.
        SkillRemove(ClaudeSkillDir);

        // 手で登録した MCP が残っていれば、外す案内だけ出す。
        var cj = ClaudeJson;
        // A plain text search, not a JSON read: any "<Command>": { anywhere in the file triggers
        // the note, including one nested under another section.
        if (File.Exists(cj) && Regex.IsMatch(SmallFile.ReadText(cj), "\"" + Regex.Escape(Command) + "\"\\s*:\\s*\\{"))
            log.Add(T($"注意: 以前に手で登録した MCP サーバー {Command} が ~/.claude.json にあります。プラグインと重なるので、要らなければ claude mcp remove {Command} で外してください。",
                      $"Note: an MCP server {Command} you registered by hand is in ~/.claude.json. It overlaps the plugin; remove it with claude mcp remove {Command} if you do not need it."));
        // Returns true once the plugin is installed or updated; the notes above never change the
        // result.
        return true;
    }

    /// <summary>
    /// When CLAUDE_CONFIG_DIR is set, it replaces the home folder for this file; otherwise the file
    /// is ~/.claude.json.
    /// </summary>
    internal string ClaudeJson =>
        Path.Combine(_h.Var("CLAUDE_CONFIG_DIR") ?? Home, ".claude.json");

    /// <summary>
    /// With CLAUDE_CONFIG_DIR set, skills go under that folder; otherwise under ~/.claude/skills.
    /// The last segment is the command name, the folder SkillAdd marks and SkillRemove deletes.
    /// </summary>
    internal string ClaudeSkillDir =>
        Path.Combine(_h.Var("CLAUDE_CONFIG_DIR") ?? Path.Combine(Home, ".claude"),
            "skills", Command);

    /// <summary>Claude Code の設定か Claude デスクトップアプリがあるか（直接の設定から使えるか）。</summary>
    private async Task<bool> ClaudeDirectAvailableAsync(CancellationToken ct)
        => File.Exists(ClaudeJson) || Directory.Exists(Path.Combine(Home, ".claude"))
           || await DesktopConfigAsync(ct) is not null;

    /// <summary>~/.claude.json の mcpServers の自分の名の起動コマンドが自分の物か。読めないときは false。</summary>
    private bool ClaudeDirectIsOurs()
    {
        // Reads mcpServers.<Command>.command, and a missing level gives null and so false. A
        // command that is not a string, or a section of the wrong JSON kind, makes the lookup
        // throw InvalidOperationException, which is caught like unreadable JSON.
        try { return IsOurCommand(ReadJson(ClaudeJson)["mcpServers"]?[Command]?["command"]?.GetValue<string>()); }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException) { return false; }
    }

    /// <summary>自分が書く起動コマンドか。今の起動コマンド、Windows で本体を直に呼ぶ形、
    /// そして自分の配布一式にある包み（以前の既定の置き場も）のどれかなら自分の物とする。
    /// 比べる前にパスを正規化した形も見る。</summary>
    internal bool IsOurCommand(string? cmd)
    {
        // Empty or missing commands are never ours, so an entry with only a url counts as
        // hand-made.
        if (string.IsNullOrEmpty(cmd)) return false;
        // An exact match with what this class writes now covers the usual case without touching
        // the file system.
        if (cmd == McpLaunch.Command) return true;
        if (_h.IsWindows && string.Equals(cmd, CliPath, StringComparison.OrdinalIgnoreCase)) return true;   // 直に呼ぶ形（Windows）
        // Windows paths compare case-insensitively, and other paths case-sensitively.
        var cmp = _h.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        string norm;
        // The normalised form lets a relative spelling, or one containing .., still match. A
        // string that cannot be a path is not ours.
        try { norm = Path.GetFullPath(cmd); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        // Compared against every launcher location Stage writes, in both the raw and the
        // normalised form.
        return OurLauncherPaths().Any(p => string.Equals(p, cmd, cmp) || string.Equals(p, norm, cmp));
    }

    /// <summary>自分の起動コマンドとして読むパス一式（DataDir と、Windows 以外では以前の既定の置き場）。</summary>
    internal IEnumerable<string> OurLauncherPaths()
    {
        // DataDir comes first. Off Windows, the fixed ~/.local/share/<Product>-ai is added too; it
        // differs from DataDir only when XDG_DATA_HOME points elsewhere.
        var dirs = new List<string> { DataDir };
        if (!_h.IsWindows)
        {
            var legacy = Path.Combine(Home, ".local", "share", Product + "-ai");
            if (!dirs.Contains(legacy)) dirs.Add(legacy);
        }
        foreach (var d in dirs)
        {
            // Three launchers per folder: the shared one, the plugin's and the extension's,
            // matching where Stage writes them.
            yield return Path.Combine(d, "bin", Command + "-mcp");
            yield return Path.Combine(d, "claude", "plugins", Product, "bin", Command + "-mcp");
            yield return Path.Combine(d, "gemini", Product, "bin", Command + "-mcp");
        }
    }

    /// <summary>設定の section にある自分の名の登録が、手で登録した物ならその起動コマンド
    /// （無ければ url か "?"）。登録が無い・自分の物・読めないときは null。</summary>
    internal string? HandEntry(string path, string section)
    {
        try
        {
            // A missing section or entry is not hand-made. ReadJson throws
            // InvalidOperationException for an unreadable file, which is caught below, so a broken
            // file reports no hand entry.
            if (ReadJson(path)[section] is not JsonObject servers || servers[Command] is not { } entry) return null;
            // A command that is not a string, or an entry that is not an object, leaves cmd null.
            string? cmd = (entry as JsonObject)?["command"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
            if (IsOurCommand(cmd)) return null;
            // Every foreign entry gives a non-null value: its command, else its url, else "?".
            // Callers test for null and show the value in the message.
            return cmd ?? (entry as JsonObject)?["url"]?.ToString() ?? "?";
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Message for a setup that stopped because a foreign entry holds the name; existing is what
    /// HandEntry or CodexInfo returned.
    /// </summary>
    private string HandKeptOnSetup(string path, string? existing)
    {
        var ja = $"手で登録した MCP サーバー {Command} が {path} にあるので、書き換えませんでした（起動: {existing ?? "?"}）。{Product} の物にするなら、先にその登録を外してから、もう一度「設定」してください。";
        return T(ja, $"An MCP server {Command} you registered by hand is in {path}, so it was not changed (command: {existing ?? "?"}). To use {Product}'s, remove that entry first and press Set up again.");
    }

    private string HandKeptOnRemove(string path) =>
        T($"注意: 手で登録した MCP サーバー {Command} が {path} にあるので残しました（要らなければ手で外してください）。",
          $"Note: kept the MCP server {Command} you registered by hand in {path} (remove it by hand if you do not need it).");

    /// <summary>Claude デスクトップアプリの再起動の案内。Windows は窓を閉じても通知領域に
    /// 残って動き続けるので、終了のしかたも書く。</summary>
    internal string RestartClaudeDesktop => _h.IsWindows
        ? T("Claude デスクトップアプリを完全に終了してから起動し直すと効きます。" +
            "Windows では窓を閉じても通知領域（画面右下）に残って動き続けるので、" +
            "通知領域の Claude のアイコンを右クリックして［終了］を選び、スタートから起動し直してください。",
            "Quit the Claude desktop app completely and start it again to apply. " +
            "On Windows it keeps running in the notification area after you close its window: " +
            "right-click the Claude icon in the notification area, choose Quit, and start it again from Start.")
        : T("Claude デスクトップアプリを終了して起動し直すと効きます。",
            "Quit and restart the Claude desktop app to apply.");

    /// <summary>claude コマンドが無いとき、MCP を ~/.claude.json の mcpServers に直接書き、
    /// スキルを Claude のスキルの置き場に置く。</summary>
    private async Task<bool> ClaudeDirectAddAsync(List<string> log, CancellationToken ct)
    {
        // Needs the settings file, a ~/.claude folder or a detected desktop app; without any of
        // them there is nothing to write into.
        if (!await ClaudeDirectAvailableAsync(ct))
        {
            log.Add(T("Claude Code（claude コマンド）も Claude デスクトップアプリも見つかりません。", "Neither Claude Code (the claude command) nor the Claude desktop app was found."));
            return false;
        }
        {
            var restart = RestartClaudeDesktop;
            // A foreign entry under the same name stops the whole step, including the skill copy.
            var hand = HandEntry(ClaudeJson, "mcpServers");
            if (hand is not null)
            {
                log.Add(HandKeptOnSetup(ClaudeJson, hand));
                return false;    // 手で登録した MCP を黙って上書きしない
            }
            var (cmd, args) = McpLaunch;
            // The entry has type stdio, the McpLaunch command and args, and an empty env object.
            // Off Windows, args is an empty array.
            var server = new JsonObject { ["type"] = "stdio", ["command"] = cmd, ["args"] = JsonArr(args), ["env"] = new JsonObject() };
            var changes = new List<string>();
            // Section creates mcpServers when it is missing. The assignment replaces an earlier
            // entry under the same name, so running setup again rewrites ours.
            EditJson(ClaudeJson, root => Section(root, "mcpServers")[Command] = server, changes);
            log.Add(T($"claude コマンドが無いので、MCP {Command} を {ClaudeJson} の mcpServers に直接登録しました（Claude Code と Claude デスクトップの Code タブが読みます）", $"The claude command is not available, so MCP {Command} was registered directly in mcpServers of {ClaudeJson} (read by Claude Code and the Code tab of the Claude desktop app)"));
            log.AddRange(changes);
            // The skill goes under ClaudeSkillDir with the Product mark, unless that folder
            // already exists without the mark.
            SkillAdd(ClaudeSkillDir, log);
            log.Add(T(restart + " Claude Code・Code タブは、新しいセッションを始めると読みます（前から開いているセッションは読み直しません）。動いているあいだに設定して効かないときは、終了してからもう一度「設定」してください。",
                      restart + " Claude Code and the Code tab read it when you start a new session (sessions already open do not reload it). If it does not take effect because the app was running, quit it and press Set up again."));
            return true;
        }
    }

    private async Task ClaudeRemoveAsync(List<string> log, CancellationToken ct)
    {
        // Set by every branch that found something, so the final not-registered line appears only
        // when none ran.
        var removed = false;
        var cmd = Which("claude");
        // プラグインを外す（MCP＋スキル）。
        if (cmd is not null)
        {
            // Both commands run whatever their outcome, and their exit codes are ignored; with the
            // claude command present, the log always says removed.
            await RunAsync(cmd, ["plugin", "uninstall", Product + "@" + Product, "--scope", "user"], ct);
            await RunAsync(cmd, ["plugin", "marketplace", "remove", Product], ct);
            log.Add(T("外しました", "Removed"));
            removed = true;
        }
        // 直接書いた MCP は自分の物だけ外す。
        if (ClaudeDirectIsOurs())
        {
            var changes = new List<string>();
            // Only the server key is removed; an emptied mcpServers object stays in the file.
            EditJson(ClaudeJson, root => (root["mcpServers"] as JsonObject)?.Remove(Command), changes);
            log.Add(T("外しました（" + ClaudeJson + "）", "Removed (" + ClaudeJson + ")"));
            log.AddRange(changes);
            removed = true;
        }
        else if (JsonHas(ClaudeJson, "mcpServers"))
        {
            // Reached when an entry exists under the name but ClaudeDirectIsOurs said no, which
            // includes a command it could not read. The entry is kept and only reported.
            log.Add(T($"注意: 手で登録した MCP サーバー {Command} が {ClaudeJson} にあるので残しました（要らなければ claude mcp remove {Command} で外してください）。",
                      $"Note: kept the MCP server {Command} you registered by hand in {ClaudeJson} (remove it with claude mcp remove {Command} if you do not need it)."));
            removed = true;
        }
        // Removes the direct-mode skill folder if it carries our mark, whichever branch ran.
        SkillRemove(ClaudeSkillDir);
        if (!removed) log.Add(T("登録はありません", "Not registered"));
    }

    // ---------------- Gemini CLI（拡張） ----------------

    private async Task<bool> GeminiAddAsync(List<string> log, CancellationToken ct)
    {
        var cmd = Which("gemini");
        if (cmd is null) { log.Add(T("Gemini CLI（gemini）が見つかりません。", "Gemini CLI (gemini) was not found.")); return false; }
        // Uninstalling first, with its result ignored, makes install repeatable: an earlier copy
        // of the extension is gone before the staged folder is installed again.
        await RunAsync(cmd, ["extensions", "uninstall", Product], ct);
        // Installs the staged DataDir/gemini/Product folder with --consent. Stdin is closed, so
        // nothing can be answered interactively.
        var p = await RunAsync(cmd, ["extensions", "install", Path.Combine(DataDir, "gemini", Product), "--consent"], ct);
        if (p.Code != 0)
        {
            log.Add(T("入れられませんでした。", "Could not install."));
            if (p.Output.Length > 0) log.Add(p.Output);
            return false;
        }
        log.Add(T($"入れました（拡張 {Product}＝MCP {Command} ＋ スキル {Command} ＋ GEMINI.md）", $"Installed (extension {Product} = MCP {Command} + skill {Command} + GEMINI.md)"));
        return true;
    }

    private async Task GeminiRemoveAsync(List<string> log, CancellationToken ct)
    {
        var cmd = Which("gemini");
        if (cmd is null) { log.Add(T("Gemini CLI（gemini）が見つかりません。", "Gemini CLI (gemini) was not found.")); return; }
        // The uninstall's exit code is ignored, and the log always reports removed.
        await RunAsync(cmd, ["extensions", "uninstall", Product], ct);
        log.Add(T("外しました", "Removed"));
    }

    // ---------------- Codex／VS Code（MCP は直接の設定。スキルは共有の置き場） --------------

    /// <summary>Codex と VS Code が共有するスキルの置き場（~/.agents/skills）。</summary>
    private string SharedSkillDir => Path.Combine(Home, ".agents", "skills", Command);
    /// <summary>
    /// An empty file named "." plus Product inside the shared skill folder. Its presence is how
    /// this class knows the folder is its own.
    /// </summary>
    private string SharedSkillMark => Path.Combine(SharedSkillDir, "." + Product);

    private void SharedSkillAdd(List<string> log) => SkillAdd(SharedSkillDir, log);

    /// <summary>スキルを置き、自分の印を付ける。印の無い既存の置き場は書き換えない。</summary>
    private void SkillAdd(string dir, List<string> log)
    {
        // The mark path is dir/.<Product>, the same one SkillRemove checks.
        var mark = Path.Combine(dir, "." + Product);
        // An existing folder without the mark belongs to something else and is left untouched. A
        // missing folder or a marked one is filled.
        if (Directory.Exists(dir) && !File.Exists(mark))
        {
            log.Add(T("注意: " + dir + " は別の物なので書き換えません。", "Note: " + dir + " is something else, so it was not changed."));
            return;
        }
        Directory.CreateDirectory(dir);
        // Copies the staged SKILL.md over any older copy, so Stage must have run before this.
        File.Copy(Path.Combine(DataDir, "skill", Command, "SKILL.md"), Path.Combine(dir, "SKILL.md"), true);
        // The mark is written after the copy; SkillRemove and SharedSkillRemoveIfUnused look for
        // it.
        File.WriteAllText(mark, "");
        log.Add(T($"スキル {Command} を置きました（{dir}）", $"Placed the skill {Command} ({dir})"));
    }

    private void SkillRemove(string dir)
    {
        // Deletes the whole folder recursively, and only when the mark is present; an unmarked
        // folder is never removed here.
        if (File.Exists(Path.Combine(dir, "." + Product))) Directory.Delete(dir, true);
    }

    private void SharedSkillRemoveIfUnused()
    {
        // Without the mark, the shared folder is not ours and is kept.
        if (!File.Exists(SharedSkillMark)) return;
        // Codex and VS Code share this skill, so it stays while either still has an entry. JsonHas
        // counts any entry under the name, hand-made ones included.
        if (CodexInfo().Kind == CodexKind.Ours || JsonHas(VsCodeMcpJson, "servers")) return;
        Directory.Delete(SharedSkillDir, true);
    }

    /// <summary>
    /// CODEX_HOME, when set, replaces ~/.codex.
    /// </summary>
    private string CodexHome => _h.Var("CODEX_HOME") ?? Path.Combine(Home, ".codex");

    // Codex のグローバル設定は config.toml の [mcp_servers.<コマンド名>]。
    internal string CodexToml => Path.Combine(CodexHome, "config.toml");

    /// <summary>config.toml の [mcp_servers.<コマンド名>] が何者か（None＝無い・Ours＝自分の物・
    /// Hand＝手で作った物・Unreadable＝TOML として読めない）と、その起動コマンド・読めない理由。</summary>
    internal (CodexKind Kind, string Cmd, string Error) CodexInfo()
    {
        // A missing config.toml means no entry, and Cmd and Error are null.
        if (!File.Exists(CodexToml)) return (CodexKind.None, null!, null!);
        List<TomlDef> defs;
        // A parse failure reports Unreadable with the parser's message, and CodexAdd and
        // CodexRemove then refuse to write.
        try { defs = TomlLite.Parse(SmallFile.ReadText(CodexToml)); }
        catch (TomlFormatException fx) { return (CodexKind.Unreadable, null!, fx.Message); }
        // Collects every definition under mcp_servers.<Command>, as TomlLite.StartsWith matches it
        // against those two key parts.
        var mine = defs.Where(d => TomlLite.StartsWith(d.Path, "mcp_servers", Command)).ToList();
        if (mine.Count == 0) return (CodexKind.None, null!, null!);
        var header = "[mcp_servers." + Command + "]";
        // The command is the raw value of a direct command key, still quoted as in the file.
        var cmd = mine.FirstOrDefault(d => !d.IsHeader && d.Path.Count == 3 && d.Path[2] == "command")?.Value;
        // True only when every such definition sits under the exact header [mcp_servers.<Command>]
        // and is either that header (path length 2) or a plain key of it (length 3). A sub-table
        // such as [mcp_servers.<Command>.env], or a key for it written under another header, makes
        // this false.
        bool confined = mine.All(d => d.HeaderRaw.Trim() == header && (d.IsHeader ? d.Path.Count == 2 : d.Path.Count == 3));
        bool ours = confined && IsOurCommand(TomlUnquote(cmd));   // 子テーブルや別の見出しがあれば自分の物と見なさない
        // The returned Cmd is the raw command value, else the first definition's value, else its
        // header text, so a message always has something to show.
        return (ours ? CodexKind.Ours : CodexKind.Hand, cmd ?? mine[0].Value ?? mine[0].HeaderRaw, null!);
    }

    /// <summary>TOML の値を文字列にほどく（'...' はそのまま、"..." は \" と \\ を戻す）。</summary>
    internal static string TomlUnquote(string? v)
    {
        if (v is null) return null!;
        v = v.Trim();
        // Single-quoted values lose their quotes, and no escapes are processed.
        if (v.Length >= 2 && v[0] == '\'' && v[^1] == '\'') return v[1..^1];
        // Double-quoted values undo only \" and \\, in that order; other escapes stay as written.
        // For example, the TOML text "C:\\app\\x.exe" becomes C:\app\x.exe.
        if (v.Length >= 2 && v[0] == '"' && v[^1] == '"')
            return v[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
        // Anything else, such as a bare value, is returned trimmed.
        return v;
    }

    private bool CodexHas() => CodexInfo().Kind is CodexKind.Ours or CodexKind.Hand;

    private bool CodexWriteChecked(string text, List<string> log)
    {
        // A non-null reason from TomlLite.Problem blocks the write and is logged with the file
        // name.
        var why = TomlLite.Problem(text);
        if (why is null) return true;
        log.Add(T($"書き換えると {CodexToml} が TOML として読めなくなるので、書きませんでした（{why}）。", $"Writing would make {CodexToml} unreadable as TOML, so nothing was written ({why})."));
        return false;
    }

    private string CodexUnreadable(string why) =>
        T(CodexToml + " が TOML として読めないので、書き換えませんでした（" + why + "）。", CodexToml + " cannot be read as TOML, so it was not changed (" + why + ").");

    /// <summary>自分の [mcp_servers.<コマンド名>] の定義（見出しと中身）を、その前に付けた
    /// 説明の行とともに落とす。次の定義の前にある空行・コメント行は残す。読めないときはそのまま返す。</summary>
    private string CodexWithout(string text)
    {
        // Works on LF text, so the result is LF-only even if the file had CRLF.
        text = text.Replace("\r\n", "\n");
        List<TomlDef> defs;
        // Text that does not parse is returned unchanged, and the caller's TOML check decides what
        // happens next.
        try { defs = TomlLite.Parse(text); }
        catch (TomlFormatException) { return text; }
        var header = "[mcp_servers." + Command + "]";
        // Only the first table whose trimmed header line is exactly [mcp_servers.<Command>] is cut
        // out.
        var mine = defs.FirstOrDefault(d => d.IsHeader && d.HeaderRaw.Trim() == header);
        if (mine is null) return text;
        // next is the line of the following header of any kind, or int.MaxValue when ours is the
        // last table.
        var next = defs.Where(d => d.IsHeader && d.Line > mine.Line).Select(d => d.Line).DefaultIfEmpty(int.MaxValue).Min();
        var lines = text.Split('\n').ToList();
        int start = mine.Line - 1, end = Math.Min(next - 1, lines.Count);
        while (end - 1 > start && (lines[end - 1].Trim().Length == 0 || lines[end - 1].TrimStart().StartsWith('#')) && next != int.MaxValue) end--;
        // The line just above the header goes too when it is a # comment naming the command with a
        // full-width-bracketed note containing が追加 or -ai-setup, the form CodexAdd writes.
        if (start > 0 && Regex.IsMatch(lines[start - 1], "^# [^\\n]*\\b" + Regex.Escape(Command) + "（[^\\n]*(が追加|-ai-setup)[^\\n]*）$"))
            start--;   // 自分が付けた説明の行も一緒に落とす
        lines.RemoveRange(start, end - start);
        text = string.Join("\n", lines);
        // Trailing newlines collapse to one, and an empty result stays empty.
        return text.TrimEnd('\n') + (text.Trim().Length > 0 ? "\n" : "");
    }

    private bool CodexAdd(List<string> log)
    {
        // Needs either the codex command or an existing CodexHome.
        if (Which("codex") is null && !Directory.Exists(CodexHome))
        { log.Add(T("Codex が見つかりません。", "Codex was not found.")); return false; }
        var info = CodexInfo();
        if (info.Kind == CodexKind.Unreadable) { log.Add(CodexUnreadable(info.Error)); return false; }         // 読めない物に足さない
        if (info.Kind == CodexKind.Hand) { log.Add(HandKeptOnSetup(CodexToml, info.Cmd)); return false; }    // 手で登録した物は消さない
        var existing = File.Exists(CodexToml) ? SmallFile.ReadText(CodexToml) : "";
        var (cmd, args) = McpLaunch;
        // For an entry of ours, the old block and its note line are cut out first, so the new
        // block replaces it. Otherwise the existing text is kept, turned into LF with one trailing
        // newline, or stays empty.
        var body = new StringBuilder(info.Kind == CodexKind.Ours ? CodexWithout(existing) : existing.Replace("\r\n", "\n").TrimEnd('\n') + (existing.Trim().Length > 0 ? "\n" : ""));
        // A blank line separates the new block from any earlier content.
        if (body.Length > 0) body.Append('\n');
        // CodexWithout matches this note line when removing, so it must keep the full-width
        // bracketed が追加 form.
        body.Append($"# {Command}（{Product} の設定の MCP タブが追加）\n");
        body.Append($"[mcp_servers.{Command}]\n");
        // Command and args go through TomlString, so Windows backslashes and spaces survive;
        // C:\app\x.exe is written as "C:\\app\\x.exe".
        body.Append("command = ").Append(TomlString(cmd)).Append('\n');
        body.Append("args = [").Append(string.Join(", ", args.Select(TomlString))).Append("]\n");
        body.Append("startup_timeout_sec = 20\n");
        // The whole new file is checked as TOML before anything is written.
        if (!CodexWriteChecked(body.ToString(), log)) return false;
        // A backup is made only when an existing file actually changes.
        var bak = WriteWithBackup(CodexToml, body.ToString());
        log.Add(T($"MCP {Command} を登録しました（{CodexToml}）", $"Registered MCP {Command} ({CodexToml})"));
        if (bak is not null) log.Add(T("元のファイルは控えに残しました（" + bak + "）", "Kept a backup of the original file (" + bak + ")"));
        // The shared skill is placed only after the entry was written.
        SharedSkillAdd(log);
        return true;
    }

    private void CodexRemove(List<string> log)
    {
        var info = CodexInfo();
        // Unreadable or hand-made entries are only reported, never rewritten.
        if (info.Kind == CodexKind.Unreadable) log.Add(CodexUnreadable(info.Error));
        else if (info.Kind == CodexKind.Hand) log.Add(HandKeptOnRemove(CodexToml));
        else if (info.Kind == CodexKind.Ours)
        {
            // Rereads the file and cuts out our block together with its note line.
            var text = CodexWithout(SmallFile.ReadText(CodexToml));
            // Even when the write is refused, the shared skill check runs; it keeps the skill,
            // because the Codex entry is still ours.
            if (!CodexWriteChecked(text, log)) { SharedSkillRemoveIfUnused(); return; }   // 読めない形へ書かない
            var bak = WriteWithBackup(CodexToml, text);
            log.Add(T("外しました（" + CodexToml + "）", "Removed (" + CodexToml + ")"));
            if (bak is not null) log.Add(T("元のファイルは控えに残しました（" + bak + "）", "Kept a backup of the original file (" + bak + ")"));
        }
        else log.Add(T("登録はありません", "Not registered"));
        // Runs in every other branch, so removing Codex also drops the shared skill once VS Code
        // has no entry left.
        SharedSkillRemoveIfUnused();
    }

    /// <summary>TOML の "..." に書く文字列（" と \ と制御文字をエスケープする）。</summary>
    internal static string TomlString(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var ch in s)
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (ch < 0x20 || ch == 0x7f) sb.Append("\\u").Append(((int)ch).ToString("X4")); else sb.Append(ch);
                    break;
            }
        return sb.Append('"').ToString();
    }

    internal string VsCodeUserDir
    {
        get
        {
            // macOS uses Library/Application Support/Code/User under Home, and Linux uses
            // Code/User under the XDG config home (default ~/.config). Windows, below, uses
            // Code\User under AppData.
            if (!_h.IsWindows) return _h.IsMac
                ? Path.Combine(Home, "Library", "Application Support", "Code", "User")
                : Path.Combine(XdgOr("XDG_CONFIG_HOME", ".config"), "Code", "User");
            return Path.Combine(_h.AppData, "Code", "User");
        }
    }

    internal string VsCodeMcpJson => Path.Combine(VsCodeUserDir, "mcp.json");

    private bool VsCodeAdd(List<string> log)
    {
        // Needs the code command or an existing user settings folder.
        if (Which("code") is null && !Directory.Exists(VsCodeUserDir))
        { log.Add(T("VS Code が見つかりません。", "VS Code was not found.")); return false; }
        var hand = HandEntry(VsCodeMcpJson, "servers");
        if (hand is not null) { log.Add(HandKeptOnSetup(VsCodeMcpJson, hand)); return false; }   // 手で登録した物は消さない
        var (cmd, args) = McpLaunch;
        // This entry carries type stdio and sits under servers, while the desktop entry has
        // neither a type nor env.
        var server = new JsonObject { ["type"] = "stdio", ["command"] = cmd, ["args"] = JsonArr(args) };
        var changes = new List<string>();
        // EditJson keeps a backup when the file changes, and warns when comments in it were lost
        // by the rewrite.
        EditJson(VsCodeMcpJson, root => Section(root, "servers")[Command] = server, changes);
        log.Add(T($"MCP {Command} を登録しました（{VsCodeMcpJson}）", $"Registered MCP {Command} ({VsCodeMcpJson})"));
        log.AddRange(changes);
        SharedSkillAdd(log);
        return true;
    }

    private void VsCodeRemove(List<string> log)
    {
        // A foreign entry is reported and kept; only an entry of ours is deleted.
        if (HandEntry(VsCodeMcpJson, "servers") is not null) log.Add(HandKeptOnRemove(VsCodeMcpJson));
        else if (JsonHas(VsCodeMcpJson, "servers"))
        {
            var changes = new List<string>();
            EditJson(VsCodeMcpJson, root => (root["servers"] as JsonObject)?.Remove(Command), changes);
            log.Add(T("外しました（" + VsCodeMcpJson + "）", "Removed (" + VsCodeMcpJson + ")"));
            log.AddRange(changes);
        }
        else log.Add(T("登録はありません", "Not registered"));
        // Runs even when nothing was removed, so the shared skill goes once neither Codex nor VS
        // Code holds an entry.
        SharedSkillRemoveIfUnused();
    }

    // ---------------- Claude Desktop（MCP だけ） ----------------

    /// <summary>Windows のパッケージ版 Claude デスクトップアプリのパッケージの置き場。
    /// Packages の下に無ければ Get-AppxPackage でファミリー名を引く。見つからなければ null。</summary>
    internal async Task<string?> DesktopPackageDirAsync(CancellationToken ct)
    {
        // Fast path: look for the package folder directly under LocalAppData\Packages.
        var packages = Path.Combine(_h.LocalAppData, "Packages");
        if (Directory.Exists(packages))
            foreach (var pfx in DesktopPackageNames)
                foreach (var d in Directory.EnumerateDirectories(packages, pfx + "_*").Order(StringComparer.Ordinal))
                    if (!Path.GetFileName(d)[(pfx.Length + 1)..].Contains('.')) return d;
        // Slow path: ask PowerShell from the system folder. When SystemRoot is unset, C:\Windows
        // is used.
        var sys = _h.Var("SystemRoot") ?? @"C:\Windows";
        var powerShell = Path.Combine(sys, "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
        // -NoProfile and -NonInteractive keep profile scripts and prompts out of the query.
        var (code, output) = await RunAsync(powerShell,
            ["-NoProfile", "-NonInteractive", "-Command",
             "Get-AppxPackage -Name " + string.Join(",", DesktopPackageNames) + " | ForEach-Object { $_.PackageFamilyName }"], ct);
        if (code != 0) return null;
        // Picks the first output line that begins with one of the names plus an underscore.
        var fam = output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => DesktopPackageNames.Any(n => l.StartsWith(n + "_", StringComparison.Ordinal)));
        // The folder is built under Packages whether or not it exists there.
        return fam is null ? null : Path.Combine(packages, fam);
    }

    /// <summary>Claude デスクトップアプリの設定ファイルの場所。Windows はパッケージ版なら
    /// LocalCache\Roaming\Claude（無くて AppData\Roaming\Claude にあればそちら）、
    /// それ以外は AppData\Roaming\Claude。macOS は ~/Library/Application Support/Claude、
    /// Linux は $XDG_CONFIG_HOME（既定 ~/.config）/Claude。アプリが無ければ null。</summary>
    internal async Task<string?> DesktopConfigAsync(CancellationToken ct = default)
    {
        if (_h.IsMac)
        {
            // A path is returned when the settings folder exists or the app is in /Applications or
            // ~/Applications, even if the config file itself is not there yet.
            var mdir = Path.Combine(Home, "Library", "Application Support", "Claude");
            bool app = Directory.Exists("/Applications/Claude.app") || Directory.Exists(Path.Combine(Home, "Applications", "Claude.app"));
            return Directory.Exists(mdir) || app ? Path.Combine(mdir, DesktopConfigName) : null;
        }
        if (!_h.IsWindows)
        {
            // On Linux, only the settings folder is checked.
            var ldir = Path.Combine(XdgOr("XDG_CONFIG_HOME", ".config"), "Claude");
            return Directory.Exists(ldir) ? Path.Combine(ldir, DesktopConfigName) : null;
        }
        var roaming = Path.Combine(_h.AppData, "Claude", DesktopConfigName);
        var pkg = await DesktopPackageDirAsync(ct);
        // For the packaged app, the file in LocalCache\Roaming comes first, then an existing
        // AppData\Roaming file, and otherwise the LocalCache path, so a first write goes into the
        // package folder.
        if (pkg is not null)
        {
            var p = Path.Combine(pkg, "LocalCache", "Roaming", "Claude", DesktopConfigName);
            if (File.Exists(p)) return p;
            if (File.Exists(roaming)) return roaming;
            return p;
        }
        // For an unpackaged app, the roaming path is used when its folder exists or either install
        // folder under LocalAppData does.
        bool anthropic = Directory.Exists(Path.Combine(_h.LocalAppData, "AnthropicClaude")) || Directory.Exists(Path.Combine(_h.LocalAppData, "Programs", "Claude"));
        return Directory.Exists(Path.GetDirectoryName(roaming))
               || anthropic ? roaming : null;
    }

    private async Task<bool> DesktopAddAsync(List<string> log, CancellationToken ct)
    {
        // No config path means no desktop app, and nothing is written.
        var path = await DesktopConfigAsync(ct);
        if (path is null) { log.Add(T("Claude デスクトップアプリが見つかりません。", "The Claude desktop app was not found.")); return false; }
        var hand = HandEntry(path, "mcpServers");
        if (hand is not null) { log.Add(HandKeptOnSetup(path, hand)); return false; }   // 手で登録した物は消さない
        {
            var (cmd, args) = McpLaunch;
            var changes = new List<string>();
            // The desktop entry has only command and args. It replaces an earlier entry of ours
            // under the same name.
            EditJson(path, root => Section(root, "mcpServers")[Command] = new JsonObject
            {
                ["command"] = cmd,
                ["args"] = JsonArr(args),
            }, changes);
            log.Add(T($"MCP {Command} を登録しました（{path}）", $"Registered MCP {Command} ({path})"));
            log.AddRange(changes);
            log.Add(T("デスクトップアプリにはスキルは入りません（MCP だけ）。" + RestartClaudeDesktop + "（動いたままだと、アプリが元の設定で書き戻すことがあります）",
                      "The desktop app gets no skill (MCP only). " + RestartClaudeDesktop + " (If it keeps running, the app may write back its old settings.)"));
            // Returns true with no skill step, since HasSkill is false for this tool.
            return true;
        }
    }

    private async Task DesktopRemoveAsync(List<string> log, CancellationToken ct)
    {
        var p = await DesktopConfigAsync(ct);
        // Removes only an entry of ours. A foreign one is reported, and a missing path or entry
        // gives not registered.
        if (p is not null && HandEntry(p, "mcpServers") is not null) log.Add(HandKeptOnRemove(p));
        else if (await DesktopConfigAsync(ct) is { } c && JsonHas(c, "mcpServers"))
        {
            var changes = new List<string>();
            EditJson(c, root => (root["mcpServers"] as JsonObject)?.Remove(Command), changes);
            log.Add(T("外しました（" + c + "）", "Removed (" + c + ")"));
            log.AddRange(changes);
        }
        else log.Add(T("登録はありません", "Not registered"));
    }

    // ---------------- 共通の道具 ----------------

    /// <summary>JSON の設定を読む（コメントと末尾のカンマは許す）。無い・空なら空のオブジェクト。
    /// 読めない・オブジェクトでないときは InvalidOperationException を投げ、中身には触らない。</summary>
    private JsonObject ReadJson(string path)
    {
        // Missing and blank files both read as an empty object, so EditJson can create the file
        // from scratch.
        if (!File.Exists(path)) return new JsonObject();
        var text = SmallFile.ReadText(path);
        if (text.Trim().Length == 0) return new JsonObject();
        try
        {
            // Comments and trailing commas are accepted on read, but ToJson writes neither back.
            return JsonNode.Parse(text, null, Jsonc) as JsonObject
                   ?? throw new InvalidOperationException(T(path + " の中身が JSON のオブジェクトではないので、書き換えませんでした。", path + " is not a JSON object, so it was not changed."));
        }
        catch (JsonException ex)
        {
            // Parse errors become InvalidOperationException carrying the path, the one exception
            // type that JsonHas and HandEntry catch.
            throw new InvalidOperationException(T(path + " を JSON として読めないので、書き換えませんでした（" + ex.Message + "）。", path + " could not be read as JSON, so it was not changed (" + ex.Message + ")."));
        }
    }

    /// <summary>設定の section に自分の名の登録があるか。読めないときは false。</summary>
    private bool JsonHas(string path, string section)
    {
        // True for any entry under the name, ours or hand-made. Callers check HandEntry first when
        // the difference matters.
        try { return ReadJson(path)[section] is JsonObject servers && servers.ContainsKey(Command); }
        catch (InvalidOperationException) { return false; }
    }

    private static JsonObject Section(JsonObject root, string name)
    {
        // An existing object under name is returned. A missing value, or a non-object one such as
        // an array, is replaced by a new empty object.
        if (root[name] is JsonObject existing) return existing;
        var created = new JsonObject();
        root[name] = created;
        return created;
    }

    /// <summary>JSON の設定を読んで直し、控えを残して書く。コメントがあった版なら、消えたことを知らせる。</summary>
    private void EditJson(string path, Action<JsonObject> edit, List<string> log)
    {
        // ReadJson throws before edit runs, so an unreadable file is never rewritten.
        var root = ReadJson(path);
        // Reads the original text again only to see whether the rewrite will drop comments or
        // trailing commas.
        bool hadComments = File.Exists(path) && HasCommentsOrTrailingCommas(SmallFile.ReadText(path));
        edit(root);
        // The new text is compared with the file on disk, and no change means no write and no
        // backup.
        var bak = WriteWithBackup(path, ToJson(root));
        if (bak is not null)
        {
            log.Add(T("元のファイルは控えに残しました（" + bak + "）", "Kept a backup of the original file (" + bak + ")"));
            // The comment warning appears only when a backup was actually made.
            if (hadComments)
                log.Add(T("注意: 元のファイルにあったコメント（と末尾のカンマ）は消え、書式も整え直しました。コメントは控えのファイルに残っています。",
                          "Note: comments (and trailing commas) in the original file were removed and the formatting was tidied. The comments remain in the backup file."));
        }
    }

    /// <summary>素の JSON としては読めず、JSONC としてなら読めるか。</summary>
    internal static bool HasCommentsOrTrailingCommas(string text)
    {
        if (text.Trim().Length == 0) return false;
        try
        {
            // Returns true only when strict parsing fails and the JSONC options succeed; plain
            // JSON and broken JSON both give false.
            JsonNode.Parse(text);
            return false;
        }
        catch (JsonException) { }
        try
        {
            JsonNode.Parse(text, null, Jsonc);
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Turns the launch args into a JSON array of strings.
    /// </summary>
    private static JsonArray JsonArr(IEnumerable<string> items)
        => new(items.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray());

    private static string ToJson(JsonNode node)
        => node.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }).Replace("\r\n", "\n") + "\n";

    /// <summary>書く。元のファイルがあって中身が変わるなら控えを残し、その控えのパスを返す
    /// （変わらないとき・新しく作ったときは null）。</summary>
    private string? WriteWithBackup(string path, string text)
    {
        string? bak = null;
        if (File.Exists(path))
        {
            // The file's CRLF is folded to LF before comparing, so a file that differs only in
            // line endings is left alone.
            if (SmallFile.ReadText(path).Replace("\r\n", "\n") == text) return null;
            bak = BackupPath(path);
            // The copy is made before overwriting. BackupPath picks a name that does not exist
            // yet, so earlier backups are kept.
            File.Copy(path, bak);
        }
        else Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        SmallFile.WriteText(path, text);
        return bak;
    }

    internal string BackupPath(string path)
    {
        // A local-time stamp in yyyyMMdd-HHmmss form with invariant digits. Two backups in the
        // same second get -2, -3 and so on, as in mcp.json.bak-P-<stamp>, then
        // mcp.json.bak-P-<stamp>-2.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var p = $"{path}.bak-{Product}-{stamp}";
        for (int n = 2; File.Exists(p); n++)
            p = $"{path}.bak-{Product}-{stamp}-{n}";
        return p;
    }

    /// <summary>ツールのコマンドを探す場所（よくある置き場のあとに PATH）。</summary>
    internal IEnumerable<string> SearchDirs()
    {
        // Order matters: Which returns the first hit, and Distinct keeps each folder at its first
        // position.
        var dirs = new List<string>();
        if (_h.IsWindows)
        {
            dirs.Add(Path.Combine(Home, ".local", "bin"));
            dirs.Add(Path.Combine(_h.AppData, "npm"));
            dirs.Add(Path.Combine(_h.LocalAppData, "Programs", "Microsoft VS Code", "bin"));
            if (_h.Var("ProgramFiles") is { } programFiles) dirs.Add(Path.Combine(programFiles, "Microsoft VS Code", "bin"));
            dirs.Add(Path.Combine(Home, ".bun", "bin"));
            dirs.Add(Path.Combine(_h.LocalAppData, "Volta", "bin"));
            // On Windows, PATH is split on ; and searched after the usual install folders.
            dirs.AddRange((_h.Var("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries));
        }
        else
        {
            dirs.Add(Path.Combine(Home, ".local", "bin"));
            dirs.Add("/opt/homebrew/bin");
            dirs.Add("/usr/local/bin");
            dirs.Add(Path.Combine(Home, ".npm-global", "bin"));
            dirs.Add(Path.Combine(Home, ".bun", "bin"));
            dirs.Add(Path.Combine(Home, ".volta", "bin"));
            dirs.Add("/Applications/Visual Studio Code.app/Contents/Resources/app/bin");
            dirs.AddRange((_h.Var("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries));
            // System folders come after PATH, so a minimal PATH still finds basic tools.
            dirs.AddRange(new[] { "/usr/bin", "/bin", "/usr/sbin", "/sbin" });
        }
        // The same list becomes the PATH of every child process started by RunProcessAsync.
        return dirs.Distinct();
    }

    /// <summary>コマンドのパス。見つからなければ null。</summary>
    internal string? Which(string name)
    {
        // A lookup supplied by the host replaces the search entirely.
        var which = _h.Which;
        if (which is not null) return which(name);
        // On Windows, .exe, .cmd and .bat are tried in that order inside each folder before moving
        // on to the next folder; other systems try the bare name.
        string[] exts = _h.IsWindows ? new[] { ".exe", ".cmd", ".bat" } : new[] { "" };
        foreach (var dir in SearchDirs())
            foreach (var ext in exts)
            {
                var p = Path.Combine(dir, name + ext);
                // Only existence is checked, not whether the file can run.
                if (File.Exists(p)) return p;
            }
        return null;
    }

    private Task<(int Code, string Output)> RunAsync(string exe, IReadOnlyList<string> args, CancellationToken ct)
    {
        // A runner supplied by the host replaces process start entirely.
        var exec = _h.Exec;
        if (exec is null) return RunProcessAsync(exe, args, ct);
        return exec(exe, args, ct);
    }

    /// <summary>外部コマンドを走らせ、終了コードと出力（標準出力＋標準エラー）を返す。
    /// Windows の .cmd / .bat は cmd.exe を通す。5 分で打ち切る。</summary>
    private async Task<(int Code, string Output)> RunProcessAsync(string exe, IReadOnlyList<string> args, CancellationToken ct)
    {
        ProcessStartInfo psi;
        // Batch files run through cmd.exe from the system folder. /d skips AutoRun commands, and
        // with /s /c cmd strips the outer quotes placed around the joined, individually quoted
        // line.
        if (_h.IsWindows && (exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || exe.EndsWith(".bat", StringComparison.OrdinalIgnoreCase)))
        {
            var line = string.Join(' ', new[] { exe }.Concat(args).Select(CmdQuote));
            psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe")) { Arguments = "/d /s /c \"" + line + "\"" };
        }
        else
        {
            psi = new ProcessStartInfo(exe);
            // Other programs get each argument through ArgumentList, which quotes it for the
            // platform.
            foreach (var a in args) psi.ArgumentList.Add(a);
        }
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        // Stdin is redirected and closed right after start, so a tool that prompts reads end of
        // input instead of waiting.
        psi.RedirectStandardInput = true;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WorkingDirectory = Home;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        // The child's PATH is replaced by SearchDirs, so the child and anything it starts find
        // programs in the same folders Which searched.
        psi.Environment["PATH"] = string.Join(Path.PathSeparator, SearchDirs());
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(
            T(Path.GetFileName(exe) + " を起動できませんでした。", "Could not start " + Path.GetFileName(exe) + "."));
        p.StandardInput.Close();
        // Both streams are read concurrently before the wait, so a child that fills one pipe
        // buffer cannot stall while the parent waits for it to exit.
        var outTask = p.StandardOutput.ReadToEndAsync(ct);
        var errTask = p.StandardError.ReadToEndAsync(ct);
        // Linked to ct with a five-minute limit. Either one firing lands in the catch below, so
        // caller cancellation also returns -1 with the time-out message instead of throwing.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        try { await p.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree, and failures while killing are ignored.
            try { p.Kill(true); } catch { }
            return (-1, T("時間内に終わりませんでした。", "Did not finish in time."));
        }
        var stdout = await outTask;
        var stderr = await errTask;
        // Stdout then stderr, concatenated and trimmed. Callers only search this text or show it
        // in the log.
        return (p.ExitCode, (stdout + stderr).Trim());
    }

    /// <summary>
    /// Wraps an argument in double quotes when it is empty or contains whitespace or a cmd special
    /// character. C:\Program Files\x.cmd becomes "C:\Program Files\x.cmd", while plugin stays bare.
    /// </summary>
    private static string CmdQuote(string s)
        => s.Length == 0 || s.IndexOfAny(new[] { ' ', '\t', '&', '(', ')', '^', '|', '<', '>', ',', ';', '=' }) >= 0
            ? "\"" + s + "\""
            : s;

    /// <summary>
    /// What CodexInfo found under [mcp_servers.&lt;Command&gt;]. None means the file or entry is
    /// absent; Ours means the entry is confined to our own header and has our launcher; Hand is any
    /// other entry; Unreadable means the file does not parse.
    /// </summary>
    internal enum CodexKind
    {
        None = 0,
        Ours = 1,
        Hand = 2,
        Unreadable = 3,
    }
}
