/*
 * Assembles the text lines of a point report from one input coordinate. Build converts the point
 * to every datum once, then uses the JGD2011 result as the primary point and the JGD2024 result
 * for the grid, UTM, geoid and shift values, falling back to JGD2011 when there is no JGD2024
 * result. It then adds the quake corrections, the jgd2024c and jgd2024d offsets, and the
 * attribution line. QuakeLines, Shift and Excluded format the quake rows, and callers outside
 * Build can use them to format quake results the same way.
 */
using System.Globalization;
using GeoConverterJP.Formats;
using IxbeVo;
using IxbeVo.Converter;
using IxbeVo.Desktop;

namespace GeoConverterJP.Services;

/// <summary>地点情報（座標・平面直角・UTM 帯・ジオイド高・地震時の補正）をまとめる。</summary>
public static class SpotReport
{
    /// <summary>地震の情報を出すときに添える出典。</summary>
    public const string QuakeAttribution = "出典: 国土地理院の地震時地殻変動補正パラメータ（PatchJGD）を加工して作成";
    public static SpotSummary Build(Datum datum, double lat, double lon)
    {
        EngineService.Initialize();
        var all = PointConverter.ConvertAll(datum, lat, lon, null, null, out _);
        // First throws InvalidOperationException if the conversion yields no JGD2011 result, so
        // that result is required.
        var primary = all.First(r => r.Datum == Datum.Jgd2011);
        var grid = all.FirstOrDefault(r => r.Datum == Datum.Jgd2024) ?? primary;
        var lines = new List<string>
        {
            $"JGD2011 {F(primary.Latitude, 8)}, {F(primary.Longitude, 8)}",
        };

        // 平面直角座標系（jp:auto）。系は JGD2011 の座標で決め、座標は JGD2024 で出す。
        var zone = Zone.JpAuto.Resolved(primary.Latitude, primary.Longitude);
        // The zone is resolved from the JGD2011 point, and a plane line is added only when a
        // plane-rectangular zone resolves.
        if (zone.Kind == ZoneKind.Jp)
        {
            var plane = PointConverter.ToPlane(Datum.Jgd2024, grid.Latitude, grid.Longitude, zone.Number);
            // A null result from ToPlane leaves the plane line out.
            if (plane is { } xy)
            {
                lines.Add($"平面直角 第{zone.Number}系（jp:auto）X {F(xy.X, 3)}  Y {F(xy.Y, 3)}（JGD2024）");
            }
        }

        // The UTM zone is taken from the grid point, and nothing is added when no UTM zone
        // resolves.
        var utm = Zone.UtmAuto.Resolved(grid.Latitude, grid.Longitude);
        if (utm.Kind == ZoneKind.Utm)
        {
            lines.Add($"UTM {utm.Number} 帯");
        }

        // ジオイド高（2011 と 2024）。
        if (IxbeVoDesktop.Capabilities.Geoid)
        {
            // Each geoid model gets the point in its own datum, and G prints the out-of-range text
            // for invalid values.
            var g2011 = GeoidCorrection.CalculateGeoid2011(primary.Latitude, primary.Longitude);
            var g2024 = GeoidCorrection.CalculateGeoid2024(grid.Latitude, grid.Longitude);
            lines.Add($"ジオイド高 2011 {G(g2011)}・2024 {G(g2024)}");
        }

        // 地震時の補正は JGD2011 側の点と JGD2024 側の点の両方で引く。
        var jgd2000Point = all.FirstOrDefault(r => r.Datum == Datum.Jgd2000) ?? primary;
        // Both lookups get the same pair of points, and the JGD2011-side point falls back to the
        // primary point when ConvertAll has no Jgd2000 result.
        var quakes = QuakeLookup.AtAll(
            (jgd2000Point.Latitude, jgd2000Point.Longitude),
            (grid.Latitude, grid.Longitude));
        var excluded = QuakeLookup.ExcludedAll(
            (jgd2000Point.Latitude, jgd2000Point.Longitude),
            (grid.Latitude, grid.Longitude));
        lines.AddRange(QuakeLines(quakes, excluded));

        // 同じ地点の jgd2024c・jgd2024d の補正量も JGD2024 からの差で出す。
        foreach (var (targetDatum, title) in new[]
        {
            (Datum.Jgd2024C, "jgd2024c セミ・ダイナミック補正"),
            (Datum.Jgd2024D, "jgd2024d 定常時地殻変動補正"),
        })
        {
            var target = all.FirstOrDefault(r => r.Datum == targetDatum);
            // A missing target or a NaN or infinite latitude skips that line.
            if (target is null || !double.IsFinite(target.Latitude))
            {
                continue;
            }

            // Degree differences times 3600 give arc-seconds, so a latitude difference of 0.0001°
            // is passed as 0.36″, together with the grid latitude.
            var (north, east) = QuakeLookup.Meters(
                grid.Latitude,
                (target.Latitude - grid.Latitude) * 3600.0,
                (target.Longitude - grid.Longitude) * 3600.0);
            // The horizontal value is the length of the north/east vector: north 0.300 and east
            // 0.400 print 0.500.
            lines.Add($"{title}: 水平 {F(Math.Sqrt(north * north + east * east), 3)} m（北 {F(north, 3)}・東 {F(east, 3)}）");
        }

        // The attribution is always appended, even when no quakes were found.
        lines.Add(QuakeAttribution);

        return new SpotSummary(primary.Latitude, primary.Longitude, lines, quakes, excluded);
    }

