/*
 * Holds fixed catalogs of correction events for two datum lines, JGD2011 and JGD2024B. Each entry
 * gives its dataset key, year number, names, parameter file, event type and merge database. The
 * JGD2011 year numbers run from 0 to 7, while the JGD2024B entries use 0, 1, 3, 4 and 5, with no
 * entry numbered 2. Lookups always start from AllCatalogs: Catalog picks a catalog by its key, and
 * Event then passes the year number to that catalog's own lookup.
 */
namespace GeoConverterJP.Formats;

/// <summary>
/// 年号付き補正イベントの静的カタログ。
/// <c>Jgd2011</c> と <c>Jgd2024B</c> の 2 系統を持つ。
/// 新しい系統は <see cref="AllCatalogs"/> に追加する。
/// </summary>
public static class YearNoEventCatalogStore
{
    /// <summary>JGD2011 系統。2009 宮古島三角点改測を含む。</summary>
    public static readonly YearNoEventCatalog Jgd2011 = new(
        datasetKey: "JGD2011",
        datasetDisplayName: "JGD2011 補正",
        entries:
        [
            new("JGD2011", 0, "十勝沖地震", "十勝沖地震", "tokachi2003.par", 33220, null, "2003年補正", YearNoEventType.Earthquake, null, null, "jgdMerge2011.db", null, null, true, null, null),
            new("JGD2011", 1, "十勝沖地震（補完）", "十勝沖補完", "tokachi2003b.par", 8602, null, "2003年補完補正", YearNoEventType.Earthquake, null, null, "jgdMerge2011.db", null, "補完データ", true, null, null),
            new("JGD2011", 2, "福岡県西方沖地震", "福岡西方沖地震", "fukuoka2005.par", 1165, null, "2005年補正", YearNoEventType.Earthquake, null, null, "jgdMerge2011.db", null, null, true, null, null),
            new("JGD2011", 3, "能登半島地震", "能登半島地震", "noto2007_BL.par", 604, null, "2007年補正", YearNoEventType.Earthquake, null, null, "jgdMerge2011.db", null, null, true, null, null),
            new("JGD2011", 4, "中越沖地震", "中越沖地震", "chuetsuoki2007.par", 694, null, "2007年補正", YearNoEventType.Earthquake, null, null, "jgdMerge2011.db", null, null, true, null, null),
            new("JGD2011", 5, "岩手・宮城内陸地震", "岩手・宮城内陸地震", "iwatemiyagi2008.par", 7851, null, "2008年補正", YearNoEventType.Earthquake, null, null, "jgdMerge2011.db", null, null, true, null, null),
            new("JGD2011", 6, "宮古島三角点改測（平成19・20年度）", "宮古島三角点改測", "miyakojima2008.par", 348, null, "2008年度改測", YearNoEventType.Earthquake, null, null, "jgdMerge2011.db", null, "地震ではなく宮古島市全域の三角点改測に伴う補正（2009-04-01 公開）", true, null, null),
            new("JGD2011", 7, "東北地方太平洋沖地震", "東北地方太平洋沖地震", "touhokutaiheiyouoki2011.par", 161053, null, "2011年補正", YearNoEventType.Earthquake, null, null, "jgdMerge2011.db", null, null, true, null, null)
        ],
        supportsYearNo: true,
        sourceAuthority: "国土地理院");

    /// <summary>jgd2024b 系統。能登半島地震は本/補完の .par を 1 件に統合。</summary>
    public static readonly YearNoEventCatalog Jgd2024B = new(
        datasetKey: "JGD2024B",
        datasetDisplayName: "jgd2024b 補正",
        entries:
        [
            new("JGD2024B", 0, "平成28年熊本地震", "平成28年熊本地震", "kumamoto2016_BL.par", 10651, null, "2016年補正", YearNoEventType.Earthquake, null, null, "jgdMerge2024.db", null, null, true, null, null),
            new("JGD2024B", 1, "令和6年能登半島地震", "能登半島地震", "noto2024_BL.par + noto2024_02BL.par", 17220, null, "2024年補正", YearNoEventType.Earthquake, null, null, "jgdMerge2024.db", null, "本・補完を1つに統合（mesh_corrections_new）", true, null, null),
            new("JGD2024B", 3, "日向灘地震", "日向灘地震", "hyuganada2024_BL.par", 3747, null, "2024年補正", YearNoEventType.Earthquake, null, null, "jgdMerge2024.db", null, null, true, null, null),
            new("JGD2024B", 4, "令和7年（2025年）青森県東方沖地震", "青森県東方沖地震", "aomori2025_BL.par", 8523, "2025-12-08", "2026年補正", YearNoEventType.Earthquake, null, null, "jgdMerge2024.db", "Ver.1.0.0", "パラメータ公表日 2026-02-05", true, null, null),
            new("JGD2024B", 5, "令和8年熊本地震", "令和8年熊本地震", "kumamoto2026_BL.par", 7325, "2026-07-28", "2026年補正", YearNoEventType.Earthquake, null, null, "jgdMerge2024.db", "Ver.1.0.0", "パラメータ公表日 2026-09-25", true, null, null)
        ],
        supportsYearNo: true,
        sourceAuthority: "国土地理院");

    /// <summary>
    /// Static field initializers run in the order they are written, so this list must stay below
    /// Jgd2011 and Jgd2024B; if it were moved above them, it would capture null references. Its
    /// order also decides which catalog Catalog returns if two catalogs ever shared a key, because
    /// the first match wins.
    /// </summary>
    public static readonly IReadOnlyList<YearNoEventCatalog> AllCatalogs = [Jgd2011, Jgd2024B];

    /// <summary>
    /// Compares keys with string equality, which is ordinal and case-sensitive, so "JGD2011"
    /// matches but "jgd2011" returns null, as does any unknown key.
    /// </summary>
    public static YearNoEventCatalog? Catalog(string datasetKey) =>
        AllCatalogs.FirstOrDefault(c => c.DatasetKey == datasetKey);

    /// <summary>
    /// The null-conditional call returns null without reaching the catalog's Event when the key is
    /// unknown; otherwise the result for a year number is whatever that catalog's own lookup gives.
    /// </summary>
    public static YearNoEventCatalogEntry? Event(string datasetKey, int yearNo) =>
        Catalog(datasetKey)?.Event(yearNo);
}
