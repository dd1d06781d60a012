/*
 * Projects between geodetic latitude/longitude and UTM northing/easting within zones 51 to 56, and
 * formats UTM positions as text. ToUtm and ToGeodetic both check the zone first, then rebuild a
 * Series of sixth-order coefficients from the ellipsoid (GRS80 if none is given). ToUtm maps
 * latitude to the conformal sphere and adds the Alpha harmonics. ToGeodetic subtracts the Beta
 * harmonics and recovers latitude from the conformal latitude with a series in e². Both share the
 * convention X = northing, Y = easting.
 */
using System.Globalization;

namespace GeoConverterJP.Formats;

/// <summary>UTM（横メルカトル）投影の計算。順変換は <c>ToUtm</c>、逆変換は <c>ToGeodetic</c>。楕円体の既定は GRS80。</summary>
public static class UtmProjection
{
    public const double K0 = 0.9996;
    public const double FalseEasting = 500_000.0;
    public const double FalseNorthing = 0.0;
    public const int ZoneMin = 51;
    public const int ZoneMax = 56;

    public static bool IsValidZone(int zone) => zone >= ZoneMin && zone <= ZoneMax;

    /// <summary>帯の中央子午線（度）。例：Zone 51 → 123.0°E。</summary>
    public static double CentralMeridian(int zone) => zone * 6.0 - 183.0;

    /// <summary>経度から標準の帯番号を求める。対象範囲外なら null。</summary>
    public static int? AutoDetectZone(double lon)
    {
        // Six-degree zones are counted from 180°W, so 139.7°E gives floor(319.7 / 6) + 1 = 54,
        // whose central meridian is 54·6 − 183 = 141°; zone 1 starts at −180° and anything outside
        // 51..56 yields null.
        int z = (int)Math.Floor((lon + 180.0) / 6.0) + 1;
        return IsValidZone(z) ? z : null;
    }

    /// <summary>
    /// A is the rectifying radius in the ellipsoid's length unit, Alpha and Beta hold six forward
    /// and six inverse harmonic coefficients, and E and E2 are the eccentricity and its square.
    /// </summary>
    private readonly record struct Series(double A, double[] Alpha, double[] Beta, double E, double E2);

    private static Series SeriesFor(Ellipsoid ellipsoid)
    {
        double f = ellipsoid.F;
        // n is the third flattening f / (2 − f), and every coefficient below is a polynomial in
        // its powers up to n⁶.
        double n = f / (2.0 - f), n2 = n * n, n3 = n2 * n, n4 = n3 * n, n5 = n4 * n, n6 = n5 * n;
        // Scales the semi-major axis into the radius used for both directions, so easting and
        // northing come out in the same unit as ellipsoid.A.
        double a = ellipsoid.A / (1.0 + n) * (1.0 + n2 / 4.0 + n4 / 64.0 + n6 / 256.0);

        double[] alpha =
        {
            n / 2.0 - 2.0 / 3.0 * n2 + 5.0 / 16.0 * n3 + 41.0 / 180.0 * n4 - 127.0 / 288.0 * n5 + 7891.0 / 37800.0 * n6,
            13.0 / 48.0 * n2 - 3.0 / 5.0 * n3 + 557.0 / 1440.0 * n4 + 281.0 / 630.0 * n5 - 1983433.0 / 1935360.0 * n6,
            61.0 / 240.0 * n3 - 103.0 / 140.0 * n4 + 15061.0 / 26880.0 * n5 + 167603.0 / 181440.0 * n6,
            49561.0 / 161280.0 * n4 - 179.0 / 168.0 * n5 + 6601661.0 / 7257600.0 * n6,
            34729.0 / 80640.0 * n5 - 3418889.0 / 1995840.0 * n6,
            212378941.0 / 319334400.0 * n6
        };

        double[] beta =
        {
            n / 2.0 - 2.0 / 3.0 * n2 + 37.0 / 96.0 * n3 - 1.0 / 360.0 * n4 - 81.0 / 512.0 * n5 + 96199.0 / 604800.0 * n6,
            1.0 / 48.0 * n2 + 1.0 / 15.0 * n3 - 437.0 / 1440.0 * n4 + 46.0 / 105.0 * n5 - 1118711.0 / 3870720.0 * n6,
            17.0 / 480.0 * n3 - 37.0 / 840.0 * n4 - 209.0 / 4480.0 * n5 + 5569.0 / 90720.0 * n6,
            4397.0 / 161280.0 * n4 - 11.0 / 504.0 * n5 - 830251.0 / 7257600.0 * n6,
            4583.0 / 161280.0 * n5 - 108847.0 / 3991680.0 * n6,
            20648693.0 / 638668800.0 * n6
        };

        // Nothing is cached, so every projection call recomputes these coefficients from the
        // ellipsoid.
        return new Series(a, alpha, beta, Math.Sqrt(ellipsoid.E2), ellipsoid.E2);
    }

