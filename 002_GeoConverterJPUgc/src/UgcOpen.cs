/*
 * Runs a command given with an open flag, captures its JSON result by redirecting console output,
 * writes that result and the parsed arguments into a randomly named handoff file in the temp
 * folder, and then passes that file's path to a running viewer or starts a new one. GuiLocator
 * finds the viewer executable: first from UGC_GUI, then next to the tool's resolved binary, then
 * in the macOS application folders. UgcSandbox keeps a process-wide list of approved real folders.
 * Once Configure runs, it installs itself as the directory filter for globbing and as the guard
 * for file reads and writes. Every check resolves links and name case before comparing path
 * prefixes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;

namespace GeoConverterJP.Ugc;

/// <summary>ugc -open：コマンドの結果を handoff ファイルに書いて画面で開く。</summary>
public static class UgcOpen
{
    /// <summary>
    /// Written as open.version in every handoff file.
    /// </summary>
    public const int Version = 1;
    public const string GuiArgument = "--ugc-open";
    public const string LaunchDirVariable = "UGC_LAUNCH_DIR";

    private static readonly string[] OpenFlags = { "-open", "--open" };

    /// <summary>
    /// True only while Run dispatches the inner command; the finally block resets it even when
    /// dispatch throws.
    /// </summary>
    internal static bool FullOutput { get; private set; }

    /// <summary>
    /// Looks for the open flag only before a "--" separator; with no flag it returns an unchanged
    /// copy of argv. Example: [check, a.dxf, -open] gives (true, [check, a.dxf]), while [check,
    /// -open, a.dxf] throws because the flag is neither first nor last.
    /// </summary>
    public static (bool Has, List<string> Remaining) Extract(IReadOnlyList<string> argv)
    {
        var rest = argv.ToList();
        var dash = rest.IndexOf("--");
        // Tokens after "--" are skipped, so a file literally named -open can follow the separator.
        var positions = Enumerable.Range(0, rest.Count)
            .Where(i => OpenFlags.Contains(rest[i]) && (dash < 0 || i < dash)).ToList();
        if (positions.Count == 0) return (false, rest);
        if (positions.Count > 1) throw new UsageException("-open は 1 回だけ書いてください");
        var pos = positions[0];
        int last = rest.Count - 1;
        // A lone [-open] passes because its position is both first and last, and the empty rest
        // makes Run just launch the viewer.
        if (pos != 0 && pos != last)
            throw new UsageException("-open は先頭か末尾に書いてください（例 ugc -open check a.dxf ／ ugc check a.dxf -open）");
        rest.RemoveAt(pos);
        return (true, rest);
    }

    /// <summary>コマンドを走らせ、その結果を画面で開く。forMcp では画面に何も書かず結果だけを返す。
    /// 戻り値は exit と結果。</summary>
    public static (int Code, JsonObject Result) Run(List<string> rest, LicenseManager? license, bool forMcp = false)
    {
        // The envelope starts as Ok; Finish or the no-open branch overwrites exit and the other
        // fields.
        var result = JsonOut.Envelope("open", UgcExit.Ok);
        // With no command, the viewer is started without a handoff file.
        if (rest.Count == 0)
        {
            var (launched, error) = Launch(null);
            return Finish(result, launched ? UgcExit.Ok : UgcExit.Failed,
                launched ? "UwGCnv の画面を開きました" : error!, launched, null, forMcp);
        }
        var sub = UgcArgs.Parse(rest);
        // The inner command's JSON is captured internally, so a user's --json or --log would clash
        // with it.
        if (sub.Json || sub.Value("--log") != null)
            throw new UsageException("-open は --json・--log と一緒には使えません");
        var command = sub.Positionals.FirstOrDefault();
        if (command == null)
            throw new UsageException("-open のあとにコマンドかファイルを書いてください（例 ugc -open check a.dxf）");
        if (!Program.IsSubcommand(command))
        {
            // コマンドが省かれたとき（ugc -open a/*.dxf）は check とみなす
            rest = ["check", .. rest];
            // Re-parsing keeps sub consistent with rest, so Positionals[0] is check and the second
            // word is read from the right index.
            sub = UgcArgs.Parse(rest);
            command = "check";
        }
        var second = sub.Positionals.Count > 1 ? sub.Positionals[1] : null;
        // Maps the command to a viewer name. acrs and quake need a known second word, so "quake
        // at" becomes "quake_at". Every other command passes through unchanged.
        var viewer = command switch
        {
            "acrs" when second == "show" => "acrs_show",
            "acrs" when second == "audit" => "acrs_audit",
            "acrs" => throw new UsageException($"-open はこのコマンドでは使えません（acrs {second}）"),
            "quake" when second is "list" or "at" or "max" or "map" => "quake_" + second,
            "quake" => throw new UsageException("ugc quake list|at|max|map"),
            _ => command,
        };
        if (viewer == "geoid" && second == "max")
            throw new UsageException("-open は geoid max（ジオイドの新旧差の全国の最大）では使えません。その地点を ugc geoid <緯度> <経度> --from jgd2011 -open で開いてください");
        if (viewer is "geoid" or "inspect" or "quake_at" && sub.Value("--file") != null)
            throw new UsageException("-open は --file（多数点）と一緒には使えません（1 地点で使ってください）");
        // Records the parsed arguments without the command name; they are written later under
        // open.args in the handoff file.
        var args = new JsonObject
        {
            ["positionals"] = new JsonArray(sub.Positionals.Skip(1).Select(p => (JsonNode?)JsonValue.Create(p)!).ToArray()),
            ["options"] = new JsonObject(sub.Options.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, JsonValue.Create(kv.Value)))),
            ["flags"] = new JsonArray(sub.Flags.Select(f => (JsonNode?)JsonValue.Create(f)).ToArray()),
        };

        JsonObject body;
        int code;
        // point runs no dispatch: it only parses, fills args with the source system, the targets,
        // the two values and the height, and uses an empty point envelope with code 0.
        if (viewer == "point")
        {
            var p = PointCommand.Parse(sub, sub.Positionals.Skip(1).ToList());
            body = JsonOut.Envelope("point", UgcExit.Ok);
            args["from"] = CrsArg.Id(p.From);
            args["to"] = new JsonArray(p.Targets.Select(t => (JsonNode?)JsonValue.Create(CrsArg.Id(t))).ToArray());
            args["values"] = new JsonArray(p.V1, p.V2);
            args["height"] = p.Height;
            args["heightKind"] = p.HeightKind == "tp" ? "TP" : "ellipsoidal";
            code = (int)UgcExit.Ok;
        }
        else
        {
            // The license is initialized lazily, only on the dispatch path.
            license ??= Program.Init();
            var again = new List<string>(rest);
            var dash = again.IndexOf("--");
            // --json is inserted before "--" so it stays an option rather than a positional;
            // [check, --, x.dxf] becomes [check, --json, --, x.dxf].
            if (dash >= 0) again.Insert(dash, "--json"); else again.Add("--json");
            var sw = new StringWriter();
            FullOutput = true;
            // Everything the dispatched command prints goes into sw instead of the console.
            try { using (UgcConsole.Redirect(sw)) code = Program.Dispatch(UgcArgs.Parse(again), license); }
            finally { FullOutput = false; }
            var raw = sw.ToString().Trim();
            try
            {
                // If the output is valid JSON but not an object, a bare envelope with the exit
                // code is used. If it fails to parse, the raw text also becomes the error.
                body = (JsonNode.Parse(raw) as JsonObject) ?? JsonOut.Envelope(command, (UgcExit)code);
            }
            catch (System.Text.Json.JsonException)
            {
                body = JsonOut.Envelope(command, (UgcExit)code);
                body["error"] = raw;
            }
        }

        // 使い方・ライセンスの誤り（2・4）と、監査以外のコマンドの失敗（1・3）では画面を開かない
        if (code is (int)UgcExit.Usage or (int)UgcExit.License
            || code is (int)UgcExit.Failed or (int)UgcExit.Missing && viewer is not ("check" or "convert" or "acrs_show" or "acrs_audit"))
        {
            // Takes the top-level error first, then the first per-file error, then a message
            // quoting the exit code.
            var error = body["error"]?.GetValue<string>()
                        ?? FirstFileError(body)
                        ?? $"終了コード {code}";
            result["exit"] = code;
            result["command"] = viewer;
            result["opened"] = false;
            result["error"] = error;
            // DeepClone is needed because a JsonNode that already has a parent cannot be added to
            // a second object.
            if (body["quota"] is { } q) result["quota"] = q.DeepClone();
            if (body["status"] is { } st) result["status"] = st.DeepClone();
            // 画面を開かない理由を標準エラーにも出す
            if (!forMcp) Console.Error.WriteLine((code == (int)UgcExit.License ? "ugc: 🔒 " : "ugc: ") + error + "（画面は開きませんでした）");
            // Returns without Finish, so the exit is the command's own code and the stderr line
            // already carries the not-opened note.
            return (code, result);
        }
        // Removes the old and new values from each result point before the body is written to
        // disk.
        StripCoordinates(body);
        body["open"] = new JsonObject
        {
            ["version"] = Version,
            ["cwd"] = Directory.GetCurrentDirectory(),
            ["command"] = viewer,
            ["args"] = args,
        };
        // The file is created before launch because the viewer receives only its path.
        var path = WriteHandoff(body);
        var (opened, error2) = Launch(path);
        if (!opened)
        {
            // If the launch fails, no viewer will read the file, so it is removed before the error
            // is reported.
            TryDelete(path);
            return Finish(result, UgcExit.Failed, error2!, false, viewer, forMcp);
        }
        var file = FirstFile(body);
        // The success message names the first file's file name, or the viewer name when there are
        // no files.
        var name = file != null ? Path.GetFileName(file) : viewer;
        result["handoff"] = path;
        if (body["quota"] is { } qq) result["quota"] = qq.DeepClone();
        // Exit keeps the command's code, so a failed audit (1, 3) or a partial result (5) is still
        // reported even though the viewer opened.
        return Finish(result, (UgcExit)code, "画面で開きました: " + name, true, viewer, forMcp);
    }

    /// <summary>
    /// Fills exit, command, opened and either message or error. Unless forMcp is set, success goes
    /// to UgcConsole.Out and failure to stderr with a ugc prefix.
    /// </summary>
    private static (int, JsonObject) Finish(JsonObject result, UgcExit exit, string message, bool opened, string? command, bool forMcp)
    {
        result["exit"] = (int)exit;
        if (command != null) result["command"] = command;
        result["opened"] = opened;
        result[opened ? "message" : "error"] = message;
        if (!forMcp)
        {
            if (opened) UgcConsole.Out.WriteLine(message);
            else Console.Error.WriteLine("ugc: " + message);
        }
        return ((int)exit, result);
    }

    /// <summary>結果を詰めた handoff ファイルを一時フォルダーに書き、そのパスを返す。
    /// CreateNew は同じ名前があれば書かずに失敗するので、推測しにくい名前にする。</summary>
    public static string WriteHandoff(JsonObject body)
    {
        // 8 random bytes give 16 lowercase hex characters, so the file name is hard to predict.
        var name = "ugc-open-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant() + ".json";
        var path = Path.Combine(Path.GetTempPath(), name);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            // 作成時点から owner 以外には読み書きさせない
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var fs = new FileStream(path, options);
        var utf8NoBom = new UTF8Encoding(false);  // BOM なし
        fs.Write(utf8NoBom.GetBytes(JsonOut.Serialize(body)));
        return path;
    }

    private static void TryDelete(string path)
    {
        // A failed delete is ignored so that the launch error is the one reported.
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns the file field of the first entry in files, or null when files is absent or empty.
    /// </summary>
    private static string? FirstFile(JsonObject body) =>
        body["files"] is JsonArray fs && fs.FirstOrDefault() is JsonNode first
            ? first["file"]?.GetValue<string>() : null;

    /// <summary>files の中で最初に見つかったエラーの説明を返す。</summary>
    private static string? FirstFileError(JsonObject body) =>
        body["files"] is JsonArray fs
            ? fs.Select(f => f?["error"]?.GetValue<string>()).FirstOrDefault(e => e != null)
            : null;

    /// <summary>
    /// Only object entries under result.points are changed; a body of any other shape is left as it
    /// is.
    /// </summary>
    private static void StripCoordinates(JsonObject body)
    {
        if (body["result"]?["points"] is JsonArray points)
            foreach (var p in points)
                if (p is JsonObject o) { o.Remove("old"); o.Remove("new"); }
    }

    /// <summary>GUI を別プロセスで起動する。戻り値は開けたかどうかと、開けなかった理由。</summary>
    private static (bool Opened, string? Error) Launch(string? handoff)
    {
        var gui = GuiLocator.Find();
        if (gui == null)
            return (false, "UwGCnv の画面が見つかりません（ugc と同じフォルダー・UwGCnv.app（旧 UwGCnv Pro.app）の中・/Applications を探しました）");
        // On Linux without DISPLAY it fails early, unless UGC_GUI is set explicitly.
        if (OperatingSystem.IsLinux()
            && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
            && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UGC_GUI")))
            return (false, "画面を出す先（DISPLAY）がありません。画面の無い所では -open を付けずに使ってください（画面は開きませんでした）");
        // 先に動いている画面があればそちらへ渡す
        if (UgcOpenChannel.TrySend(gui, handoff, 3000))
            return (true, null);

        try
        {
            ProcessStartInfo psi;
            if (OperatingSystem.IsWindows())
            {
                psi = new ProcessStartInfo(gui) { UseShellExecute = false };
            }
            else
            {
                // launcher shell を挟んで ugc の標準入出力を画面から切り離す
                psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
                psi.ArgumentList.Add("-c");
                // The shell receives the viewer path as $0 and the rest as $@, then execs into the
                // viewer with stdin, stdout and stderr on /dev/null. ArgumentList passes each
                // argument separately, so paths with spaces survive.
                psi.ArgumentList.Add("exec \"$0\" \"$@\" </dev/null >/dev/null 2>&1");
                psi.ArgumentList.Add(gui);
            }
            // With a null handoff the viewer starts with no file argument.
            if (handoff != null) { psi.ArgumentList.Add(GuiArgument); psi.ArgumentList.Add(handoff); }
            // 起動時のフォルダーを画面へ渡す
            try { psi.Environment[LaunchDirVariable] = Directory.GetCurrentDirectory(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { /* 取れなければ渡さない */ }
            // Disposing the Process object releases only the handle, and the child keeps running;
            // a null return means no process was started.
            using var proc = Process.Start(psi);
            return proc == null ? (false, "UwGCnv の画面を起動できませんでした（" + gui + "）") : (true, null);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
                                    or InvalidOperationException or IOException)
        { return (false, $"UwGCnv の画面を起動できませんでした（{gui}: {e.Message}）"); }
    }
}

