/*
 * Builds the legal source and approval wording shown in the UI. Approval numbers come from the
 * AssemblyMetadata entries GsiApprovalGeoid and GsiApprovalSemiDyna. IsApproved needs the Full
 * edition and both numbers; Approvals, ApprovalCitation, WithApproval and ShortCredit all branch
 * on it and merge the two citations when the numbers are equal. Texts for the other edition come
 * from GsiAttributionGeneral.
 */
using System.Reflection;

namespace IxbeVo.Desktop;

/// <summary>
/// 加工（再計算して使用）である旨を明らかにするための文言。
/// 承認番号はビルド時に AssemblyMetadata から注入する。
/// 承認番号の無い応用編ビルドでは IsApproved が false になる。
/// </summary>
public static class GsiAttribution
{
    /// <summary>
    /// Joined directly to each approval number, with no separator between them.
    /// </summary>
    const string CitationPrefix = "測量法に基づく国土地理院長承認（使用）";

    /// <summary>根拠法令のページ。</summary>
    public const string LawUrl = "https://www.gsi.go.jp/LAW/2930-meizi.html";
    /// <summary>データ提供・使用条件のページ。</summary>
    public const string TermsUrl = "https://www.gsi.go.jp/kikakuchousei/kikakuchousei40182.html";
    /// <summary>POS2JGD 計算サイト利用規約</summary>
    public const string Pos2JgdTermsUrl = "https://positions.gsi.go.jp/cdcs/technology/terms_of_use.pdf";

    /// <summary>GSIGEO2011 側の承認番号（AssemblyMetadata GsiApprovalGeoid）。</summary>
    public static string? ApprovalGeoid => Meta("GsiApprovalGeoid");
    /// <summary>SemiDyna 側の承認番号（AssemblyMetadata GsiApprovalSemiDyna）。</summary>
    public static string? ApprovalSemiDyna => Meta("GsiApprovalSemiDyna");

    /// <summary>承認番号が注入されているか</summary>
    public static bool IsApproved => IxbeVoDesktop.IsFullEdition && ApprovalGeoid != null && ApprovalSemiDyna != null;

    /// <summary>承認番号の注入なしでビルドされた応用編（申請中・社内試験用）。</summary>
    public static bool IsUnapprovedFullBuild => IxbeVoDesktop.IsFullEdition && !IsApproved;

    /// <summary>
    /// 使用した国土地理院データと各項目の承認表記。
    /// 番号が同一なら 1 本に畳み、異なる場合は 2 項目に分ける。
    /// </summary>
    public static IReadOnlyList<(string ItemName, string Citation)> Approvals
    {
        get
        {
            // Empty when not approved, so no approval rows appear for general or unapproved
            // builds.
            if (!IsApproved) return Array.Empty<(string, string)>();
            // Ordinal string equality. Meta trims only outer whitespace, so numbers that differ in
            // any other way give two entries.
            if (ApprovalGeoid == ApprovalSemiDyna)
                return new[] { ("日本のジオイド2011（GSIGEO2011）／日本のジオイド2024（JPGEO2024、基準面補正Hrefconv2024含む）／セミ・ダイナミック補正パラメータ（SemiDyna）", CitationPrefix + ApprovalGeoid!) };
            return new[]
            {
                ("日本のジオイド2011（GSIGEO2011）／日本のジオイド2024（JPGEO2024、基準面補正Hrefconv2024含む）", CitationPrefix + ApprovalGeoid!),
                ("セミ・ダイナミック補正パラメータ（SemiDyna）", CitationPrefix + ApprovalSemiDyna!),
            };
        }
    }

    /// <summary>
    /// 承認部分に添える引用文節
    /// （承認番号が注入されているときのみ。番号が同一なら 1 つにまとめる）。
    /// </summary>
    public static string? ApprovalCitation
    {
        get
        {
            if (!IsApproved) return null;
            // Example: numbers "A" and "B" give prefix+"A", then "・", then prefix+"B". Equal
            // numbers give a single prefixed citation.
            return ApprovalGeoid == ApprovalSemiDyna
                ? CitationPrefix + ApprovalGeoid!
                : CitationPrefix + ApprovalGeoid! + "・" + CitationPrefix + ApprovalSemiDyna!;
        }
    }

    public static string WithApproval(string attribution)
    {
        var cite = ApprovalCitation;
        // Puts a Japanese full stop between the text and the citation. Returns the input unchanged
        // when not approved.
        return cite == null ? attribution : attribution + "。" + cite;
    }

    /// <summary>使用条件に従って使う加工データ。GsiAttributionGeneral と同一要素。</summary>
    public static IReadOnlyList<string> TermsOnlyItems => GsiAttributionGeneral.TermsOnlyItems;

    /// <summary>
    /// 詳細ダイアログ・法的表記など完全な表記を要する見出し。
    /// </summary>
    public static string DetailHeader => IxbeVoDesktop.IsFullEdition
        ? "本ソフトウェアは、国土地理院の測量成果及び公開パラメータファイルをデータベース化し、再計算して使用しています（加工）。"
        : GsiAttributionGeneral.DetailHeader;

    public static string PublicSurveyNotice => GsiAttributionGeneral.PublicSurveyNotice;

    public static string AccuracyNotice => GsiAttributionGeneral.AccuracyNotice;

    /// <summary>
    /// 基礎編で含まれない機能の案内（応用編では空）。
    /// </summary>
    public static string NotIncludedNotice => IxbeVoDesktop.IsFullEdition
        ? string.Empty
        : GsiAttributionGeneral.NotIncludedNotice;

    /// <summary>
    /// 応用編ビルドに承認番号が未注入のときの注意。
    /// 当該ビルドは社内試験用であり、配布版には含めない。
    /// </summary>
    public static string UnapprovedNotice => IsUnapprovedFullBuild
        ? "このビルドは国土地理院の使用承認を申請中のデータ（ジオイド・セミ・ダイナミック補正）を含む社内試験用です。配布できません。"
        : string.Empty;

    /// <summary>短い出典表記。</summary>
    public static string ShortCredit
    {
        get
        {
            // Non-Full editions always get the fixed credit. For differing numbers the credit uses
            // one prefix for both, unlike ApprovalCitation.
            if (!IxbeVoDesktop.IsFullEdition) return "出典: 国土地理院（TKY2JGD・PatchJGD・POS2JGD）";
            if (IsApproved)
                return ApprovalGeoid == ApprovalSemiDyna
                    ? "出典: 国土地理院／" + CitationPrefix + ApprovalGeoid!
                    : $"出典: 国土地理院／{CitationPrefix}{ApprovalGeoid!}・{ApprovalSemiDyna!}";
            // Reached only by Full builds missing one or both approval numbers.
            return "出典: 国土地理院（使用承認 申請中・社内試験用・配布不可）";
        }
    }

    /// <summary>AssemblyMetadata の値（空なら null）。</summary>
    private static string? Meta(string key)
    {
        // Scans the attributes of this class's own assembly on every call. The first attribute
        // with a matching key wins.
        var value = typeof(GsiAttribution).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;
        // Blank values count as absent, so an empty injected value leaves the build unapproved.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
