/*
 * Records for earthquake correction results: a shift with its size and bearing, an uncorrected
 * area, a notice built from that area, and the largest shift for an event. A QuakeGap wraps a
 * QuakeHole, and the hole's Event supplies the name, period and id shown in the notice.
 */
namespace GeoConverterJP.Services;

public sealed record QuakeShift(QuakeEvent Event, double DLatSec, double DLonSec,
                                double North, double East, int Corners,
                                QuakeHole? Hole = null, int HoleCorners = 0)
{
    public double Horizontal => Math.Sqrt(North * North + East * East);
    /// <summary>
    /// Bearing in degrees, clockwise from north and kept in [0, 360). For example, East −1 and
    /// North 0 gives −90 + 360 = 270. A zero shift returns 0.
    /// </summary>
    public double Azimuth => Horizontal == 0
        ? 0 : (Math.Atan2(East, North) * 180.0 / Math.PI + 360.0) % 360.0;
}

/// <summary>補正パラメータが作られていない未補正区域（飛び地）</summary>
public sealed record QuakeHole(QuakeEvent Event, string? Reason, string Source, int Meshes)
{
    public string Label => Reason ?? "補正パラメータが作られていない区域。理由は未確認";
}

/// <summary>
/// 4 隅のうち補正の対象にならない隅があったときの知らせ。時点だけでなく座標
/// そのものの問いであり、補正量は 0 ではなく計算できない。
/// </summary>
public sealed record QuakeGap(QuakeHole Hole, int HoleCorners, bool Excluded)
{
    /// <summary>
    /// When Excluded is set, no correction can be given at all; otherwise the value is only a
    /// reference, with the excluded corners taken as 0.
    /// </summary>
    public string Message => Excluded
        ? $"「{Hole.Event.Name}」（{Hole.Event.Period}・{Hole.Event.Id}）の補正は入っていません" +
          $"（補正の対象外の区域: {Hole.Label}）。補正量 0 ではなく、補正パラメータが無いため計算できません。" +
          "地震後の座標は、改定された基準点からの測量で求めます"
        : $"「{Hole.Event.Name}」（{Hole.Event.Period}・{Hole.Event.Id}）の補正は参考値です" +
          $"（4 隅のうち {HoleCorners} 隅が補正の対象外の区域: {Hole.Label}。その隅を 0 として補間）";
}

public sealed record QuakeMax(QuakeEvent Event, string Mesh, double Lat, double Lon,
                              double North, double East, double Horizontal, int Points);
