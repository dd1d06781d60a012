/*
 * Splits command-line tokens into positional arguments, options that take a value and bare flags,
 * and rejects any option it does not know. Each command then calls Allow to refuse known options
 * that do not apply to it, and reads the results through Value, Flag and Positionals.
 */
using System.Globalization;

namespace GeoConverterJP.Ugc;

/// <summary>使い方の誤り</summary>
public sealed class UsageException : Exception
{
    public UsageException(string message) : base(message) { }
}

/// <summary>引数の読み取り。位置引数・値付きオプション・フラグに分ける</summary>
public sealed class UgcArgs
{
    /// <summary>値を取るオプション</summary>
    private static readonly HashSet<string> ValueOptions = new()
    {
        "--to", "--out", "--crs", "--from", "--in-acrs", "--out-acrs", "--log", "--jobs",
        "--format", "--merge",
        "--axis", "--height", "--geoid", "--encoding", "--crs2", "--distance", "--azimuth",
        "--report", "--method", "--key", "--threshold", "--answers",
        "--event", "--file", "--offset", "--limit",
        "--pos2jgd", "--date",
    };

    /// <summary>値を取らないオプション</summary>
    private static readonly HashSet<string> FlagOptions = new()
    {
        "--overwrite", "--dry-run", "--json", "--help", "-h", "--version",
        "--no-out-acrs",
        "--dms",
        "--grid",
        "--suggest",
        "--per-feature",
        "--as-is",
    };

    public static UgcArgs Parse(IEnumerable<string> args)
    {
        var p = new UgcArgs();
        var list = args.ToList();
        for (int i = 0; i < list.Count; i++)
        {
            string a = list[i];
            // Everything after a bare "--" is positional, even tokens that start with '-'.
            if (a == "--")
            {
                p.Positionals.AddRange(list.Skip(i + 1));
                break;
            }
            // Negative numbers and number lists such as "-1.5" or "-1,2.5" stay positional instead
            // of being read as options.
            if (a.StartsWith('-') && !IsNumber(a) && !IsNumberList(a))
            {
                string key = a;
                string value = "";
                bool hasValue = false;
                int eq = a.IndexOf('=');
                // "--to=x" splits into key "--to" and value "x".
                if (eq > 0)
                {
                    key = a[..eq];
                    value = a[(eq + 1)..];
                    hasValue = true;
                }

                if (ValueOptions.Contains(key))
                {
                    if (!hasValue)
                    {
                        if (i + 1 >= list.Count)
                            throw new UsageException(key + " の値がありません");
                        // The next token is taken as the value whatever it looks like, so
                        // "--offset -1" stores "-1" for Paging to reject.
                        value = list[++i];
                    }
                    // A repeated value option keeps the last value given.
                    p._values[key] = value;
                }
                else if (FlagOptions.Contains(key) && !hasValue)
                {
                    // Reached only when no "=value" was written. "-h" is stored as "--help", so
                    // Flag("--help") covers both spellings.
                    p._flags.Add(key == "-h" ? "--help" : key);
                }
                else
                {
                    // Also reached for a known flag written with '=', such as "--json=1".
                    throw new UsageException("知らないオプションです: " + a + "（ugc --help）");
                }
                continue;
            }
            p.Positionals.Add(a);
        }
        return p;
    }

    /// <summary>
    /// <c>,</c> で区切った数の並びかどうか
    /// </summary>
    public static bool IsNumberList(string s) => s.Contains(',') && s.Split(',').All(IsNumber);

    /// <summary>数として読めるか（<c>-1</c> や <c>-1.5</c> をオプションでなく値として扱うため）</summary>
    public static bool IsNumber(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

    public string? Value(string name) => _values.TryGetValue(name, out string? v) ? v : null;
    public bool Flag(string name) => _flags.Contains(name);
    public IReadOnlyDictionary<string, string> Options => _values;
    public IReadOnlyCollection<string> Flags => _flags;
    public bool Json => Flag("--json");

    /// <summary>使えないものが来たら知らせる</summary>
    public void Allow(string command, params string[] names)
    {
        // --help and --json are accepted by every command on top of the names passed in.
        var allowed = new HashSet<string>(names) { "--help", "--json" };
        foreach (string key in _values.Keys.Concat(_flags))
        {
            if (!allowed.Contains(key))
                throw new UsageException($"{command} では {key} は使えません（ugc {command} --help）");
        }
    }

    public List<string> Positionals { get; } = new();

    /// <summary>
    /// Keys match case-sensitively, so "--JSON" fails both in Parse and in Allow.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
    private readonly HashSet<string> _flags = new(StringComparer.Ordinal);
}
