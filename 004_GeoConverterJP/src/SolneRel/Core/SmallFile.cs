using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SolneRel.Core;

/// <summary>
/// Small files (settings, allow lists, counters, result lists) that are read wholly before use and
/// written whole. A write goes to a temporary file beside the target and then replaces it, so a
/// reader never sees half a file. A caller that loads a file marks it unloadable before parsing and
/// clears the mark once the content is in use; a file still marked (or one that cannot be read) is
/// left beside itself as "&lt;name&gt;.corrupt-&lt;yyyyMMddHHmmss&gt;" by the next WriteJson, which returns
/// that path.
/// </summary>
public static class SmallFile
{
    /// <summary>Largest file read when no limit is given.</summary>
    public const long DefaultMaxBytes = 64L * 1024 * 1024;

    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>Full paths marked by MarkUnloadable in this process.</summary>
    private static readonly HashSet<string> Unloadable = new(
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>Reads the whole file as UTF-8 (a BOM is honoured). Throws when it is missing, unreadable or
    /// larger than <paramref name="maxBytes"/>.</summary>
    public static string ReadText(string path, long maxBytes = DefaultMaxBytes)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (fs.Length > maxBytes)
            throw new IOException($"ファイルが大きすぎます（{fs.Length} バイト・上限 {maxBytes} バイト）: {path}");
        using var reader = new StreamReader(fs, Utf8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>The whole text, or null when the file does not exist. Other failures throw.</summary>
    public static string? TryReadText(string path, long maxBytes = DefaultMaxBytes)
    {
        if (!File.Exists(path)) return null;
        try { return ReadText(path, maxBytes); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    /// <summary>The lines of the whole file (LF or CRLF; no empty last line after a final newline).</summary>
    public static IReadOnlyList<string> ReadLines(string path, long maxBytes = DefaultMaxBytes)
    {
        var text = ReadText(path, maxBytes);
        if (text.Length == 0) return [];
        var lines = text.Split('\n');
        var n = text.EndsWith('\n') ? lines.Length - 1 : lines.Length;
        var result = new List<string>(n);
        for (var i = 0; i < n; i++) result.Add(lines[i].TrimEnd('\r'));
        return result;
    }

    /// <summary>Writes the text as UTF-8 without BOM through a temporary file that replaces the target.
    /// With <paramref name="durable"/> the data is flushed to the disk before the replace.</summary>
    public static void WriteText(string path, string text, bool durable = true)
    {
        var full = Path.GetFullPath(path);
        var tmp = Path.Combine(Path.GetDirectoryName(full)!,
            "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(Utf8.GetBytes(text));
                if (durable) fs.Flush(true);
            }
            File.Move(tmp, full, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Writes JSON text like WriteText. When the existing file could not be loaded (still marked
    /// unloadable, unreadable or larger than <paramref name="maxBytes"/>), it is first copied to
    /// "&lt;path&gt;.corrupt-&lt;yyyyMMddHHmmss&gt;" and that path is returned; otherwise null.
    /// </summary>
    public static string? WriteJson(string path, string text, long maxBytes = DefaultMaxBytes, bool durable = true)
    {
        string? kept = null;
        if (State(path, maxBytes) == SmallFileState.Unreadable)
        {
            var stamp = path + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            kept = stamp;
            for (var i = 2; File.Exists(kept); i++) kept = stamp + "-" + i.ToString(CultureInfo.InvariantCulture);
            File.Copy(path, kept);
        }
        WriteText(path, text, durable);
        ClearUnloadable(path);
        return kept;
    }

    /// <summary>Marks the file as not (yet) loaded; set before parsing, so a failed parse leaves it set.</summary>
    public static void MarkUnloadable(string path)
    {
        lock (Unloadable) Unloadable.Add(Path.GetFullPath(path));
    }

    /// <summary>Removes the mark once the content has been loaded.</summary>
    public static void ClearUnloadable(string path)
    {
        lock (Unloadable) Unloadable.Remove(Path.GetFullPath(path));
    }

    /// <summary>A short reason for a failed read or write, for messages to the user.</summary>
    public static string Reason(Exception e) => e switch
    {
        UnauthorizedAccessException => "読み書きの権限がありません",
        FileNotFoundException or DirectoryNotFoundException => "ファイルかフォルダがありません",
        PathTooLongException => "パスが長すぎます",
        JsonException j => "JSON として読めません" + (j.LineNumber is long line ? $"（{line + 1} 行目）" : ""),
        _ => e.Message,
    };

    /// <summary>Missing, Readable, or Unreadable (cannot be read, too large, or still marked unloadable).</summary>
    private static SmallFileState State(string path, long maxBytes)
    {
        if (!File.Exists(path)) return SmallFileState.Missing;
        lock (Unloadable)
            if (Unloadable.Contains(Path.GetFullPath(path))) return SmallFileState.Unreadable;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return fs.Length <= maxBytes ? SmallFileState.Readable : SmallFileState.Unreadable;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return SmallFileState.Unreadable;
        }
    }
}
