/*
 * Holds fixed test locations as records of name, latitude, longitude and height, and derives each
 * one's plane-rectangular zone on demand through GaussKrugerProjection. The prefecture points and
 * the special-area points are kept as separate static lists and joined into one lookup list, which
 * Find searches by id. AppSettings uses Find to turn a stored preset id back into a record,
 * falling back to a prefecture entry when the id is unknown.
 */
using GeoConverterJP.Formats;

namespace GeoConverterJP.Services;

/// <summary>
/// 47 都道府県の代表地 + 固有の観測範囲を持つ 26 地点のプリセット座標。
/// </summary>
public sealed record PresetCoordinate(string Id, string Name, double Latitude, double Longitude, double Height)
{
    /// <summary>
    /// Recomputed on every read from the record's own latitude and longitude, so it always matches
    /// the coordinates, at the cost of repeating the zone detection.
    /// </summary>
    public int DetectedZone => GaussKrugerProjection.AutoDetectZone(Latitude, Longitude);

    /// <summary>
    /// Appends the detected zone in the same full-width parenthesis style as the names, e.g.
    /// "東京都（新宿区）（第N系）" where N is whatever DetectedZone returns.
    /// </summary>
    public string DisplayNameWithZone => $"{Name}（第{DetectedZone}系）";

    /// <summary>
    /// Returning the zone-labelled name means any list or text that formats a preset through
    /// ToString also shows its zone.
    /// </summary>
    public override string ToString() => DisplayNameWithZone;

    /// <summary>試験地点リスト（都道府県番号順のあとに特別地点）。</summary>
    public static IReadOnlyList<PresetCoordinate> TestPoints => [.. PrefecturePoints, .. SpecialPoints];

    /// <summary>
    /// Compares ids with ordinal string equality and returns the first hit; a null id or an id
    /// found in neither list gives null. Each call goes through TestPoints, which builds a new
    /// 73-entry list every time it is read.
    /// </summary>
    public static PresetCoordinate? Find(string? id) =>
        id is null ? null : TestPoints.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Forty-seven entries with ids p1 to p47 in prefecture order, all at height 100, so each
    /// zero-based index is the id number minus one; AppSettings' fallback PrefecturePoints[12] is
    /// therefore p13, the same record as its default preset id.
    /// </summary>
    public static readonly IReadOnlyList<PresetCoordinate> PrefecturePoints =
    [
        new("p1",  "北海道（札幌市）",     43.06431, 141.347012, 100),
        new("p2",  "青森県（青森市）",     40.824308, 140.739963, 100),
        new("p3",  "岩手県（盛岡市）",     39.703531, 141.152667, 100),
        new("p4",  "宮城県（仙台市）",     38.268839, 140.872103, 100),
        new("p5",  "秋田県（秋田市）",     39.718611, 140.102439, 100),
        new("p6",  "山形県（山形市）",     38.240436, 140.363633, 100),
        new("p7",  "福島県（福島市）",     37.750019, 140.467589, 100),
        new("p8",  "茨城県（水戸市）",     36.341811, 140.446793, 100),
        new("p9",  "栃木県（宇都宮市）",   36.565822, 139.883565, 100),
        new("p10", "群馬県（前橋市）",     36.390639, 139.060833, 100),
        new("p11", "埼玉県（さいたま市）", 35.857428, 139.648933, 100),
        new("p12", "千葉県（千葉市）",     35.605058, 140.123308, 100),
        new("p13", "東京都（新宿区）",     35.689472, 139.691722, 100),
        new("p14", "神奈川県（横浜市）",   35.447806, 139.642583, 100),
        new("p15", "新潟県（新潟市）",     37.902194, 139.023611, 100),
        new("p16", "富山県（富山市）",     36.695319, 137.213669, 100),
        new("p17", "石川県（金沢市）",     36.594442, 136.625578, 100),
        new("p18", "福井県（福井市）",     36.065219, 136.221758, 100),
        new("p19", "山梨県（甲府市）",     35.663836, 138.568444, 100),
        new("p20", "長野県（長野市）",     36.651289, 138.180994, 100),
        new("p21", "岐阜県（岐阜市）",     35.391275, 136.722228, 100),
        new("p22", "静岡県（静岡市）",     34.976944, 138.383056, 100),
        new("p23", "愛知県（名古屋市）",   35.180294, 136.90657, 100),
        new("p24", "三重県（津市）",       34.730281, 136.508569, 100),
        new("p25", "滋賀県（大津市）",     35.004533, 135.86855, 100),
        new("p26", "京都府（京都市）",     35.021067, 135.755628, 100),
        new("p27", "大阪府（大阪市）",     34.693725, 135.502167, 100),
        new("p28", "兵庫県（神戸市）",     34.691283, 135.183025, 100),
        new("p29", "奈良県（奈良市）",     34.685097, 135.832844, 100),
        new("p30", "和歌山県（和歌山市）", 34.226044, 135.167508, 100),
        new("p31", "鳥取県（鳥取市）",     35.503561, 134.237778, 100),
        new("p32", "島根県（松江市）",     35.472217, 133.050556, 100),
        new("p33", "岡山県（岡山市）",     34.661719, 133.934725, 100),
        new("p34", "広島県（広島市）",     34.396331, 132.4596, 100),
        new("p35", "山口県（山口市）",     34.185806, 131.470583, 100),
        new("p36", "徳島県（徳島市）",     34.065828, 134.559336, 100),
        new("p37", "香川県（高松市）",     34.340153, 134.043306, 100),
        new("p38", "愛媛県（松山市）",     33.841658, 132.765811, 100),
        new("p39", "高知県（高知市）",     33.559722, 133.531111, 100),
        new("p40", "福岡県（福岡市）",     33.606392, 130.417993, 100),
        new("p41", "佐賀県（佐賀市）",     33.249442, 130.299694, 100),
        new("p42", "長崎県（長崎市）",     32.750303, 129.877611, 100),
        new("p43", "熊本県（熊本市）",     32.789828, 130.741667, 100),
        new("p44", "大分県（大分市）",     33.238233, 131.612678, 100),
        new("p45", "宮崎県（宮崎市）",     31.911083, 131.423917, 100),
        new("p46", "鹿児島県（鹿児島市）", 31.560206, 130.558067, 100),
        new("p47", "沖縄県（那覇市）",     26.212436, 127.680922, 100),
    ];

