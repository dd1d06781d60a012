/*
 * Reads coordinate-system text such as "jgd2011:jp:9", "jgd2011:jp9" or "epsg:6677" into a
 * CoordRef, after first peeling off an optional "@version" for pos2jgd correction data. Parse
 * splits off the version, ParseCore reads datum and zone, and Check rejects pairs that are invalid
 * or unavailable in this edition. The version is not kept in the CoordRef. Pos2JgdSelection
 * gathers it again from the same texts and from --pos2jgd, and all of these must agree.
 * ApplyToDraft and Id turn a parsed CoordRef back into draft fields or a storage string.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GeoConverterJP.Formats;

namespace GeoConverterJP.Ugc;

/// <summary>座標系の指定（パーサ・一覧共通）</summary>
public static class CrsArg
{
    /// <summary>座標系の書き方の例</summary>
    public const string Examples = "jgd2011:jp:9・jgd2011:jp9・jgd2024:geographic・tokyo:jp:auto・jgd2011:utm:54・epsg:6677";

    /// <summary>
    /// pos2jgd の版の指定
    /// </summary>
    /// <param name="a">読み取った引数</param>
    /// <param name="crsTexts">座標系の文言（末尾の @ から版を拾う）</param>
    public static string Pos2JgdSelection(UgcArgs a, params string[] crsTexts)
    {
        // Each entry remembers where its version came from, so the conflict message can show every
        // source.
        List<(string Where, string Version)> got = new();
        string? flag = a.Value("--pos2jgd");
        if (flag != null)
            got.Add(("--pos2jgd", CheckPos2Jgd(flag, "--pos2jgd " + flag)));

        // A text may hold several systems separated by commas, as --in-acrs does. Null entries are
        // skipped.
        foreach (string t in crsTexts.Where(t => t != null).SelectMany(t => t.Split(',')))
        {
            string? v = Pos2JgdSuffix(t);
            if (v != null)
                got.Add((t.Trim(), v));
        }

        // Versions are compared after CheckPos2Jgd has turned them into catalog Ids, so two
        // spellings that Find maps to one Id do not conflict, but "auto" against a number does.
        List<string> versions = got.Select(v => v.Version).Distinct(StringComparer.Ordinal).ToList();
        if (versions.Count > 1)
            throw new UsageException("pos2jgd の版の指定が食い違っています（" + string.Join("・", got.Select(v => v.Where + "＝" + v.Version)) + "）。1 つにしてください");
        // An empty string means no version was given anywhere.
        return versions.Count == 1 ? versions[0] : "";
    }

    /// <summary>
    /// 座標系の文言の @ から取った pos2jgd の版。なければ null
    /// </summary>
    public static string? Pos2JgdSuffix(string text) => SplitPos2Jgd(text).Suffix;

    /// <summary>
    /// <c>jgd2024d@202607:jp:9</c> や <c>jgd2024d:jp:9@202607</c> を系の文言と版に分ける。@ がなければ版は null
    /// </summary>
    public static (string Text, string? Suffix) SplitPos2Jgd(string text)
    {
        int at = text.IndexOf('@');
        if (at < 0)
            return (text, null);
        if (text.IndexOf('@', at + 1) >= 0)
            throw new UsageException("@ は 1 つだけ書けます: " + text.Trim());
        // "jgd2024d@202607:jp:9" gives tail "202607:jp:9", value "202607", rest ":jp:9" and text
        // "jgd2024d:jp:9". "jgd2024d:jp:9@202607" gives value "202607", an empty rest and the same
        // text.
        string tail = text[(at + 1)..];
        int colon = tail.IndexOf(':');
        string value = (colon < 0 ? tail : tail[..colon]).Trim();
        string rest = colon < 0 ? "" : tail[colon..];
        // Only "auto" or six digits pass here, so the "pos2jgd_" and "_ITRF2020" forms that
        // CheckPos2Jgd accepts can only arrive through --pos2jgd.
        if (!value.Equals("auto", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(value, @"^\d{6}$"))
            throw new UsageException("@ の後ろは pos2jgd の版（6 桁の数字か auto）を書いてください: " + text.Trim() + "（例 jgd2024d@202607・jgd2024d@202607:jp:9・jgd2024d:jp:9@202607）");
        string head = text[..at];
        // Refuses a zone written on both sides of '@', as in "jgd2024d:jp@202607:9", where head
        // and rest would both carry a colon.
        if (rest.Length > 0 && head.Contains(':'))
            throw new UsageException("系が 2 か所に書かれています: " + text.Trim() + "（jgd2024d@202607:jp:9 か jgd2024d:jp:9@202607 のどちらか）");
        return (head + rest, CheckPos2Jgd(value, text.Trim()));
    }

    /// <summary>
    /// pos2jgd の版か auto を確かめ、同梱の版の Id に直して返す
    /// </summary>
    public static string CheckPos2Jgd(string value, string where)
    {
        string t = value.Trim();
        if (t.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return "auto";
        // A string that matches the pattern but that Find does not know still ends in the same
        // error, which lists the bundled Ids.
        if (Regex.IsMatch(t, @"^(pos2jgd[ _])?\d{6}(_ITRF2020)?$", RegexOptions.IgnoreCase))
        {
            var v = IxbeVo.Converter.Pos2JgdCatalog.Find(t);
            if (v != null)
                return v.Id;
        }
        throw new UsageException($"pos2jgd の版が読めないか、同梱されていません: {where}（同梱: {string.Join("・", IxbeVo.Converter.Pos2JgdCatalog.All.Select(x => x.Id))}・auto）");
    }

    /// <summary>
    /// 座標系の指定を解く
    /// </summary>
    public static CoordRef Parse(string text)
    {
        (string body, string? pos2jgd) = SplitPos2Jgd(text);
        CoordRef r = ParseCore(body);
        // The suffix is checked only to confine '@' to jgd2024d and jgd2024bd. Any other datum
        // with a version is a usage error.
        if (pos2jgd != null
            && r.Datum != Datum.Jgd2024D
            && r.Datum != Datum.Jgd2024BD)
            throw new UsageException("@ で版を指定できるのは jgd2024d・jgd2024bd だけです: " + text);
        return r;
    }

    private static CoordRef ParseCore(string text)
    {
        // Lowercasing makes the datum, the zone and the "epsg:" prefix case-insensitive, while
        // error messages still show the caller's text.
        string t = text.Trim().ToLowerInvariant();
        if (t.Length == 0)
            throw new UsageException("座標系が空です");
        if (t.StartsWith("epsg:"))
        {
            // "epsg:6677" reads 6677 and asks CrsWkt for the matching CoordRef. A non-number and
            // an unknown code give the same error.
            if (int.TryParse(t[5..], NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int code)
                && CrsWkt.CoordRefFromEpsg(code) is { } r)
                return Check(r, text);
            throw new UsageException("この EPSG 番号には対応していません: " + text + "（ugc list crs で一覧）");
        }

        // | も : と同じに読む
        t = t.Replace('|', ':');

        // The text is split at the first colon only: "jgd2011:jp:9" gives datum "jgd2011" and zone
        // "jp:9". With no colon, as in "jgd2024", the zone defaults to geographic.
        int c = t.IndexOf(':');
        string datum = c < 0 ? t : t[..c];
        string zone = c < 0 ? "geographic" : t[(c + 1)..];

        Datum d = DatumExtensions.FromRawValue(datum)
            ?? throw new UsageException($"測地系が読めません: {datum}（{string.Join("・", DatumExtensions.AllCases.Select(d => d.RawValue()))}）");

        Zone z = ParseZone(zone) ?? throw new UsageException($"区分が読めません: {zone}（geographic・jp:1〜19・jp:auto・utm:51〜56・utm:auto。例 {Examples}）");
        return Check(new CoordRef(d, z), text);
    }

    /// <summary>
    /// 座標系をカンマ区切りで複数受ける（--in-acrs jgd2011:jp:9,jgd2024:jp:9,...）
    /// </summary>
    public static List<CoordRef> ParseList(string text) =>
        text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Parse).ToList();

    /// <summary>
    /// ParseZone receives lowercased, '|'-free text from ParseCore, so only lowercase colon
    /// spellings are listed.
    /// </summary>
    private static Zone? ParseZone(string z)
    {
        switch (z)
        {
            case "geographic":
            case "geo":
                return Zone.Geographic;
            case "jp:auto":
            case "jpauto":
                return Zone.JpAuto;
            case "utm:auto":
            case "utmauto":
                return Zone.UtmAuto;
        }
        if (Zone.FromStorageString(z) is { } named)
            return named;
        // This fallback handles "jp9" (range 1 to 19). For "jp:9" the rest ":9" fails
        // int.TryParse, so that spelling is left to Zone.FromStorageString above.
        if (z.StartsWith("jp") && int.TryParse(z[2..], NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int jn)
            && jn is >= 1 and <= 19)
            return Zone.Jp(jn);
        if (z.StartsWith("utm") && int.TryParse(z[3..], NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int un)
            && UtmProjection.IsValidZone(un))
            return Zone.Utm(un);
        return null;
    }

    private static CoordRef Check(CoordRef r, string text)
    {
        if (!r.IsValidCombination)
            throw new UsageException("この組み合わせは使えません: " + text + "（東京測地系の UTM はありません）");
        // Datums that are missing from this edition raise EditionException, a separate type from
        // UsageException.
        if (!IsAvailable(r.Datum))
            throw new EditionException("この版では使えません: " + text + "（セミ・ダイナミック補正のデータを含まない版です）");
        return r;
    }

    /// <summary>
    /// この版で使えるか。一部の測地系はセミ・ダイナミック補正のデータを含む版でだけ使う
    /// </summary>
    public static bool IsAvailable(Datum d) =>
        IxbeVo.Desktop.IxbeVoDesktop.Capabilities.SemiDyna
        || (d != Datum.Jgd2024C
            && d != Datum.Jgd2024BC);

    public static string Id(CoordRef r) => r.Datum.RawValue() + ":" + r.Zone.StorageString;

    /// <summary>付加情報の下書きに測地系と座標系の区分を入れる</summary>
    public static void ApplyToDraft(CoordRef r, AdditionalInfoDraft d)
    {
        // The older datums set Jgd2024Variant to "" so that the draft never pairs a variant with a
        // non-JGD2024 datum.
        switch (r.Datum)
        {
            case Datum.Tokyo:
                d.Datum = "Tokyo"; d.Jgd2024Variant = "";
                break;
            case Datum.Jgd2000:
                d.Datum = "JGD2000"; d.Jgd2024Variant = "";
                break;
            case Datum.Jgd2011:
                d.Datum = "JGD2011"; d.Jgd2024Variant = "";
                break;
            case Datum.Wgs84:
                d.Datum = "WGS84"; d.Jgd2024Variant = "";
                break;
            case Datum.Jgd2024:
                d.Datum = "JGD2024"; d.Jgd2024Variant = "jgd2024";
                break;
            case Datum.Jgd2024B:
            case Datum.Jgd2024C:
            case Datum.Jgd2024D:
            case Datum.Jgd2024BC:
            case Datum.Jgd2024BD:
                // Every JGD2024 variant stores Datum "JGD2024" and keeps its exact raw name in
                // Jgd2024Variant.
                d.Datum = "JGD2024";
                d.Jgd2024Variant = r.Datum.RawValue();
                break;
            default:
                throw new UsageException("入力の座標系には " + r.Datum.RawValue() + " は使えません（jgd2024・jgd2024b・jgd2024c・jgd2024d・jgd2024bc・jgd2024bd のどれかにしてください）");
        }
        // Only zones with a fixed kind can be written, so jp:auto and utm:auto fall to the error.
        switch (r.Zone.Kind)
        {
            case ZoneKind.Geographic:
                d.System = "geographic";
                break;
            case ZoneKind.Jp:
                d.System = "plane_rectangular";
                d.Zone = r.Zone.Number;
                break;
            case ZoneKind.Utm:
                d.System = "utm";
                d.Zone = r.Zone.Number;
                break;
            default:
                throw new UsageException("入力の座標系に auto は使えません（系番号を指定してください）");
        }
    }
}

/// <summary>この版では使えない操作</summary>
public sealed class EditionException : Exception
{
    public EditionException(string message) : base(message) { }
}