    /// <summary>地震時の補正の行（見出し・地震ごとの行・対象外の区域ごとの行）を作る。</summary>
    public static List<string> QuakeLines(IReadOnlyList<QuakeShift> quakes, IReadOnlyList<QuakeHole> excluded)
    {
        // The header shows either the count or the none text, and the excluded suffix appears only
        // when the count is above zero; 2 shifts and 1 excluded area give the header plus 3 rows.
        var lines = new List<string>
        {
            (quakes.Count == 0 ? "この地点の地震時の補正: ありません" : $"この地点の地震時の補正（{quakes.Count} 件）")
            + (excluded.Count > 0 ? $"・対象外の区域 {excluded.Count} 件" : ""),
        };
        foreach (var q in quakes)
        {
            lines.Add("  " + Shift(q));
        }

        foreach (var h in excluded)
        {
            lines.Add("  " + Excluded(h));
        }

        return lines;
    }

    /// <summary>対象外の区域だった地震の 1 行。補正量 0 としては出さない。</summary>
    public static string Excluded(QuakeHole h) =>
        $"{h.Event.Name}（{h.Event.Period}・{h.Event.Id}）: 対象外の区域（{h.Label}）。補正量 0 ではありません。地震後の座標は、改定された基準点からの測量で求めます";

    /// <summary>地震 1 件分の補正の行（水平・方位。4 隅の一部が対象外の区域か欠けているときは注記）。</summary>
    public static string Shift(QuakeShift q) =>
        $"{q.Event.Name}（{q.Event.Period}・{q.Event.Id}）: 水平 {F(q.Horizontal, 3)} m・{QuakeLookup.Direction16(q.Azimuth)}向き（北 {F(q.North, 3)}・東 {F(q.East, 3)}）"
        + (q.Hole is not null ? $" ※4 隅のうち {q.HoleCorners} 隅が対象外の区域（参考値）" : q.Corners < 4 ? $" ※4 隅のうち {q.Corners} 隅だけ" : "");

    private static string G(double v) => GeoidCorrection.IsValidGeoid(v) ? F(v, 4) + " m" : "範囲外";
    /// <summary>
    /// The invariant culture keeps the decimal separator a period whatever the system locale.
    /// </summary>
    private static string F(double v, int d) => v.ToString("F" + d, Inv);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