/// <summary>GUI 実行ファイルの位置。
/// 検索順 UGC_GUI → ugc と同じディレクトリ → macOS の /Applications・~/Applications。</summary>
public static class GuiLocator
{
    /// <summary>
    /// Tried in order; the first existing file that is not the tool itself wins.
    /// </summary>
    private static readonly string[] Names = { "GeoConverterJP", "GeoConverterJP.exe", "UwGCnv", "UwGCnv.exe",
        "UwGCnv Pro", "UwGCnv Pro.exe" };
    private static readonly string[] AppBundles = { "UwGCnv.app", "UwGCnv Pro.app" };

    public static string? Find()
    {
        // UGC_GUI が設定されていればそれだけを使い、無ければ null を返す
        var gui = Environment.GetEnvironmentVariable("UGC_GUI");
        // When UGC_GUI is set but missing on disk, the result is null, with no fallback to the
        // other locations.
        if (gui is { Length: > 0 })
            return File.Exists(gui) ? gui : null;
        var self = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(self))
        {
            // シンボリックリンク配置（~/bin/ugc → /opt/UwGCnv/ugc/<ver>/ugc）では元の場所から探す
            try
            {
                // ResolveLinkTarget returns null when the tool path is not a link, so self stays
                // unchanged.
                var real = File.ResolveLinkTarget(self, returnFinalTarget: true);
                if (real != null) self = real.FullName;
            }
            catch (IOException) { }
            var dir = Path.GetDirectoryName(self)!;
            foreach (var name in Names)
            {
                var candidate = Path.Combine(dir, name);
                // Comparing full paths keeps the tool from returning itself if its own file
                // matches one of the names.
                if (File.Exists(candidate)
                    && !string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(self), StringComparison.Ordinal))
                    return candidate;
            }
        }
        // macOS: アプリの中の Contents/MacOS/ を探す
        if (OperatingSystem.IsMacOS())
        {
            var homes = new[] { "/Applications", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications") };
            foreach (var h in homes)
                foreach (var a in AppBundles)
                {
                    // Inside a bundle only the GeoConverterJP executable is tried; /Applications
                    // is searched before the user's Applications folder.
                    var bundled = Path.Combine(h, a, "Contents", "MacOS", "GeoConverterJP");
                    if (File.Exists(bundled)) return bundled;
                }
        }
        return null;
    }
}

