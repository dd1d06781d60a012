/*
 * Converts an ellipsoidal height between GRS80 and Bessel. The point is placed in Earth-centred
 * Cartesian coordinates on the source ellipsoid, shifted by the fixed translation, and only its
 * height on the target ellipsoid is recovered. The two directions apply the shift with opposite
 * signs.
 */
namespace GeoConverterJP.Formats;

/// <summary>
/// 楕円体高の相互変換。GRS80→Bessel は地心直交座標で X +146.414, Y -507.337, Z -680.507（いずれも m）の
/// 平行移動を加え、Bessel→GRS80 はその逆を加える。
/// </summary>
public static class EllipsoidHeight
{
    /// <summary>
    /// These are stored as magnitudes; the signs come from the + and − at each call site.
    /// </summary>
    private const double Tx = 146.414, Ty = 507.337, Tz = 680.507;

    /// <summary>GRS80 楕円体高 → Bessel 楕円体高</summary>
    public static double Grs80ToBessel(double lat, double lon, double h)
    {
        var (x, y, z) = ToEcef(lat, lon, h, Ellipsoid.Grs80);
        return EcefToEllipsoidalHeight(x + Tx, y - Ty, z - Tz, Ellipsoid.Bessel);
    }

    /// <summary>Bessel 楕円体高 → GRS80 楕円体高</summary>
    public static double BesselToGrs80(double lat, double lon, double h)
    {
        var (x, y, z) = ToEcef(lat, lon, h, Ellipsoid.Bessel);
        return EcefToEllipsoidalHeight(x - Tx, y + Ty, z + Tz, Ellipsoid.Grs80);
    }

    public static (double X, double Y, double Z) ToEcef(double lat, double lon, double h, Ellipsoid e)
    {
        // Latitude and longitude are taken in degrees.
        var phi = lat * Math.PI / 180.0;
        var lam = lon * Math.PI / 180.0;
        var sinp = Math.Sin(phi);
        var cosp = Math.Cos(phi);
        var denom = Math.Sqrt(1.0 - e.E2 * sinp * sinp);
        // n is the prime vertical radius of curvature at this latitude, with A and E2 used as the
        // semi-major axis and first eccentricity squared.
        var n = e.A / denom;
        var x = (n + h) * cosp * Math.Cos(lam);
        var y = (n + h) * cosp * Math.Sin(lam);
        var z = (n * (1.0 - e.E2) + h) * sinp;
        return (x, y, z);
    }

    /// <summary>地心直交座標から楕円体高を反復計算で求める。</summary>
    private static double EcefToEllipsoidalHeight(double x, double y, double z, Ellipsoid e)
    {
        const int iterations = 10;
        var a = e.A;
        var esq = e.E2;
        var xy = Math.Sqrt(x * x + y * y);
        var b = Math.Atan2(z, xy * (1.0 - esq));
        // The latitude b is refined exactly ten times, starting from atan2(z, p(1−E2)); there is
        // no convergence test.
        for (var i = 0; i < iterations; i++)
        {
            var w = Math.Sqrt(1.0 - esq * Math.Sin(b) * Math.Sin(b));
            var rn = a / w;
            b = Math.Atan2(z + esq * rn * Math.Sin(b), xy);
        }
        var r = Math.Sqrt(1.0 - esq * Math.Sin(b) * Math.Sin(b));
        var r0 = a / r;
        // 極の近く（cos(b)≈0）は cos で割ると不定になるので、cos が小さいときは sin で割る
        return Math.Abs(Math.Cos(b)) > 1e-10
            ? xy / Math.Cos(b) - r0
            : Math.Abs(z) / Math.Abs(Math.Sin(b)) - r0 * (1.0 - esq);
    }
}
