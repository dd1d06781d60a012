/*
 * Formats conversion-detail numbers with the invariant culture, so the decimal point never depends
 * on the user's locale, and builds the corner-correction lines of the detail text.
 */
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;
using IxbeVo.Converter;

namespace GeoConverterJP.Services;

public static class ConversionDetailText
{
    private const double None = -9999.0;
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;
    internal static string F8(double v) => v.ToString("F8", Inv);
    /// <summary>
    /// Right-aligned to width 9, so 12.5 gives three spaces followed by 12.500.
    /// </summary>
    internal static string F3(double v) => v.ToString("F3", Inv).PadLeft(9);
    internal static string F3Plain(double v) => v.ToString("F3", Inv);   // 桁揃えなし
    internal static string SignD(double v) => v >= 0 ? "+" : "";
    /// <summary>
    /// SignD adds + only for zero and positive values, because negatives already print their minus;
    /// 1.23456 gives +1.2346" and -0.5 gives -0.5000".
    /// </summary>
    internal static string SignGapFmt(double v) => SignD(v) + v.ToString("F4", Inv) + "\"";

    /// <summary>ジオイドモデルの表示名</summary>
    public static string GeoidModelName(CoordRef r) =>
        r.GeoidModel != GeoidModel.Geoid2011 ? "JPGEO2024" : "GSIGEO2011";

    /// <summary>
    /// 変換詳細の本文。入力・WGS84・出力の座標と入力→出力の差（秒）、変換で通った 4隅補正ステップを並べる。
    /// </summary>
    public static string Build(ConversionDetailInput d, IxbeVoTransformer t)
    {
        var body = new List<string>
        {
            $"入力: {d.InputRef.DisplayName()}",
            $"    緯度 {F8(d.InputLat)}  経度 {F8(d.InputLon)}",
        };
        if (d.InputX is { } ix && d.InputY is { } iy) body.Add($"    X {F3Plain(ix)}  Y {F3Plain(iy)}");
        if (d.OrthometricHeight is { } h) body.Add($"    標高 {F3Plain(h)} m（{GeoidModelName(d.InputRef)}）");
        body.Add($"WGS84: 緯度 {F8(d.Wgs84Lat)}  経度 {F8(d.Wgs84Lon)}");
        body.Add($"出力: {d.TargetRef.DisplayName(d.ResolvedZone)}");
        body.Add($"    緯度 {F8(d.OutputLat)}  経度 {F8(d.OutputLon)}");
        if (d.OutputX is { } ox && d.OutputY is { } oy) body.Add($"    X {F3Plain(ox)}  Y {F3Plain(oy)}");
        body.Add($"差（出力−入力）: 緯度 {SignGapFmt((d.OutputLat - d.InputLat) * 3600)}  経度 {SignGapFmt((d.OutputLon - d.InputLon) * 3600)}");

        // 入力 → WGS84 → 出力の変換をもう一度通し、4隅補正の段を記録する（結果の値は使わない）
        var (first, second) = d.InputX is { } x && d.InputY is { } y ? (x, y) : (d.InputLat, d.InputLon);
        List<int> steps;
        CornerStepRecorder.Start();
        try
        {
            t.ToWgs84(first, second, null, null, d.InputRef);
            t.ConvertFromWgs84(d.Wgs84Lat, d.Wgs84Lon, null, null, d.TargetRef);
        }
        finally { steps = CornerStepRecorder.Stop(); }
        AppendCornerSteps(body, steps);
        return string.Join("\n", body) + "\n";
    }

    /// <summary>
    /// 4隅補正ステップを本文に追記する。各段の値は変異量のある隅の数（0..4）
    /// </summary>
    private static void AppendCornerSteps(List<string> body, List<int> steps)
    {
        if (steps.Count == 0)
        {
            body.Add("    （補正エリア外、または4隅補正を伴わない変換）");
            return;
        }
        body.Add($"    ┌ 4隅補正ステップ（{steps.Count} 段）");
        for (int i = 0; i < steps.Count; i++)
        {
            var s = steps[i];
            // 4 corners needs no note, 0 means outside the correction area, and 1 to 3 flags
            // missing corners.
            var note = s == 4 ? "" :
                       s == 0 ? "  （補正エリア外）" :
                                "  ⚠\uFE0F 欠損隅あり（0埋め）";
            body.Add($"    │ 補正{i + 1}: 変異量のある隅 {s}/4{note}");
        }
        body.Add("    └─────────────────────────");
    }
}
