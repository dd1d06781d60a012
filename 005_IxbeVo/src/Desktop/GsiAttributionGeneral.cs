/*
 * Fixed notice texts for the general edition, all compile-time constants except TermsOnlyItems.
 * GsiAttribution takes DetailHeader, NotIncludedNotice, PublicSurveyNotice, AccuracyNotice and
 * TermsOnlyItems from here, and uses its own wording only for the Full edition.
 */
namespace IxbeVo.Desktop;

/// <summary>
/// 一般編（承認前）が常時掲示する法定表記。
/// 承認後の表記・承認番号は GsiAttribution 側を使う（IsApproved で切り替わる）。
/// </summary>
public static class GsiAttributionGeneral
{
    /// <summary>一般編は承認済みの表記を出さない。</summary>
    public const bool IsApproved = false;

    /// <summary>
    /// These three addresses repeat the matching constants in GsiAttribution without referring to
    /// them, so a change must be made in both classes.
    /// </summary>
    public const string LawUrl = "https://www.gsi.go.jp/LAW/2930-meizi.html";
    public const string TermsUrl = "https://www.gsi.go.jp/kikakuchousei/kikakuchousei40182.html";
    public const string Pos2JgdTermsUrl = "https://positions.gsi.go.jp/cdcs/technology/terms_of_use.pdf";

    /// <summary>詳細ダイアログ・法的表記の見出し</summary>
    public const string DetailHeader = "本ソフトウェアは、国土地理院が公開するパラメータファイル（TKY2JGD・PatchJGD・POS2JGD）をデータベース化し、再計算して使用しています（加工）。";

    /// <summary>公共測量禁止の掲示</summary>
    public const string PublicSurveyNotice = "本ソフトウェアの変換結果は公共測量には使用できません。";

    /// <summary>精度に関する注意</summary>
    public const string AccuracyNotice = "変換結果の精度は保証されません。";

    /// <summary>応用編への誘導に使うアプリ名</summary>
    public const string ProAppName = "JP-GeoConverter Pro（iOS）";

    /// <summary>
    /// 基礎編で含まれない機能の案内。
    /// </summary>
    public const string NotIncludedNotice = "ジオイド高（標高⇄楕円体高）と今期座標（セミ・ダイナミック補正）は本ソフトウェアには含まれません。必要な場合は JP-GeoConverter Pro（iOS） をご利用ください。";

    /// <summary>短い出典表記</summary>
    public const string ShortCredit = "出典: 国土地理院（TKY2JGD・PatchJGD・POS2JGD）";

    /// <summary>
    /// 使用条件に従って使う加工データ。
    /// </summary>
    public static readonly IReadOnlyList<string> TermsOnlyItems = new[]
    {
        "東京測地系→世界測地系変換パラメータ（TKY2JGD）",
        "地震時地殻変動補正パラメータ（PatchJGD）",
        "定常時地殻変動補正パラメータ（POS2JGD）※POS2JGD計算サイト利用規約に従う",
    };
}
