/*
 * An immutable value for one converted coordinate. Only one of the pairs is meaningful,
 * latitude/longitude or X/Y, and Ref decides which. OrthometricHeight is derived from the others.
 * For example, an ellipsoidal height of 45.0 and a geoid height of 37.5 give 7.5. If either is
 * missing, it falls back to PassedOrthometricHeight, which may itself be null.
 */
namespace GeoConverterJP.Formats;

/// <summary>
/// 変換結果の<strong>1か所の座標値</strong>。地理座標（緯度・経度）と
/// 平面直角座標（X・Y）のどちらが意味を持つかは <see cref="Ref"/> が決める。
/// </summary>
public sealed record CoordinateValue
{
    /// <summary>緯度（度）。</summary>
    public double? Latitude { get; init; }
    /// <summary>経度（度）。</summary>
    public double? Longitude { get; init; }

    // 平面直角座標系の X・Y。
    public double? X { get; init; }
    public double? Y { get; init; }

    /// <summary>楕円体高（m）。</summary>
    public double? EllipsoidalHeight { get; init; }

    /// <summary>ジオイド高（m）。</summary>
    public double? GeoidHeight { get; init; }

    /// <summary>ジオイド高の算出に使ったジオイドモデル。</summary>
    public GeoidModel? GeoidModel { get; init; }

    /// <summary>
    /// この座標値の座標系。
    /// </summary>
    public CoordRef Ref { get; init; }

    /// <summary>
    /// 平面直角座標系の系番号。未設定は <c>0</c>。
    /// </summary>
    public int ZoneNumber { get; init; } = 0;

    /// <summary>
    /// 入力から引き継いだ標高（楕円体高とジオイド高が揃わないときに使う）。
    /// </summary>
    public double? PassedOrthometricHeight { get; init; }

    /// <summary>
    /// 標高。楕円体高とジオイド高が揃えばその差、揃わなければ <see cref="PassedOrthometricHeight"/>。
    /// </summary>
    public double? OrthometricHeight =>
        EllipsoidalHeight is { } h && GeoidHeight is { } g ? h - g : PassedOrthometricHeight;
}