    /// <summary>測地 (緯度, 経度) → 指定帯の UTM (x=northing, y=easting)。帯が範囲外なら null。</summary>
    public static (double X, double Y)? ToUtm(double lat, double lon, int zone, Ellipsoid? ellipsoid = null)
    {
        if (!IsValidZone(zone)) return null;
        var s = SeriesFor(ellipsoid ?? Ellipsoid.Grs80);

        double phi = lat * Math.PI / 180.0;
        double dLambda = (lon - CentralMeridian(zone)) * Math.PI / 180.0;
        double sinPhi = Math.Sin(phi);
        // t is the tangent of the conformal latitude, which puts the ellipsoid onto a sphere
        // before the transverse mapping.
        double t = Math.Sinh(Math.Atanh(sinPhi) - s.E * Math.Atanh(s.E * sinPhi));
        double xi = Math.Atan2(t, Math.Cos(dLambda));
        double eta = Math.Asinh(Math.Sin(dLambda) / Math.Sqrt(t * t + Math.Cos(dLambda) * Math.Cos(dLambda)));

        // xi and eta are the spherical transverse Mercator coordinates; the loop adds the six
        // Alpha harmonics at even multiples 2, 4 … 12.
        double xiA = xi, etaA = eta;
        for (int j = 1; j <= 6; j++)
        {
            double a = s.Alpha[j - 1];
            double m = 2.0 * j;
            xiA += a * Math.Sin(m * xi) * Math.Cosh(m * eta);
            etaA += a * Math.Cos(m * xi) * Math.Sinh(m * eta);
        }

        // FalseNorthing is zero, so points south of the equator give negative northings.
        double xCoord = FalseNorthing + K0 * s.A * xiA;
        double yCoord = FalseEasting + K0 * s.A * etaA;
        return (xCoord, yCoord);
    }

    /// <summary>UTM (x=northing, y=easting) → 測地 (緯度, 経度)（帯は明示の指定）。</summary>
    public static (double Lat, double Lon)? ToGeodetic(double x, double y, int zone, Ellipsoid? ellipsoid = null)
    {
        if (!IsValidZone(zone)) return null;
        var s = SeriesFor(ellipsoid ?? Ellipsoid.Grs80);

        double xiA = (x - FalseNorthing) / (K0 * s.A); // = xi + Σ(β_j·sin(2j·xi)·cosh(2j·eta))
        double etaA = (y - FalseEasting) / (K0 * s.A);

        // Subtracting the Beta harmonics, evaluated at the scaled input values, inverts the
        // forward series back to spherical xi and eta.
        double xi = xiA, eta = etaA;
        for (int j = 1; j <= 6; j++)
        {
            double b = s.Beta[j - 1];
            double m = 2.0 * j;
            xi -= b * Math.Sin(m * xiA) * Math.Cosh(m * etaA);
            eta -= b * Math.Cos(m * xiA) * Math.Sinh(m * etaA);
        }

        // chi is the conformal latitude on the sphere; the e² series on the next line converts it
        // to the geodetic latitude.
        double chi = Math.Atan2(Math.Sin(xi),
                                Math.Sqrt(Math.Sinh(eta) * Math.Sinh(eta) + Math.Cos(xi) * Math.Cos(xi)));
        double e2 = s.E2, e4 = e2 * e2, e6 = e4 * e2, e8 = e6 * e2;
        double phi = chi + (e2 / 2.0 + 5.0 * e4 / 24.0 + e6 / 12.0 + 13.0 * e8 / 360.0) * Math.Sin(2.0 * chi)
            + (7.0 * e4 / 48.0 + 29.0 * e6 / 240.0 + 811.0 * e8 / 11520.0) * Math.Sin(4.0 * chi)
            + (7.0 * e6 / 120.0 + 81.0 * e8 / 1120.0) * Math.Sin(6.0 * chi)
            + 4279.0 * e8 / 161280.0 * Math.Sin(8.0 * chi);

        // The longitude offset from the central meridian is added back in degrees, so the result
        // depends on the zone passed in and not on the coordinates.
        double deltaLambda = Math.Atan2(Math.Sinh(eta), Math.Cos(xi));
        double lat = phi * 180.0 / Math.PI;
        double lon = CentralMeridian(zone) + deltaLambda * 180.0 / Math.PI;
        return (lat, lon);
    }

    /// <summary>表示用の文字列。帯番号・東距・北距を整数メートルで並べる（例：54N 500000E 3900000N）。</summary>
    public static string DisplayString(int zone, double x, double y)
        => string.Create(CultureInfo.InvariantCulture, $"{zone}N {y:F0}E {x:F0}N");
}
