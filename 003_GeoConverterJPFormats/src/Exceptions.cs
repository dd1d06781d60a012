/*
 * Carries the file error kind and detail, and fixes the user-facing Japanese message once, in the
 * constructor, through Describe. UnsupportedFormatGuide supplies the message for unknown
 * extensions: it looks up a known name and chapter, or falls back to the supported-input summary.
 */
namespace GeoConverterJP.Formats;

/// <summary>
/// 読み込み・書き込みで出す例外。
/// メッセージに人が見る日本語を持つ。
/// </summary>
public sealed class GeoFileException : Exception
{
    public GeoFileErrorKind Kind { get; }
    public string Detail { get; }

    public GeoFileException(GeoFileErrorKind kind, string detail = "")
        : base(Describe(kind, detail))
    {
        Kind = kind;
        Detail = detail;
    }

    /// <summary>
    /// The format's display name becomes the detail, so the message names the format.
    /// </summary>
    public static GeoFileException WriteUnsupported(GeoFileFormat f)
        => new(GeoFileErrorKind.WriteUnsupported, GeoFileFormatInfo.DisplayName(f));

    /// <summary>
    /// LicenseLocked and any unlisted kind use the detail alone as the whole message.
    /// </summary>
    private static string Describe(GeoFileErrorKind kind, string detail) => kind switch
    {
        GeoFileErrorKind.DatabaseUnreadable =>
            $"変換の途中でデータベースを読めなくなったので、出力を中止しました。アプリを終了して開き直してください。（{detail}）",
        GeoFileErrorKind.UnsupportedFormat => UnsupportedFormatGuide.Message(detail),
        GeoFileErrorKind.DecodeFailed => "ファイルの文字コードを判別できませんでした（UTF-8 / Shift-JIS 以外）",
        GeoFileErrorKind.ParseFailed => $"ファイルの解析に失敗しました: {detail}",
        GeoFileErrorKind.NoPoints => "点データが1件も見つかりませんでした",
        GeoFileErrorKind.NoFeatures => "書き出せる地物（点・線・面）が1件もありませんでした（全頂点の変換に失敗した地物は書き出しません）",
        GeoFileErrorKind.WriteUnsupported => $"{detail} は出力に対応していません",
        GeoFileErrorKind.EncodeFailed => $"文字コード変換に失敗しました: {detail}",
        GeoFileErrorKind.ZipFailed => $"ZIP処理に失敗しました: {detail}",
        GeoFileErrorKind.LicenseLocked => detail,    // 機能ロック案内はそのままの文言で出す
        _ => detail,
    };
}

/// <summary>
/// 未対応の形式を開こうとしたときの案内文。
/// </summary>
public static class UnsupportedFormatGuide
{
    public const string BookUrl = "https://www.amazon.co.jp/dp/B0HRDW8RQM";

    /// <param name="ext">認識できなかった拡張子（ドットなし）。</param>
    public static string Message(string ext)
    {
        // The extension is lowercased, so "DWG" finds the "dwg" entry, and the lowercased form is
        // what the message shows.
        var key = ext.ToLowerInvariant();
        return Table.TryGetValue(key, out var hit)
            ? $"この形式（{hit.Name}・.{key}）は UwGCnv では変換できません。" +
              $"座標系の確かめ方と、CSV・GeoJSON に落として変換する手順は、" +
              $"本『日本の測地系 データフォーマット編』（シリーズ第4巻）の第{hit.Chapter}章にあります。"
            : $"未対応のファイル形式です（.{key}）。{GeoFileFormatInfo.SupportedInputSummary}。" +
              $"座標系の確かめ方は、本『日本の測地系 データフォーマット編』（シリーズ第4巻）にあります。";
    }

    /// <summary>
    /// Keys are lowercase extensions without a dot, each mapped to a display name and a chapter
    /// number used in the message.
    /// </summary>
    private static readonly Dictionary<string, (string Name, int Chapter)> Table = new()
    {
        ["dwg"] = ("DWG（AutoCAD 図面）", 10),
        ["sfc"] = ("SXF", 10),
        ["p21"] = ("SXF（P21）", 10),
        ["laz"] = ("LAZ（圧縮点群）", 11),
        ["jpg"] = ("画像（ワールドファイル .jgw を選んでください）", 12),
        ["png"] = ("画像（ワールドファイル .pgw を選んでください）", 12),
        ["pmtiles"] = ("PMTiles", 12),
        ["mvt"] = ("ベクトルタイル", 12),
        ["pbf"] = ("ベクトルタイル", 12),
        ["fgb"] = ("FlatGeobuf", 12),
        ["parquet"] = ("GeoParquet", 12),
        ["pdf"] = ("地図 PDF", 12),
        ["xlsx"] = ("Excel", 2),
        ["xls"] = ("Excel", 2),
        ["nmea"] = ("NMEA", 2),
        ["fit"] = ("FIT", 2),
    };
}
