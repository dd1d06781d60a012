/*
 * Chooses which bundled pos2jgd parameter database applies to an observation date, and converts
 * coordinates between the Tokyo datum and JGD2000. Pos2JgdCatalog holds a fixed list of versions,
 * newest first. Resolve matches a date against their inclusive windows and returns the chosen
 * version with a note saying whether it had to fall back; NoteText turns that note into a log
 * message. TokyoJGDCorrection shares one static TokyoManager, which must be initialized before
 * either conversion is called. The manager reads mesh rows from TKY2JGD.db, and heights are
 * adjusted through CalculateGeoid2011 only when both height values are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IxbeVo.Logging;
using SQLite;

namespace IxbeVo.Converter;

/// <summary>
/// 同梱している pos2jgd の補正パラメータ DB（<c>pos2jgd_YYYYMM_ITRF2020.db</c>）の版の定義。
/// <para>
/// 補正の版は観測日で切り替える。適用期間が重なる版があるときは、公開日が新しい版を選ぶ。
/// 適用期間に穴があるときは、直前の版を使う。
/// </para>
/// </summary>
public sealed record Pos2JgdVersion(
    string Id,
    DateOnly ValidFrom,
    DateOnly ValidTo,
    DateOnly ReleaseDate,
    string ParameterVersion = "Ver.1.0.0")
{
    /// <summary>同梱している DB の物理ファイル名。</summary>
    public string DbFileName => $"pos2jgd_{Id}_ITRF2020.db";

    /// <summary>表示名。</summary>
    public string Name => $"pos2jgd {Id}";

    public string PeriodText => $"{ValidFrom:yyyy-MM-dd}〜{ValidTo:yyyy-MM-dd}";

    public string Label => $"{Name}（適用 {PeriodText}）";

    /// <summary>
    /// Both ends are inclusive, so when one version's ValidTo is the day before the next version's
    /// ValidFrom, no day is left uncovered.
    /// </summary>
    public bool Covers(DateOnly date) => date >= ValidFrom && date <= ValidTo;
}

/// <summary>補正の解決結果。どの版を使ったか・なぜその版かを示す注記。</summary>
public readonly record struct Pos2JgdResolution(
    Pos2JgdVersion Version,
    Pos2JgdNote Note,
    DateOnly Date)
{
    /// <summary>ログなどに出す日本語の注記（Note が None なら null）。</summary>
    public string? NoteText => Note switch
    {
        Pos2JgdNote.Gap =>
            $"観測日 {Date:yyyy-MM-dd} に当たる pos2jgd の版が無いため、直前の版 {Version.Id}（適用 {Version.PeriodText}）で補正しました。",
        Pos2JgdNote.BeforeOldest =>
            $"観測日 {Date:yyyy-MM-dd} は同梱の一番古い pos2jgd の版より前のため、{Version.Id}（適用 {Version.PeriodText}）で補正しました。",
        Pos2JgdNote.AfterNewest =>
            $"観測日 {Date:yyyy-MM-dd} は同梱の一番新しい pos2jgd の版 {Version.Id}（適用 {Version.PeriodText}）の期間より後です。新しい版が出ている可能性があります。",
        _ => null,
    };
}

/// <summary>pos2jgd 補正 DB の定義と、観測日から使う版を決める窓口。</summary>
public static class Pos2JgdCatalog
{
    /// <summary>
    /// 同梱している版（新しい順）。
    /// </summary>
    public static IReadOnlyList<Pos2JgdVersion> All { get; } =
    [
        new Pos2JgdVersion("202610", new DateOnly(2026, 12,  1), new DateOnly(2027,  3, 31), new DateOnly(2026, 11, 30)),
        new Pos2JgdVersion("202607", new DateOnly(2026, 10,  1), new DateOnly(2026, 11, 30), new DateOnly(2026,  9, 30)),
        new Pos2JgdVersion("202605", new DateOnly(2026,  7,  1), new DateOnly(2026,  9, 30), new DateOnly(2026,  6, 29), "Ver.1.0.1"),
        new Pos2JgdVersion("202604", new DateOnly(2026,  4, 21), new DateOnly(2026,  6, 30), new DateOnly(2026,  5, 15)),
        new Pos2JgdVersion("202601", new DateOnly(2026,  4,  1), new DateOnly(2026,  4, 20), new DateOnly(2026,  5, 15), "Ver.1.0.1"),
    ];

    /// <summary>最新の版。</summary>
    public static Pos2JgdVersion Latest => All[0];

    /// <summary>今日（アプリを使っている当日）を使う場合の版（既定）。</summary>
    public static Pos2JgdVersion Default => Resolve(TodayProvider()).Version;

    /// <summary>「今日」を返す関数。テスト用に差し替え可能。
    /// 標準では UTC に 9 時間を足した日本時間の日付。</summary>
    public static Func<DateOnly> TodayProvider { get; set; } =
        () => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(9));

    /// <summary>ID から版を探す（例："202607"・"pos2jgd_202607_ITRF2020.db" も可）。無ければ null。</summary>
    public static Pos2JgdVersion? Find(string? id)
    {
        // Accepts a bare ID, a file name or a display name; input without an isolated six-digit
        // run gives null, so nothing is matched.
        var key = Normalize(id);
        // IDs are compared exactly, so a well-formed six-digit ID that is not in All returns null
        // rather than the nearest version.
        return key is null ? null : All.FirstOrDefault(v => v.Id == key);
    }

    /// <summary>"202607"・"pos2jgd_202607_ITRF2020.db"・"pos2jgd 202607" から ID（6桁の数字）を取り出す。</summary>
    public static string? Normalize(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;
        // Takes the first run of exactly six digits that does not touch other digits. In
        // pos2jgd_202607_ITRF2020.db the single 2 and the four-digit 2020 are skipped, which
        // leaves 202607; a seven-digit run never matches.
        var m = Regex.Match(id, @"(?<!\d)(\d{6})(?!\d)");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>観測日から使う版を決める。</summary>
    /// <remarks>
    /// 期間が重なるときは公開日が新しい版。最新の版の期間より後は最新の版。
    /// 穴（どの期間にも当たらない日）は直前の版。
    /// </remarks>
    public static Pos2JgdResolution Resolve(DateOnly date)
    {
        // When several windows contain the date, the one with the latest ReleaseDate wins; a day
        // inside only 202605's window returns 202605 with Note None.
        var covering = All.Where(v => v.Covers(date)).OrderByDescending(v => v.ReleaseDate).FirstOrDefault();
        if (covering is not null)
            return new Pos2JgdResolution(covering, Pos2JgdNote.None, date);

        // Relies on All[0] having the latest ValidTo: a day after 202610's window gets 202610 with
        // AfterNewest, which tells the caller a newer set may exist.
        if (date > Latest.ValidTo)
            return new Pos2JgdResolution(Latest, Pos2JgdNote.AfterNewest, date);

        // 適用期間の穴：その日以前に始まる版のうち最も新しい版を使う。
        var previous = All
            .Where(v => v.ValidFrom <= date)
            .OrderByDescending(v => v.ValidFrom)
            .ThenByDescending(v => v.ReleaseDate)
            .FirstOrDefault();
        // Reached only for a day that falls in no window but comes after some ValidFrom, i.e. a
        // hole; the version that started most recently before that day is used.
        if (previous is not null)
            return new Pos2JgdResolution(previous, Pos2JgdNote.Gap, date);

        // どの期間よりも前。一番古い版を使う。
        var oldest = All.OrderBy(v => v.ValidFrom).First();
        // No version starts on or before the date, so the earliest-starting entry (202601 here) is
        // returned with BeforeOldest.
        return new Pos2JgdResolution(oldest, Pos2JgdNote.BeforeOldest, date);
    }

    /// <summary>設定値（版 ID）から version を解決する。null なら Default。無ければ例外。</summary>
    public static Pos2JgdVersion Require(string? id)
    {
        // Null means no setting, so the version for today's date from TodayProvider is used,
        // including any fallback Resolve makes.
        if (id is null)
            return Default;
        // Any non-null value that Find cannot match, including an empty or whitespace string,
        // throws; the message lists every bundled ID.
        return Find(id)
            ?? throw new ArgumentException($"pos2jgd の版 {id} は同梱されていません（同梱: {string.Join("・", All.Select(v => v.Id))}）", nameof(id));
    }
}

/// <summary>
/// 日本測地系（Tokyo）と日本測地系2000 の相互変換。
/// 補正量は TKY2JGD.db のメッシュ補正パラメータを双一次補間して求める。
/// </summary>
public static class TokyoJGDCorrection
{
    /// <summary>
    /// Sentinel meaning a height was not supplied; it is also the default for both height
    /// parameters and is compared by exact equality.
    /// </summary>
    private const double NoValue = -9999d;

    /// <summary>
    /// One manager shared by every caller; its initialized state decides whether the conversions
    /// run at all.
    /// </summary>
    private static readonly TokyoManager _manager = new TokyoManager();

    /// <summary>
    /// DBの初期化
    /// </summary>
    /// <returns>Boolean（初期化の成否）</returns>
    public static bool InitializeDatabase()
    {
        return _manager.Initialize();
    }

    /// <summary>
    /// DBの初期化（非同期版）
    /// </summary>
    /// <returns>Task&lt;bool&gt;（初期化の成否を返す非同期タスク）</returns>
    public static async Task<bool> InitializeDatabaseAsync()
    {
        return await _manager.InitializeAsync();
    }
    /// <summary>
    /// 日本測地系2000→日本測地系（Tokyo）
    /// </summary>
    /// <param name="latitude">緯度(度分秒)</param>
    /// <param name="longitude">経度(度分秒)</param>
    /// <param name="height">楕円体高</param>
    /// <param name="geoidHeight">ジオイド高</param>
    /// <returns>ValueTuple&lt;double&gt;（緯度(度分秒),経度(度分秒),楕円体高,ジオイド高）</returns>
    public static (double tokyoLat, double tokyoLon, double tokyoHeight, double tokyoGeoid) JGD2000ToTokyo(
        double latitude, double longitude, double height = NoValue, double geoidHeight = NoValue)
    {
        // Both conversions throw until InitializeDatabase or InitializeDatabaseAsync has
        // succeeded.
        if (!_manager.IsInitialized)
            throw new InvalidOperationException("Uninitialized");

        // The inverse direction is left entirely to the manager, which receives the geoid model as
        // a latitude/longitude callback.
        return _manager.ConvertInverse(latitude,longitude,height,geoidHeight, 
            (lat,lon)=> GeoidCorrection.CalculateGeoid2011(lat,lon), false);

    }
    /// <summary>
    /// 日本測地系（Tokyo）→ 日本測地系2000
    /// </summary>
    /// <param name="latitude">緯度（度分秒）</param>
    /// <param name="longitude">経度（度分秒）</param>
    /// <param name="height">楕円体高（なければ -9999）</param>
    /// <param name="geoidHeight">ジオイド高（なければ -9999）</param>
    /// <returns>ValueTuple（緯度, 経度, 楕円体高, ジオイド高）</returns>
    public static (double jgdLat, double jgdLon, double jgdHeight, double jgdGeoid) TokyoToJGD2000(
        double latitude, double longitude, double height = NoValue, double geoidHeight = NoValue)
    {
        if (!_manager.IsInitialized)
            throw new InvalidOperationException("Uninitialized");

        // The correction is looked up at the Tokyo position itself and then added to it.
        var (dLat, dLon) = _manager.GetTotalCorrection(latitude, longitude);
        double jgdLat = latitude + dLat;
        double jgdLon = longitude + dLon;

        double jgdH = height;
        double jgdGeoid = geoidHeight;
        // Heights change only when both are supplied; if either one is -9999, both are returned
        // unchanged, sentinel included.
        if (height != NoValue && geoidHeight != NoValue)
        {
            // 変換後の点でのジオイドモデル値
            double jgdGeoidRaw = GeoidCorrection.CalculateGeoid2011(jgdLat, jgdLon);
            (jgdH, jgdGeoid) = GeoidCorrection.ApplyGeoid(height, geoidHeight, jgdGeoidRaw);
        }

        return (jgdLat, jgdLon, jgdH, jgdGeoid);
    }
    /// <summary>
    /// （内部）補正量マネージャー
    /// </summary>
    class TokyoManager : BaseCorrectionManager<Tky2jgdPar>
    {
        protected override string DbFileName => "TKY2JGD.db";

        /// <summary>
        /// yearNo is ignored because this table has no yearly split; the first row with the
        /// matching mesh code is returned, or null if there is none.
        /// </summary>
        protected override Tky2jgdPar? QueryCorrection(string meshCode, int? yearNo)
        {
            // A missing connection logs an error and yields null instead of throwing.
            if (db == null)
            {
                Logging.Log.Error("TokyoManager.QueryCorrection: DB is null");
                return null;
            }

            return db.Table<Tky2jgdPar>()
                     .Where(p => p.MeshCode == meshCode)
                     .FirstOrDefault();
        }

        /// <summary>
        /// 補正した「積み上げ量」を求める
        /// </summary>
        /// <returns>ValueTuple&lt;double, double&gt;（補正緯度(度分秒),補正経度(度分秒)）</returns>
        public override (double DLatitude, double DLongitude) GetTotalCorrection(double lat, double lon)
        {
            return CalculateBilinearCorrection(lat, lon, null);
        }
    }

    /// <summary>
    /// （内部）補正量モデル
    /// </summary>
    [Table("tky2jgd_corrections")]
    public class Tky2jgdPar : ICorrectionModel
    {
        /// <summary>
        /// Each property maps to a column of tky2jgd_corrections, and MeshCode is the key that
        /// QueryCorrection filters on.
        /// </summary>
        [Column("mesh_code")]
        public string MeshCode { get; set; } = string.Empty;

        [Column("db_sec")]
        public double DbSec { get; set; }

        [Column("dl_sec")]
        public double DlSec { get; set; }

        // 日本測地系の補正は年次で分けないため、ここでは常に0を返す
        [Ignore]
        public int YearNo => 0;
    }
}
