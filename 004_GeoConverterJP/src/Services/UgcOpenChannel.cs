/*
 * Lets a later launch hand a file path to the first running GUI over a named pipe limited to the
 * current user. Both sides compute the same pipe name from the user name and the resolved GUI
 * path. StartServer probes for a live receiver, removes a stale Unix socket, and runs ServeAsync,
 * which keeps one listening instance ready and passes each connection to HandleAsync. TrySend
 * writes one newline-terminated UTF-8 line and waits for a reply line. HandleAsync answers ok only
 * for an empty line or a path that IsHandoffPath accepts, and calls onOpen after the reply is
 * flushed.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GeoConverterJP.Services;

/// <summary>2 本目以降の `ugc -open` を最初の GUI に開かせる受け口（名前付きパイプ）。受け渡しファイルのパスを UTF-8 の 1 行で受け、ok / ng を返す。</summary>
public static partial class UgcOpenChannel
{
    /// <summary>
    /// ReadLineAsync gives up and returns null once 4096 bytes arrive without a newline.
    /// </summary>
    private const int MaxLine = 4096;

    /// <summary>パイプ名。ユーザ名と GUI の実体パスの SHA-256 を 16 進 16 桁にしたもの。</summary>
    public static string PipeName(string guiPath)
    {
        // Resolving links gives a launch through a symlink the same pipe name as a direct launch.
        var basis = Environment.UserName + "\n" + Resolve(guiPath);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(basis));
        // The first 16 hex characters are 8 bytes of the hash, so names look like "ugco-" plus 16
        // lowercase hex digits.
        return "ugco-" + Convert.ToHexStringLower(hash)[..16];
    }

    /// <summary>パスを絶対パスにし、リンクなら最終的なリンク先に解決する。解決できなければ絶対パスのまま。</summary>
    private static string Resolve(string path)
    {
        var full = Path.GetFullPath(path);
        try
        {
            // With returnFinalTarget the whole chain of links is followed, and null means the path
            // is not a link; an IOException keeps the plain full path.
            var resolved = File.ResolveLinkTarget(full, returnFinalTarget: true);
            if (resolved is not null)
            {
                full = resolved.FullName;
            }
        }
        catch (IOException)
        {
        }

        return full;
    }

    /// <summary>Windows 以外で名前付きパイプの実体になるソケットのパス（Windows では null）。</summary>
    private static string? UnixSocketPath(string name)
    {
        // This matches where .NET places the Unix domain socket for a pipe name, which lets a
        // missing file be detected without connecting.
        return OperatingSystem.IsWindows() ? null : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name);
    }

    /// <summary>受け渡しファイルのパスを最初の GUI に送る。受け手が ok と返したときだけ true。</summary>
    public static bool TrySend(string guiPath, string handoff, int timeoutMs = 3000)
    {
        var name = PipeName(guiPath);
        var sock = UnixSocketPath(name);
        // Without a socket file there is no receiver, so the method fails at once instead of
        // waiting for the connect timeout.
        if (sock is not null && !File.Exists(sock))
        {
            return false;
        }

        try
        {
            // One token bounds the whole exchange: connect, write, flush and read.
            using var cts = new CancellationTokenSource(timeoutMs);
            // CurrentUserOnly は受け口側と同じにそろえる。
            using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // The connect is capped at 1000 ms even when timeoutMs is larger.
            client.ConnectAsync(Math.Min(timeoutMs, 1000), cts.Token).GetAwaiter().GetResult();
            var payload = Encoding.UTF8.GetBytes(handoff + "\n");
            client.WriteAsync(payload, cts.Token).AsTask().GetAwaiter().GetResult();
            client.FlushAsync(cts.Token).GetAwaiter().GetResult();
            var answer = ReadLineAsync(client, cts.Token).GetAwaiter().GetResult();
            // "ng", or a null from a closed or overlong reply, returns false.
            return answer == "ok";
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>最初の GUI の受け口を開く。すでに受け手がいるか、開けなければ false。</summary>
    public static bool StartServer(string guiPath, Action<string> onOpen, Action<string>? log = null)
    {
        var name = PipeName(guiPath);
        // 受け手がすでに応答するなら開かない。応答しない残りのソケットは消してから開く。
        if (ReceiverResponds(name))
        {
            return false;
        }

        var sock = UnixSocketPath(name);
        if (sock is not null && File.Exists(sock))
        {
            try
            {
                // The leftover socket of a dead receiver is removed so the new server can bind
                // that name.
                File.Delete(sock);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 消せないソケットがあるときは受け口を開かない。
                return false;
            }
        }

        NamedPipeServerStream first;
        try
        {
            // The first instance is created here, not in the task, so a failure shows up as a
            // false return.
            first = Create(name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log?.Invoke("ugc -open の受け口を開けません（" + ex.Message + "）");
            return false;
        }

        _ = Task.Run(() => ServeAsync(name, first, onOpen, log));
        return true;
    }

    /// <summary>受け手がいるかを接続だけで確かめる。接続できれば true。</summary>
    private static bool ReceiverResponds(string name)
    {
        var sock = UnixSocketPath(name);
        if (sock is not null && !File.Exists(sock))
        {
            return false;
        }

        try
        {
            using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            client.Connect(200);
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Allowing the maximum number of instances lets a fresh one be created while earlier
    /// connections are still being handled.
    /// </summary>
    private static NamedPipeServerStream Create(string name) => new(
        name,
        PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    private static async Task ServeAsync(
        string name, NamedPipeServerStream server, Action<string> onOpen, Action<string>? log)
    {
        while (true)
        {
            try
            {
                await server.WaitForConnectionAsync();
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                log?.Invoke("ugc -open の受け口が閉じました（" + ex.Message + "）");
                break;
            }

            var conn = server;
            try
            {
                // The next instance is created before this connection is handled, so another
                // client can connect in the meantime.
                server = Create(name);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 次の受け口を開けないときは、いまの接続にだけ応えて終わる。
                log?.Invoke("ugc -open の受け口を開き直せません（" + ex.Message + "）");
                await HandleAsync(conn, onOpen);
                return;
            }

            // This is not awaited, so connections are handled concurrently while the loop goes
            // back to waiting.
            _ = HandleAsync(conn, onOpen);
        }
    }

    private static async Task HandleAsync(NamedPipeServerStream conn, Action<string> onOpen)
    {
        // The connection is disposed on every exit path, including the early returns.
        await using var _ = conn;
        try
        {
            // Reading the line and writing the reply together get 3 seconds.
            using var cts = new CancellationTokenSource(3000);
            var path = await ReadLineAsync(conn, cts.Token);
            if (path is null)
            {
                return;
            }

            // For an empty line, onOpen is later called with null despite the null-forgiving
            // operator.
            var open = path.Length == 0 ? null : path;  // 空行は開くだけ
            // 受け渡しファイルとして正しくないパスは受け取らない。
            if (open is not null && !IsHandoffPath(open))
            {
                // A rejected path gets ng, and onOpen is not called.
                await conn.WriteAsync(Encoding.UTF8.GetBytes("ng\n"), cts.Token);
                return;
            }

            await conn.WriteAsync(Encoding.UTF8.GetBytes("ok\n"), cts.Token);  // ok はパスを検査してから返す
            await conn.FlushAsync(cts.Token);
            // onOpen runs only after the flush, so the sender has its ok before the file is acted
            // on.
            onOpen(open!);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            // 通信の失敗は送った側に任せる。
        }
    }

    /// <summary>
    /// Exactly 16 lowercase hex digits are required; uppercase is rejected.
    /// </summary>
    [GeneratedRegex(@"^ugc-open-[0-9a-f]{16}\.json$")]
    private static partial Regex HandoffName();

    /// <summary>
    /// 受け渡しファイルのパスか。ファイル名が ugc-open-&lt;16 進 16 桁&gt;.json で、
    /// 一時フォルダの直下にあり、実在するときだけ true。
    /// </summary>
    public static bool IsHandoffPath(string path)
    {
        if (!HandoffName().IsMatch(Path.GetFileName(path)))
        {
            return false;
        }

        // GetFullPath normalises ".." segments, so the file must sit directly in the temp folder
        // and not in a subfolder; the comparison is ordinal and case-sensitive.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        var tmp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(dir.TrimEnd(Path.DirectorySeparatorChar), tmp, StringComparison.Ordinal)
            && File.Exists(path);
    }

    private static async Task<string?> ReadLineAsync(Stream s, CancellationToken ct)
    {
        var buf = new List<byte>();
        var one = new byte[1];
        // Reading one byte at a time leaves nothing past the newline consumed from the stream.
        while (buf.Count < MaxLine)
        {
            if (await s.ReadAsync(one, ct) == 0)
            {
                // At end-of-stream a partial line is returned, and an empty buffer yields null.
                return buf.Count == 0 ? null : Encoding.UTF8.GetString(buf.ToArray());
            }

            if (one[0] == '\n')
            {
                // The newline is dropped, but a carriage return sent before it stays in the
                // string.
                return Encoding.UTF8.GetString(buf.ToArray());
            }

            buf.Add(one[0]);
        }

        return null;
    }
}