/// <summary>ugc mcp の許可フォルダ制限。リンクは辿った先で判定する。</summary>
public static class UgcSandbox
{
    /// <summary>
    /// Limits recursion through chains of links, so a link loop ends in null instead of overflowing
    /// the stack.
    /// </summary>
    private const int MaxLinkDepth = 40;

    /// <summary>
    /// Null means no sandbox. An empty list means a sandbox that refuses every path.
    /// </summary>
    private static List<string>? _roots;
    /// <summary>
    /// Ordinal comparison is enough because RealPath has already normalized name case.
    /// </summary>
    private static readonly StringComparison Cmp = StringComparison.Ordinal;
    /// <summary>
    /// Lists a single folder case-insensitively, including hidden and system entries.
    /// </summary>
    private static readonly EnumerationOptions AnyCase = new()
    { MatchCasing = MatchCasing.CaseInsensitive, AttributesToSkip = FileAttributes.None, RecurseSubdirectories = false };

    public static bool Active => _roots != null;
    public static IReadOnlyList<string> Roots => _roots ?? new();

    /// <summary>--allow 指定を承認済みの実体パスとして固定する。</summary>
    public static void Configure(IEnumerable<string> folders)
    {
        var list = new List<string>();
        foreach (var f in folders)
        {
            // Each folder is resolved to its real path. A missing or unresolvable folder throws
            // before _roots is assigned, so a bad list never takes effect in part.
            var full = Path.GetFullPath(f);
            if (!Directory.Exists(full))
                throw new UsageException("許可フォルダがありません: " + f);
            list.Add(RealPath(full) ?? throw new UsageException("許可フォルダの実際の場所をたどれません: " + f));
        }
        _roots = list;
        // Glob then drops any folder that IsAllowed rejects.
        Glob.AllowDirectory = IsAllowed;
        // 読み込み・書き出しするファイルにも同じ制限をかける
        GeoConverterJP.Formats.FileAccessGuard.Check = (path, write) =>
        {
            // The UsageException is rethrown as UnauthorizedAccessException, which is what the
            // file access callers receive.
            try { Check(path, write ? "書き出し" : "読み込み"); }
            catch (UsageException e) { throw new UnauthorizedAccessException(e.Message); }
        };
    }

