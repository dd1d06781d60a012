/*
 * Resolves which pos2jgd version applies to one input and returns it as a Pos2JgdChoice labelled
 * with the source of the choice. Resolve tries an explicit version, then one recorded in the
 * input's side file, then a survey date read by ParseDate, then today's date from
 * Pos2JgdCatalog.TodayProvider, and stops at the first that applies. Every path ends in Make, and
 * only the two date paths carry a note from the catalog's date resolution.
 */
using System;
using System.Globalization;
using System.Linq;
using GeoConverterJP.Formats;
using IxbeVo.Converter;

namespace GeoConverterJP.Engine;

/// <summary>
/// pos2jgd の版の決め方。版には作業の日付という意味があるので、
/// 今日ではなく観測日から決める。日付を確かめられない時だけ今日を使う。
/// </summary>
public static class Pos2JgdChooser
{
    /// <summary>指定文字列が版指定ではない（未指定または自動）か。</summary>
    public static bool IsAuto(string? s) =>
        string.IsNullOrWhiteSpace(s) || s.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 一件の版を決める。優先は 明示指定 → 入力の補足ファイルの記録 → 観測日 → 今日。
    /// いずれも範囲判定は行わず、あとの工程へ引き継ぐ対象版だけを決める。
    /// </summary>
    /// <param name="explicitVersion">明示指定の版 ID（未指定・"auto" は候補なし扱い）。</param>
    /// <param name="recordedVersion">入力の補足ファイルが記録している版 ID（未指定・"auto" は候補なし扱い）。</param>
    /// <param name="surveyDate">観測日などの日付文字列（判定不能なら今日へ）。</param>
    public static Pos2JgdChoice Resolve(string? explicitVersion, string? recordedVersion, string? surveyDate)
    {
        // 明示指定は、その版を必ず使う
        if (!IsAuto(explicitVersion))
            return Make(Pos2JgdCatalog.Require(explicitVersion!), "指定");
        // A recorded version is consulted only when no explicit one was given, so an explicit
        // version always wins over what the side file says.
        if (!IsAuto(recordedVersion))
        {
            // 補足ファイルは使用者が編集できる。手元にない版を記録していたら黙って
            // 選び替えず、名指しして止める
            var recorded = Pos2JgdCatalog.Find(recordedVersion!);
            if (recorded is null)
                throw new ArgumentException(
                    $"入力の補足ファイルに記録された pos2jgd の版 {recordedVersion} は同梱されていません（同梱: {string.Join("・", Pos2JgdCatalog.All.Select(x => x.Id))}）");
            return Make(recorded, "補足ファイル");
        }

        // 版を自動で決めた場合に限り、観測日などの日付を使う
        if (ParseDate(surveyDate) is { } day)
        {
            // Here the catalog maps the day to a version and may attach note text, which is passed
            // through into the choice unchanged.
            var r = Pos2JgdCatalog.Resolve(day);
            return Make(r.Version, "観測日 " + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), r.NoteText);
        }

        // 日付が読めない時は、今日の日付で版を決める
        var now = Pos2JgdCatalog.Resolve(Pos2JgdCatalog.TodayProvider());
        return Make(now.Version, "今日", now.NoteText);
    }

    /// <summary>日付文字列を読む（yyyy-MM-dd・yyyyMMdd・yyyy/MM/dd に対応）。読めなければ null。</summary>
    public static DateOnly? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Trimming lets padded text parse, and formats are tried in order with the first fit
        // winning; "20200102" fits only yyyyMMdd, while an impossible day such as 2020-02-30 fits
        // none, returns null and sends Resolve to today's date.
        var t = s.Trim();
        foreach (var f in new[] { "yyyy-MM-dd", "yyyy/MM/dd", "yyyyMMdd", "yyyy-M-d", "yyyy/M/d" })
            if (DateOnly.TryParseExact(t, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        return null;
    }

    /// <summary>
    /// Copies the version's Id, Label and PeriodText; the note defaults to null, so explicit and
    /// side-file choices never carry one.
    /// </summary>
    private static Pos2JgdChoice Make(Pos2JgdVersion v, string source, string? note = null)
        => new(v.Id, v.Label, v.PeriodText, source, note);
}
