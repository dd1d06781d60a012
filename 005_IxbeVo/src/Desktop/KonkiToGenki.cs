/*
 * Converts current-epoch coordinates back to reference-epoch ones with the JGD2024C or JGD2024D
 * correction, and optionally onward from the B system to the world datum. C and D validate
 * latitude and longitude first and return four NaNs if they are invalid. BC and BD reuse C and D
 * and skip the second step when the intermediate position is not finite, so a failure at either
 * stage comes out as all-NaN.
 */
using IxbeVo.Converter;

namespace IxbeVo.Desktop;

/// <summary>
/// 今期座標から元期座標への変換（C 方式・D 方式）と、その結果の世界測地系への変換。
/// 緯経度が不正なときはすべて NaN を返す。
/// </summary>
public static class KonkiToGenki
{
    /// <summary>
    /// Shared failure result. Heights are NaN as well, even when only the position was invalid.
    /// </summary>
    private static readonly (double, double, double, double) Invalid = (double.NaN, double.NaN, double.NaN, double.NaN);

    /// <summary>JGD2024C 補正による今期→元期</summary>
    public static (double Lat, double Lon, double H, double Gh) C(double lat, double lon, double h, double gh)
    {
        if (!CoordinateConverter.IsValidGeographic(lat, lon)) return Invalid;
        return JGD2024CCorrection.KonkiToGenkiWithCorrection(lat, lon, h, gh);
    }

    /// <summary>JGD2024D 補正（POS2JGD 方式）による今期→元期。pos2jgdVersion でパラメータの版を選ぶ</summary>
    public static (double Lat, double Lon, double H, double Gh) D(double lat, double lon, double h, double gh, string? pos2jgdVersion = null)
    {
        if (!CoordinateConverter.IsValidGeographic(lat, lon)) return Invalid;
        // A null pos2jgdVersion is passed to the correction unchanged.
        return JGD2024DCorrection.KonkiToGenkiWithCorrection(lat, lon, h, gh, pos2jgdVersion);
    }

    /// <summary>C 方式で元期へ戻したのち、B 系→世界測地系</summary>
    public static (double Lat, double Lon, double H, double Gh) BC(double lat, double lon, double h, double gh)
    {
        var (mlat, mlon, mh, mgh) = C(lat, lon, h, gh);
        // Only latitude and longitude are checked here, so NaN heights from the correction still
        // reach JGD2024BToWGS84.
        return !double.IsFinite(mlat) || !double.IsFinite(mlon) ? Invalid
            : CoordinateConverter.JGD2024BToWGS84(mlat, mlon, mh, mgh);
    }

    /// <summary>D 方式で元期へ戻したのち、B 系→世界測地系</summary>
    public static (double Lat, double Lon, double H, double Gh) BD(double lat, double lon, double h, double gh, string? pos2jgdVersion = null)
    {
        var (mlat, mlon, mh, mgh) = D(lat, lon, h, gh, pos2jgdVersion);
        return !double.IsFinite(mlat) || !double.IsFinite(mlon) ? Invalid
            : CoordinateConverter.JGD2024BToWGS84(mlat, mlon, mh, mgh);
    }
}