    /// <summary>
    /// Twenty-six area points whose ids continue the numbering from s48 to s73, so no id repeats a
    /// prefecture id and Find never has two matches to choose between; like the prefecture points,
    /// every height is 100.
    /// </summary>
    public static readonly IReadOnlyList<PresetCoordinate> SpecialPoints =
    [
        new("s48", "石巻市鮎川（牡鹿半島・東北沖2011）",       38.298,  141.504, 100),
        new("s49", "気仙沼市（東北沖2011）",                    38.908,  141.57,  100),
        new("s50", "大船渡市（東北沖2011）",                    39.082,  141.708, 100),
        new("s51", "釜石市（東北沖2011）",                      39.275,  141.886, 100),
        new("s52", "いわき市（東北沖2011）",                    37.05,   140.892, 100),
        new("s53", "相馬市（東北沖2011）",                      37.797,  140.92,  100),
        new("s54", "帯広市（十勝沖2003・GCVP基準点）",          42.9238, 143.1961, 100),
        new("s55", "釧路市（十勝沖2003）",                      42.985,  144.382, 100),
        new("s56", "浦幌町（十勝沖2003）",                      42.8,    143.657, 100),
        new("s57", "福岡市西区玄界島（福岡西方沖2005）",        33.657,  130.23,  100),
        new("s58", "輪島市（能登半島2007）",                    37.391,  136.899, 100),
        new("s59", "七尾市（能登半島2007）",                    37.043,  136.967, 100),
        new("s60", "柏崎市（中越沖2007）",                      37.366,  138.559, 100),
        new("s61", "栗原市（岩手宮城内陸2008）",                38.73,   140.931, 100),
        new("s62", "奥州市（岩手宮城内陸2008）",                39.144,  141.139, 100),
        new("s63", "宮古島市（宮古島改測2008）",                24.805,  125.281, 100),
        new("s64", "宇土市（熊本2016・GCVP基準点）",            32.654159, 130.680237, 100),
        new("s65", "牡鹿半島東方沖A（東北沖2011・2隅予測）",   38.37083, 141.63125, 100),
        new("s66", "牡鹿半島沖B（東北沖2011・1隅予測）",        38.32917, 141.60625, 100),
        new("s67", "宮古島東岸（宮古島改測2008・3隅予測）",     24.74583, 125.45625, 100),
        new("s68", "宮古島東端沖（宮古島改測2008・1隅予測）",   24.74583, 125.46875, 100),
        new("s69", "十勝海岸沖（十勝沖2003・3隅予測）",          42.2625,  143.33125, 100),
        new("s70", "玄界灘（福岡西方沖2005・3隅予測）",          33.6625,  130.18125, 100),
        new("s71", "益城東方（熊本2016・3隅予測）",              32.79583, 130.95625, 100),
        new("s72", "富山湾沖（能登半島2024・2隅予測）",           36.9625,  137.48125, 100),
        new("s73", "日向灘沿岸（日向灘2024・3隅予測）",           31.79583, 131.49375, 100),
    ];
}