    /// <summary>許可フォルダの外か、実際の場所をたどれないパスなら UsageException を投げる。</summary>
    public static void Check(string path, string what)
    {
        // With no sandbox configured, every path passes.
        if (_roots is null) return;
        if (_roots.Count == 0)
            throw new UsageException("許可フォルダがありません（ugc mcp --allow <フォルダ> で起動してください）");
        var full = Path.GetFullPath(path);
        var real = RealPath(full) ?? throw new UsageException(
            $"実際の場所をたどれない（リンクを読めない・輪になっている）ので使えません（{what}）: {path}");
        // A path outside every root fails; with root /data, the real path /data2/x is rejected.
        if (!_roots.Any(r => IsUnder(real, r)))
            throw new UsageException(
                $"許可フォルダの外なので使えません（{what}）: {path}。許可フォルダ: {string.Join("・", _roots)}");
    }

    /// <summary>
    /// Never throws for a refused path: an unresolvable path simply gives false.
    /// </summary>
    public static bool IsAllowed(string path) =>
        _roots is null ||
        RealPath(Path.GetFullPath(path)) is { } real &&
        _roots.Any(r => IsUnder(real, r));

    /// <summary>検索の文字列が許可フォルダの外を指していないか調べる。</summary>
    public static void CheckPattern(string pattern)
    {
        if (_roots is null) return;
        // For a wildcard pattern, only the folder part returned by Glob.Split is checked;
        // otherwise the whole pattern is checked as a path.
        var (dir, _) = Glob.Split(pattern);
        // ワイルドカードがあれば、その手前のフォルダを調べる
        Check(Glob.HasWildcard(pattern) ? dir : pattern, "入力");
    }

