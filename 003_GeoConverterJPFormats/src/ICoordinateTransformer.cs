/*
 * Declares the coordinate services the format code relies on: readiness of correction data, geoid
 * values, conversion to WGS84, conversion from the old Tokyo datum to JGD2000, conversion from
 * WGS84 to a target reference, and computing a Ccq between input and output. Members with bodies
 * supply defaults (geoid available, no gaps, no Pos2JGD versions), so an implementer must write
 * only the bodiless members. The default Pos2JgdVersion setter discards its value, so reading it
 * back gives null unless overridden.
 */
namespace GeoConverterJP.Formats;

/// <summary>
/// Pos2JGD 補正値の版の選択肢。ID・表示名・期間・出典・注記を持つ。
/// </summary>
public sealed record Pos2JgdChoice(string Id, string Label, string? PeriodText, string Source, string? Note = null);

/// <summary>
/// 座標変換の機能面。
/// </summary>
public interface ICoordinateTransformer
{
    // MARK: - 補正値

    (bool Satisfied, IReadOnlyList<string> Missing) DatabaseReadiness();

    /// <summary>
    /// The nullable result lets the model report that it has no value at the given latitude and
    /// longitude.
    /// </summary>
    double? ValidGeoid(GeoidModel model, double lat, double lon);

    (double Lat, double Lon, double? Height, double? GeoidHeight)?
        ToWgs84(double first, double second, double? height, double? geoidHeight, CoordRef r);

    /// <summary>旧日本測地系の座標値を日本測地系 2000 へ変換する。変換できなければ null。</summary>
    (double Lat, double Lon)? TokyoToJgd2000(double first, double second, CoordRef r);

    /// <summary>
    /// Unlike ToWgs84, this returns a non-nullable CoordinateValue.
    /// </summary>
    CoordinateValue ConvertFromWgs84(double lat, double lon, double? height, double? geoidHeight, CoordRef target);

    Ccq ComputeCcq(
        double inputFirst, double inputSecond, CoordRef inputRef,
        double wgs84Lat, double wgs84Lon, double? height, double? geoidHeight,
        CoordRef targetRef);

    int ReadFailureCount { get; }
    string? FirstReadFailure { get; }

    /// <summary>
    /// ジオイドを使えるかどうか。既定の実装は true を返す。
    /// </summary>
    bool HasGeoid => true;

    /// <summary>
    /// 地点と入出力の座標系について、変換の隙間となる区域を列挙する。
    /// 既定の実装は空を返す。
    /// </summary>
    IReadOnlyList<(string Area, bool BothPass)> QuakeGaps(
        double wgs84Lat, double wgs84Lon, CoordRef inputRef, CoordRef targetRef)
        => Array.Empty<(string, bool)>();

    /// <summary>
    /// 選ばれている Pos2JGD 補正値の版。
    /// 既定の実装は常に null を返し、設定は無視する。
    /// </summary>
    string? Pos2JgdVersion { get => null; set { } }

    /// <summary>
    /// <paramref name="explicitVersion"/>（明示指定された版）を最優先に、次いで <paramref name="recordedVersion"/>（記録された版）、
    /// それも無ければ <paramref name="surveyDate"/> から Pos2JGD 補正値の版を選ぶ。
    /// 既定の実装は null を返す。
    /// </summary>
    Pos2JgdChoice? ResolvePos2Jgd(string? explicitVersion, string? recordedVersion, string? surveyDate) => null;

    /// <summary>選べる Pos2JGD 補正値の版の一覧。既定の実装は空を返す。</summary>
    IReadOnlyList<Pos2JgdChoice> Pos2JgdVersions() => Array.Empty<Pos2JgdChoice>();
}
