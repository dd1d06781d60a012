/*
 * Keeps a per-day count of single-point calculations in a small JSON file shared with the GUI,
 * keyed by today's JST date so that a new day reads as zero. Callers run Check before the work and
 * Commit with the number of successful results afterwards. Info reports the state for output, and
 * QuotaException reuses it when the limit is hit. While Configure has not been called the licence
 * is null, which also counts as unlimited.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GeoConverterJP.Services;

namespace GeoConverterJP.Ugc;

/// <summary>1 日の使用上限</summary>
/// <remarks>
/// 置き場所は GUI と共有する（IxbeVoDesktop.AppDataDirectory）。
/// 製品版に入っていれば無制限、体験版なら上限を数える。
/// </remarks>
public static class Quota
{
    /// <summary>1 日に使える回数</summary>
    public const int Limit = 64;

    /// <summary>計上単位名</summary>
    public const string Name = "spot";

    /// <summary>見出し</summary>
    public const string Short = "1 点ずつの計算";

    /// <summary>
    /// 残り上限・使い切り時の文面に入れる計上内容
    /// </summary>
    public static readonly string Label = $"{Short}（変換・距離・ジオイド・地震・地点）{Limit} 回";

    /// <summary>日付の区切りは日本時間</summary>
    static readonly TimeSpan Jst = TimeSpan.FromHours(9);

    static readonly object Lock = new();

    static string FilePath => Path.Combine(IxbeVo.Desktop.IxbeVoDesktop.AppDataDirectory, "quota.json");

    static DateTimeOffset NowJst => DateTimeOffset.UtcNow.ToOffset(Jst);
    /// <summary>
    /// Invariant culture keeps the stored date in Gregorian digits whatever the user's culture, so
    /// Load's string comparison matches.
    /// </summary>
    static string Today => NowJst.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>0:00 JST に消えるため、出力は「明日」ではなく具体時刻にする</summary>
    static string ResetAt
    {
        get
        {
            DateTimeOffset n = NowJst;
            // This is midnight of the current JST day plus one day: at 15:30 JST it gives the next
            // day at 00:00:00+09:00.
            DateTimeOffset next = new DateTimeOffset(n.Year, n.Month, n.Day, 0, 0, 0, Jst).AddDays(1);
            return next.ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    static LicenseManager? _license;

    /// <summary>呼び出し方で無料を決めず、GUI と同じ LicenseManager に委ねる</summary>
    public static void Configure(LicenseManager license) => _license = license;

    /// <summary>製品版なら無制限</summary>
    public static bool Unlimited => _license?.IsUnlocked ?? true;

    /// <summary>今日の使用回数。日付が変わっていたら 0</summary>
    public static int Used()
    {
        lock (Lock)
            return Load();
    }

    /// <summary>使い始める前に上限を確かめる（1 回の呼び出しが複数件を作ることがあるため単位を指定できる）</summary>
    public static void Check(int points = 1)
    {
        if (Unlimited)
            return;

        int used = Used();
        // With 62 used, points = 2 reaches exactly 64 and passes, while points = 3 gives 65 and throws.
        if (used + points > Limit)
            throw new QuotaException(used);
    }

    /// <summary>成功した回数だけ足す</summary>
    public static JsonObject Commit(int points = 1)
    {
        if (Unlimited)
            return Info();

        lock (Lock)
        {
            // Reading and writing under one lock keeps two commits in this process from reading
            // the same count and losing one.
            int next = Load() + points;
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                // The file holds only the date and the new total, so any older point/measure keys
                // are replaced by a single count here.
                string text = new JsonObject { ["date"] = Today, ["count"] = next }.ToJsonString();
                SolneRel.Core.SmallFile.WriteText(FilePath, text);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // 書けなくても処理は成功
            }
        }
        return Info();
    }

    public static JsonObject Info()
    {
        if (Unlimited)
        {
            return new JsonObject { ["kind"] = Name, ["unlimited"] = true };
        }

        // remaining is clamped at 0 because Commit adds points without checking, so used can exceed
        // Limit: 66 used gives 0, not -2.
        int u = Used();
        return new JsonObject
        {
            ["kind"] = Name,
            ["limit"] = Limit,
            ["used"] = u,
            ["remaining"] = Math.Max(0, Limit - u),
            // JST の 0:00 に消えるため、使い切りで止まった人への見通しに要る
            ["resetAt"] = ResetAt,
        };
    }

    static int Load()
    {
        try
        {
            // The saved count is used only when its date equals today's JST date; another date, no
            // file or unparsable JSON all fall through to 0.
            string? text = SolneRel.Core.SmallFile.TryReadText(FilePath);
            if (text != null
                && JsonNode.Parse(text) is JsonObject o
                && o["date"] is JsonValue d
                && d.TryGetValue<string>(out string? date)
                && date == Today)
            {
                // 古い形式（point と measure）が来ても欠けないよう足し合わせる
                return o.ContainsKey("count")
                    ? Positive(o["count"]!)
                    : Positive(o["point"]!) + Positive(o["measure"]!);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException)
        {
            // 読めないときは引き継がずに 0 から
        }
        return 0;
    }

    /// <summary>負の値を正の回数に数えない</summary>
    internal static int Positive(JsonNode x) =>
        x is JsonValue v && v.TryGetValue<int>(out int n) && n > 0 ? n : 0;
}

/// <summary>
/// 上限に達した
/// </summary>
public sealed partial class QuotaException : Exception
{
    private int used;

    public QuotaException(int used)
        : base($"今日の無料の回数（{Quota.Label}）を使い切りました。日本時間 0 時に戻ります（ライセンス・試用なら無制限）")
    {
        this.used = used;
    }

    /// <summary>
    /// Starts from the live Info, overwrites used with the count captured when the exception was
    /// raised, and drops remaining.
    /// </summary>
    public JsonObject QuotaJson()
    {
        JsonObject o = Quota.Info();
        o["used"] = used;
        o.Remove("remaining");
        return o;
    }
}