    /// <summary>path が root そのものか、その下にあるか。</summary>
    private static bool IsUnder(string path, string root)
    {
        if (string.Equals(path, root, Cmp)) return true;
        // Appending the separator keeps /data from matching /database. A root that already ends in
        // a separator, such as "/", is used as it is.
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, Cmp);
    }

    /// <summary>リンクを辿り、大文字小文字だけ違う名前は実際の名前にそろえたパスを返す。
    /// たどれない（リンクを読めない・深すぎる）ときは null。</summary>
    public static string? RealPath(string fullPath)
    {
        return RealPath(fullPath, 0);
    }

    private static string? RealPath(string fullPath, int depth)
    {
        if (depth > MaxLinkDepth) return null;
        var root = Path.GetPathRoot(fullPath) ?? "";
        var parts = fullPath[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // On Windows the root is upper-cased, so c:\ and C:\ give the same result.
        var current = OperatingSystem.IsWindows() ? root.ToUpperInvariant() : root;
        for (var i = 0; i < parts.Length; i++)
        {
            var component = parts[i];
            var candidate = Path.Combine(current, component);
            string? linkTarget;
            bool exists;
            try
            {
                // The candidate is tested as a directory first; FileInfo is used otherwise,
                // including for paths that do not exist.
                exists = Directory.Exists(candidate) || File.Exists(candidate);
                FileSystemInfo info = Directory.Exists(candidate)
                    ? new DirectoryInfo(candidate)
                    : new FileInfo(candidate);
                linkTarget = info.LinkTarget;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
            if (linkTarget != null)
            {
                // A relative link target is resolved against the folder holding the link. Any
                // unresolvable target makes the whole result null.
                var onward = RealPath(Path.GetFullPath(linkTarget, current), depth + 1);
                if (onward is null) return null;
                current = onward;
                continue;
            }
            else if (!exists)
            {
                // 存在しない部分から先はそのまま足す
                return Path.Combine([candidate, .. parts[(i + 1)..]]);
            }
            else if (component.IndexOfAny(['*', '?']) < 0)
            {
                // 大文字小文字だけ違う名前は実際の名前にそろえる
                try
                {
                    var actual = new DirectoryInfo(current).EnumerateFileSystemInfos(component, AnyCase)
                        .Select(x => x.Name).ToList();
                    // An exact match keeps its name; otherwise the first case-insensitive match is
                    // used, so Data becomes data.
                    if (!actual.Contains(component, StringComparer.Ordinal) && actual.Count > 0)
                        candidate = Path.Combine(current, actual[0]);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
            }
            current = candidate;
        }
        return current;
    }
}
