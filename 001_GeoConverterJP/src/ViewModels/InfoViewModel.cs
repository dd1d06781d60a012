/*
 * Supplies the information tab with read-only data: fixed heatmap, reference-link and licence
 * lists held in initialised properties, attribution texts and flags passed through from
 * GsiAttribution, and build facts from AppInfo and IxbeVoDesktop. Most properties are recomputed
 * on every read, so the view sees the current values of those sources. Only the package database
 * names, read once in the constructor, and the bundled licence text, loaded on first read and then
 * cached, stay fixed after first use. Links reach the system browser through the generated
 * OpenUrlCommand. ReadFileTail is a separate static helper that turns any file into displayable
 * text, keeping at most its last 100,000 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoConverterJP.Services;
using IxbeVo.Desktop;

namespace GeoConverterJP.ViewModels;


/// <summary>
/// 情報 (テクニカル情報) タブのビューモデル — バージョン、権利帰属、各機能の
/// 対応の有無（<see cref="IxbeVoDesktop.Capabilities"/>）、OSS のライセンス、
/// 参照。
/// </summary>
public partial class InfoViewModel : ObservableObject
{
    /// <summary>補正量・ジオイド高のヒートマップ群。</summary>
    public IReadOnlyList<HeatmapGroup> HeatmapGroups { get; } = new[]
    {
        new HeatmapGroup("ジオイド高", "mdi-earth", new[]
        {
            new HeatmapItem("ジオイド高 2011（GSIGEO2011）", "geoid_overview_2011.png",
                "ジオイド・モデル「日本のジオイド2011」（GSIGEO2011）のジオイド高です。GNSS で測った楕円体高から標高を出すときに引く値で、測地成果2024 に切り替わる前（2025年3月まで）に使われていました。",
                "https://gcpro.melvetix.net/2026/07/31/geoid-grid-interpolation/"),
            new HeatmapItem("ジオイド高 2024（JPGEO2024）", "geoid_overview_2024.png",
                "測地成果2024（2025年4月1日から）で使うジオイド・モデル「ジオイド2024日本とその周辺」（JPGEO2024）のジオイド高です。重力の測定から作られたモデルで、楕円体高から標高を求めるときに使います。",
                "https://gcpro.melvetix.net/2026/06/20/ellipsoidal-height-to-elevation-geoid2024/"),
            new HeatmapItem("ジオイド差分 2024−2011", "geoid_overview_diff.png",
                "ジオイド2024 から ジオイド2011 を引いたジオイド高の差です。ジオイドが高くなった所では、同じ楕円体高から出る標高がその分だけ低くなります。",
                "https://melvetix.net/tec001/2025/11/18/%e3%82%b8%e3%82%aa%e3%82%a4%e3%83%892011-2024%e3%81%a8%e5%b7%ae%e5%88%86%e3%82%92%e5%8f%af%e8%a6%96%e5%8c%96%e3%81%97%e3%81%a6%e3%81%bf%e3%81%9f/"),
        }),
        new HeatmapGroup("TKY2JGD（旧測地系変換）", "mdi-swap-horizontal-circle-outline", new[]
        {
            new HeatmapItem("TKY2JGD 補正量", "datum_tky2jgd.png",
                "旧日本測地系（東京測地系）から世界測地系（JGD2000）へ変換するときの補正量です（パラメータ TKY2JGD.par）。多くの場所で約 400〜470 m、北西の向きに動きます。",
                "https://gcpro.melvetix.net/2026/07/01/tokyo-datum-legacy-drawing-conversion/"),
        }),
        new HeatmapGroup("JGD2011（地震時補正）", "mdi-pulse", new[]
        {
            new HeatmapItem("JGD2011 全地震合算", "datum_jgd2011.png",
                "JGD2000 から JGD2011 への地震時補正の、すべてのパラメータを重ねた補正量です。2003年の十勝沖地震から2011年の東北地方太平洋沖地震まで、8 つのパラメータ（宮古島の改測を含む）を合わせています。",
                Tec001Quake),
            new HeatmapItem("十勝沖地震", "datum_jgd2011_yn0.png",
                "2003年 十勝沖地震の補正量です（tokachi2003.par・33,220 メッシュ）。",
                Tec001Quake),
            new HeatmapItem("十勝沖地震（補完）", "datum_jgd2011_yn1.png",
                "2003年 十勝沖地震の補完パラメータの補正量です（tokachi2003b.par・8,602 メッシュ）。本体（tokachi2003.par）とは別に公開された補完分です。",
                Tec001Quake),
            new HeatmapItem("福岡県西方沖地震", "datum_jgd2011_yn2.png",
                "2005年 福岡県西方沖地震の補正量です（fukuoka2005.par・1,165 メッシュ）。",
                Tec001Quake),
            new HeatmapItem("能登半島地震（2007）", "datum_jgd2011_yn3.png",
                "2007年 能登半島地震の補正量です（noto2007_BL.par・604 メッシュ）。令和6年（2024年）の能登半島地震とは別の地震です。",
                Tec001Quake),
            new HeatmapItem("中越沖地震", "datum_jgd2011_yn4.png",
                "2007年 新潟県中越沖地震の補正量です（chuetsuoki2007.par・694 メッシュ）。",
                Tec001Quake),
            new HeatmapItem("岩手・宮城内陸地震", "datum_jgd2011_yn5.png",
                "2008年 岩手・宮城内陸地震の補正量です（iwatemiyagi2008.par・7,851 メッシュ）。",
                Tec001Quake),
            new HeatmapItem("宮古島三角点改測（地震ではない）", "datum_jgd2011_yn6.png",
                "宮古島の補正量です（miyakojima2008.par・348 メッシュ）。地震ではなく、平成19・20年度に宮古島市全域の三角点を測り直したことに伴う補正です。",
                Tec001Quake),
            new HeatmapItem("東北地方太平洋沖地震", "datum_jgd2011_yn7.png",
                "2011年 東北地方太平洋沖地震の補正量です（touhokutaiheiyouoki2011.par・161,053 メッシュ）。東日本の広い範囲が動き、宮城県の牡鹿半島付近では最大で約 5.9 m 動いています。",
                Tec001Quake),
        }),
        new HeatmapGroup("jgd2024b（地震時補正）", "mdi-pulse", new[]
        {
            new HeatmapItem("jgd2024b 全地震合算", "datum_jgd2024b.png",
                "JGD2024 からの地震時補正（jgd2024b）の、すべての地震を重ねた補正量です。平成28年（2016年）熊本地震から令和8年（2026年）熊本地震までの 5 つの地震を合わせています。",
                Tec001Quake),
            new HeatmapItem("平成28年熊本地震", "datum_jgd2024b_yn0.png",
                "平成28年（2016年）熊本地震の補正量です（kumamoto2016_BL.par・10,651 メッシュ）。",
                "https://gcpro.melvetix.net/2026/11/07/kumamoto2016-2026-overlapping-mesh-correction/"),
            new HeatmapItem("令和6年能登半島地震", "datum_jgd2024b_yn1.png",
                "令和6年（2024年）能登半島地震の補正量です（noto2024_BL.par と noto2024_02BL.par を 1 つにまとめた 17,220 メッシュ）。",
                "https://melvetix.net/tec001/2025/11/28/%e8%83%bd%e7%99%bb%e5%9c%b0%e9%9c%87%e3%81%ae%e8%a3%9c%e6%ad%a3%e3%83%91%e3%83%a9%e3%83%a1%e3%83%bc%e3%82%bf%e3%83%95%e3%82%a1%e3%82%a4%e3%83%ab%e9%87%8d%e8%a4%87%e9%83%a8%e5%88%86%e3%82%92%e8%aa%bf/"),
            new HeatmapItem("日向灘地震", "datum_jgd2024b_yn3.png",
                "2024年 日向灘地震の補正量です（hyuganada2024_BL.par・3,747 メッシュ）。",
                Tec001Quake),
            new HeatmapItem("令和7年青森県東方沖地震", "datum_jgd2024b_yn4.png",
                "令和7年（2025年）青森県東方沖地震の補正量です（aomori2025_BL.par・8,523 メッシュ）。",
                "https://gcpro.melvetix.net/2026/06/23/ixbevo-jgd2024b-add-aomori2025/"),
            new HeatmapItem("令和8年熊本地震", "datum_jgd2024b_yn5.png",
                "令和8年（2026年）熊本地震の補正量です（kumamoto2026_BL.par・7,325 メッシュ）。最大で北へ約 77 cm 動いています。",
                "https://gcpro.melvetix.net/2026/11/07/kumamoto2026-correction-parameter-59days-ns-ew/"),
        }),
        new HeatmapGroup("jgd2024c（セミダイナミック補正）", "mdi-history", new[]
        {
            new HeatmapItem("jgd2024c セミダイナミック補正", "datum_jgd2024c.png",
                "セミダイナミック補正（jgd2024c）の補正量です。測った時点（今期）の座標と、測地成果の基準日（元期）の座標の差を補正します。パラメータ（SemiDyna）は毎年更新されます。",
                "https://gcpro.melvetix.net/2026/06/03/semidynamic-correction-explained/"),
        }),
        new HeatmapGroup("jgd2024d（定常時地殻変動補正）", "mdi-refresh-circle", new[]
        {
            new HeatmapItem("jgd2024d 定常時地殻変動補正", "datum_jgd2024d4.png",
                "定常時地殻変動補正（jgd2024d）の補正量です。プレートの動きなどで続く地殻の動きを補正します。パラメータ（pos2jgd）は 2ヶ月ごとに更新されます。",
                "https://gcpro.melvetix.net/2026/06/03/pos2jgd-correction-explained/"),
        }),
    };

    /// <summary>
    /// Reference links shown in array order; the leading numbers are part of each label's text and
    /// do not control the order, so the entry labelled 8 appears before those labelled 6 and 7.
    /// </summary>
    public IReadOnlyList<ReferenceLink> ReferenceLinks { get; } = new[]
    {
        new ReferenceLink("1. アプリ概要", "https://gcpro.melvetix.net/about/"),
        new ReferenceLink("2. 画面説明", "https://gcpro.melvetix.net/screens/"),
        new ReferenceLink("3. 機能説明", "https://gcpro.melvetix.net/features/"),
        new ReferenceLink("4. サポート", "https://gcpro.melvetix.net/support/"),
        new ReferenceLink("5. 最新情報", "https://gcpro.melvetix.net/blog/"),
        new ReferenceLink("8. プライバシーポリシー", "https://gcpro.melvetix.net/privacy-policy/"),
        new ReferenceLink("6. GeoPrism(学習・教育用アプリ)", "https://gmp.melvetix.net/"),
        new ReferenceLink("7. GeoDiveExa(RTK-GNSS対応 高精度調査アプリ)", "https://melvetix.net/tec001/2024/06/16/geodiveexa-about3/"),
        new ReferenceLink("9. 本『日本の測地系 データフォーマット編』(Kindle・ファイル形式と座標系の解説)",
            "https://www.amazon.co.jp/dp/B0HRDW8RQM"),
    };

    /// <summary>
    /// Plain display strings of the form name, version and licence; nothing here is read from the
    /// packages themselves, so a dependency change must be mirrored by hand.
    /// </summary>
    public IReadOnlyList<string> OssItems { get; } = new[]
    {
        "Avalonia UI 11.1.5 — MIT",
        "Mapsui 4.1.9 — MIT",
        "NetTopologySuite 2.6.0 — BSD 3-Clause",
        "SQLite — パブリックドメイン",
        "SQLite3 Multiple Ciphers 2.6.1 — MIT",
        "SQLitePCLRaw 3.0.2 — Apache 2.0",
        "CommunityToolkit.Mvvm 8.4.0 — MIT",
        "Tmds.DBus.Protocol 0.21.3 — MIT",
        "Projektanker.Icons.Avalonia 9.4.0 — MIT",
        "Material Design Icons（Pictogrammers） — Apache 2.0",
        "Inter フォント — SIL Open Font License 1.1",
        "Noto Sans JP フォント — SIL Open Font License 1.1",
        "Noto Sans Mono CJK JP フォント — SIL Open Font License 1.1",
        "SkiaSharp 2.88.9・HarfBuzzSharp 7.3.0.3 — MIT（Skia・HarfBuzz ほか同梱部品の告知を含む）",
        "BruTile 5.0.6・Topten.RichTextKit 0.4.166 — Apache 2.0",
        "ReactiveUI・Splat・DynamicData・ExCSS・Svg.Skia・MicroCom.Runtime — MIT",
        "ANGLE（Windows 版のみ） — BSD 3-Clause",
        ".NET — MIT",
    };

    /// <summary>
    /// The constructor only fills PackageDbNames; every other property is either initialised inline
    /// or computed when read.
    /// </summary>
    public InfoViewModel()
    {
        // Read once here, so the list shown stays the same for the life of this view model even if
        // the underlying package set changes later.
        PackageDbNames = IxbeVoDesktop.ListPackageDbNames();
    }

    /// <summary>
    /// Recomputed on each read from AppInfo.VersionShort with the fixed prefix UwGCnv.
    /// </summary>
    public string Title => "UwGCnv " + AppInfo.VersionShort;

    /// <summary>Opens the URL in the system browser.</summary>
    [RelayCommand]
    private void OpenUrl(string? url)
    {
        // Null or empty arguments are ignored, so a binding that passes no URL does nothing
        // instead of reaching AppPaths.OpenUrl.
        if (!string.IsNullOrEmpty(url)) AppPaths.OpenUrl(url);
    }

    /// <summary>
    /// Passes AppInfo.BuildString through unchanged for the version block.
    /// </summary>
    public string BuildStamp => AppInfo.BuildString;

    private const string Tec001Quake =
        "https://melvetix.net/tec001/2025/11/15/tokyo-jgd2024%e3%81%be%e3%81%a7%e3%81%ae%e5%9c%b0%e9%9c%87%e5%a4%89%e5%8b%95%e3%83%91%e3%83%a9%e3%83%a1%e3%83%bc%e3%82%bf%e3%81%ae%e5%8f%af%e8%a6%96%e5%8c%96/";

    /// <summary>
    /// The attribution texts below pass GsiAttribution values through unchanged, so wording changes
    /// belong there rather than in this view model.
    /// </summary>
    public string DetailHeader => GsiAttribution.DetailHeader;

    /// <summary>
    /// Builds a new list on every read by projecting each approval to its product and terms URL, so
    /// the view never holds the GsiAttribution objects directly.
    /// </summary>
    public IReadOnlyList<ApprovalLine> ApprovalLines
        => GsiAttribution.Approvals
            .Select(a => new ApprovalLine(a.ItemName, a.Citation))
            .ToList();

    /// <summary>
    /// Lets the view hide the approval section when GsiAttribution.Approvals is empty.
    /// </summary>
    public bool HasApprovals => GsiAttribution.Approvals.Count > 0;
    /// <summary>
    /// Returned as the same list GsiAttribution exposes, with no copy made.
    /// </summary>
    public IReadOnlyList<string> TermsOnlyItems => GsiAttribution.TermsOnlyItems;

    /// <summary>
    /// The four notices are passed through as strings; the two Has flags further down decide
    /// whether the unapproved and not-included notices are shown.
    /// </summary>
    public string PublicSurveyNotice => GsiAttribution.PublicSurveyNotice;
    public string AccuracyNotice => GsiAttribution.AccuracyNotice;
    public string NotIncludedNotice => GsiAttribution.NotIncludedNotice;
    public string UnapprovedNotice => GsiAttribution.UnapprovedNotice;
    /// <summary>
    /// An empty UnapprovedNotice hides its section; any non-empty text shows it.
    /// </summary>
    public bool HasUnapprovedNotice => GsiAttribution.UnapprovedNotice.Length > 0;
    /// <summary>
    /// Same rule for NotIncludedNotice: length zero means the section is hidden.
    /// </summary>
    public bool HasNotIncludedNotice => GsiAttribution.NotIncludedNotice.Length > 0;

    // Terms of use and law links.
    public string TermsUrl => "https://www.gsi.go.jp/kikakuchousei/kikakuchousei40182.html";
    /// <summary>
    /// Fixed links to the survey authority's legal text and to the terms that apply to the pos2jgd
    /// parameters.
    /// </summary>
    public string LawUrl => "https://www.gsi.go.jp/LAW/2930-meizi.html";
    public string Pos2JgdTermsUrl => "https://positions.gsi.go.jp/cdcs/technology/terms_of_use.pdf";

    // Third-party notices: background map, bundled data, UI frameworks.
    public string MapTilesNotice =>
        "背景地図は国土地理院の地理院タイルと OpenStreetMap を使用しています。出典は地図上に表示します。";
    /// <summary>
    /// Fixed notices describing how the correction data is bundled and which libraries handle
    /// GeoPackage reading and writing; they restate the licences already listed in OssItems.
    /// </summary>
    public string SqliteNotice =>
        "補正データは独自形式で内蔵しています（原成果は取り出せない形）。ファイル変換の GeoPackage の読み書きに SQLite（パブリックドメイン）と SQLite3 Multiple Ciphers を使用しています。";
    public string FrameworkNotice =>
        "画面は Avalonia UI、地図の描画は Mapsui を使用しています（いずれも MIT ライセンス）。";

    /// <summary>The license full texts (THIRD-PARTY-NOTICES.txt bundled in Assets) for the in-app tab.</summary>
    public string OssNoticesText => _ossNoticesText ??= LoadOssNotices();
    /// <summary>
    /// Backing field for the lazy load; once set it is never cleared, so the asset is opened at
    /// most once per instance.
    /// </summary>
    private string? _ossNoticesText;

    /// <summary>
    /// Returns either the full notices text or an error sentence, and never throws, so
    /// OssNoticesText always gets a non-null string to cache.
    /// </summary>
    private static string LoadOssNotices()
    {
        try
        {
            // Opens the text as an embedded Avalonia resource through an avares URI, so it works
            // wherever the app runs without a file on disk.
            using var s = AssetLoader.Open(new Uri("avares://GeoConverterJP/Assets/licenses/THIRD-PARTY-NOTICES.txt"));
            // Decoded as UTF-8; both the stream and the reader are disposed when the method
            // returns.
            using var r = new StreamReader(s, System.Text.Encoding.UTF8);
            return r.ReadToEnd();
        }
        catch (Exception ex)
        {
            // A failure message is cached like real content, so a missing asset is not retried on
            // later reads.
            return $"ライセンス全文を読めませんでした（{ex.Message}）。";
        }
    }


    /// <summary>
    /// Assigned only in the constructor and get-only, so the view binds to a list that never
    /// changes for this instance.
    /// </summary>
    public IReadOnlyList<string> PackageDbNames { get; }

    /// <summary>Shows the edition and which conversion functions this build includes.</summary>
    public string CapabilitiesText
    {
        // Built fresh on each read from the current IxbeVoDesktop flags, with no caching.
        get
        {
            // Maps a capability flag to 可 (available) or なし (none).
            string On(bool b) => b ? "可" : "なし";
            // The datum conversion part is always shown as available; only the geoid and
            // semi-dynamic parts follow the flags. Example: a full edition with Geoid true and
            // SemiDyna false gives 版: 全変換版, then ジオイド: 可 and the semi-dynamic entry ending in なし.
            return $"版: {(IxbeVoDesktop.IsFullEdition ? "全変換版" : "限定版")}／"
                + $"測地系変換（JGD2011・jgd2024b・jgd2024d・jgd2024bd・東京測地系）: 可／"
                + $"ジオイド: {On(IxbeVoDesktop.Capabilities.Geoid)}／"
                + $"セミダイナミック補正（jgd2024c・jgd2024bc）: {On(IxbeVoDesktop.Capabilities.SemiDyna)}";
        }
    }

    /// <summary>Reads a file and shows at most its last 100,000 bytes.</summary>
    public static string ReadFileTail(string path)
    {
        // Reads the whole file into memory and trims afterwards, so a large file is loaded in full
        // even though only its tail is shown.
        byte[] bytes;
        // A read error is turned into a displayable message with the path instead of being thrown
        // to the caller.
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) { return $"（ファイルを開けませんでした）\nパス: {path}\n{ex.Message}"; }

        const int max = 100_000;
        // A range on an array makes a new array, so tail is a copy of the last 100,000 bytes. The
        // cut is made by byte count, so it can fall inside a multibyte character.
        byte[] tail = bytes.Length <= max ? bytes : bytes[^max..];
        // For the UTF-8 attempt, up to three leading continuation bytes left by the cut are skipped.
        int skip = 0;
        while (bytes.Length > max && skip < 3 && skip < tail.Length && (tail[skip] & 0xC0) == 0x80) skip++;
        // Notes how much was skipped. Example: a 250,000-byte file gives 244 KB in total and shows
        // the last 97 KB, because both figures are integer divisions by 1024.
        string head = bytes.Length <= max ? "" : $"… ({bytes.Length / 1024} KB、先頭を省略し末尾 {max / 1024} KB を表示)\n\n";
        // Strict UTF-8 comes first, then strict code page 932; each returns null on invalid bytes.
        // Latin-1 maps every byte to a character and never fails, so the chain always ends with a
        // string. A tail that starts in the middle of a UTF-8 character is decoded as UTF-8 from
        // the next whole character.
        string text = TryDecode(tail[skip..], new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true))
            ?? TryDecode(tail, Encoding.GetEncoding(932, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback))
            ?? Encoding.Latin1.GetString(tail);
        // An empty file, or an empty tail, decodes to an empty string and is shown as （内容なし）
        // instead of a blank pane.
        return head + (text.Length == 0 ? "（内容なし）" : text);
    }

    /// <summary>
    /// Returns null rather than throwing when the bytes are invalid for the given encoding, so the
    /// caller can chain decoders with ??.
    /// </summary>
    private static string? TryDecode(byte[] bytes, Encoding enc)
    {
        // Only DecoderFallbackException is caught, which the strict encodings raise on bad input;
        // any other exception still reaches the caller.
        try { return enc.GetString(bytes); } catch (DecoderFallbackException) { return null; }
    }
}
