/*
 * Survey calculations shared by the ugc commands and the desktop app. Geodesics on the ellipsoid use
 * Vincenty's inverse and direct formulae (iterated to 1e-12 rad; about 0.1 mm over 1000 km, except
 * for nearly antipodal points where the inverse does not converge). Projections go through the
 * plane-rectangular (GaussKrugerProjection) and UTM (UtmProjection) code of the Formats library on
 * the datum's ellipsoid, and the grid scale factor and meridian convergence are measured on those
 * same projections by central differences. Plane rings are (X = north, Y = east) metres.
 *
 * Geodesic polygon area: by Green's theorem the area enclosed by a ring that does not contain a
 * pole is |∮ Q(φ) dλ|, where Q(φ) = b²/2·(sinφ/(1 − e²sin²φ) + atanh(e·sinφ)/e) is the area of
 * the ellipsoid between the equator and latitude φ per radian of longitude (exact). Along each
 * geodesic edge dλ/ds = sinα/(N·cosφ); the integral over the edge's length is taken with 8-point
 * Gauss–Legendre quadrature, the positions and azimuths at the nodes coming from the direct
 * problem. Q is taken relative to the first vertex, which leaves the closed integral unchanged and
 * keeps the sums small. For parcels up to country-sized rings the quadrature error is far below a
 * square millimetre per square kilometre.
 */
using GeoConverterJP.Formats;

namespace GeoConverterJP.Survey;

/// <summary>測量の計算（測地線の距離・方位角、投影と逆投影、縮尺係数・子午線収差角、面積）。</summary>
public static class SurveyCalc
{
    /// <summary>
    /// Multiplying degrees by Deg gives radians and dividing radians by Deg gives degrees; every
    /// angle crossing the public methods is in degrees.
    /// </summary>
    private const double Deg = Math.PI / 180.0;

    /// <summary>測地線の逆問題。距離（m）、点 1 での方位角、点 2 から点 1 を見た方位角（度・真北から右回り・0〜360）。</summary>
    public static (double Distance, double Az12, double Az21) Inverse(Ellipsoid e, double lat1, double lon1, double lat2, double lon2)
    {
        // b is the semi-minor axis, derived from the semi-major axis and the flattening.
        double a = e.A, f = e.F, b = a * (1 - f);
        double L = (lon2 - lon1) * Deg;
        // These are reduced latitudes on the auxiliary sphere; the whole iteration works with them
        // instead of geodetic latitudes.
        double u1 = Math.Atan((1 - f) * Math.Tan(lat1 * Deg)), u2 = Math.Atan((1 - f) * Math.Tan(lat2 * Deg));
        double sinU1 = Math.Sin(u1), cosU1 = Math.Cos(u1), sinU2 = Math.Sin(u2), cosU2 = Math.Cos(u2);
        // These starting values only give the variables a definite value before the loop, which
        // always runs at least once and overwrites them.
        double lambda = L, sinSigma = 0, cosSigma = 1, sigma = 0, cos2Alpha = 1, cos2SigmaM = 0, sinLambda = 0, cosLambda = 1;
        // λ, the longitude difference on the auxiliary sphere, is refined until it changes by less
        // than 1e-12 rad; if 200 passes are not enough, the last λ is used as it stands.
        for (var i = 0; i < 200; i++)
        {
            sinLambda = Math.Sin(lambda); cosLambda = Math.Cos(lambda);
            double t1 = cosU2 * sinLambda, t2 = cosU1 * sinU2 - sinU1 * cosU2 * cosLambda;
            sinSigma = Math.Sqrt(t1 * t1 + t2 * t2);
            // 同じ点
            if (sinSigma == 0) return (0, 0, 0);
            cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
            sigma = Math.Atan2(sinSigma, cosSigma);
            double sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
            cos2Alpha = 1 - sinAlpha * sinAlpha;
            // cos²α is zero for a geodesic along the equator, where the general expression would
            // divide by zero, so cos 2σm is set to 0 there.
            cos2SigmaM = cos2Alpha != 0 ? cosSigma - 2 * sinU1 * sinU2 / cos2Alpha : 0;
            double c = f / 16 * cos2Alpha * (4 + f * (4 - 3 * cos2Alpha));
            double prev = lambda;
            lambda = L + (1 - c) * f * sinAlpha
                * (sigma + c * sinSigma * (cos2SigmaM + c * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
            if (Math.Abs(lambda - prev) < 1e-12) break;
        }
        // A and B depend only on cos²α, so they are computed once from the converged values.
        var (A, B) = Series(cos2Alpha, a, b);
        double deltaSigma = DeltaSigma(B, sinSigma, cosSigma, cos2SigmaM);
        double s = b * A * (sigma - deltaSigma);
        double az1 = Math.Atan2(cosU2 * sinLambda, cosU1 * sinU2 - sinU1 * cosU2 * cosLambda);
        // This is the forward azimuth at point 2; adding 180° turns it into the direction from
        // point 2 back to point 1.
        double az2 = Math.Atan2(cosU1 * sinLambda, -sinU1 * cosU2 + cosU1 * sinU2 * cosLambda);
        return (s, Norm360(az1 / Deg), Norm360(az2 / Deg + 180.0));
    }

    /// <summary>測地線の順問題。点から方位角（度）と距離（m）で進んだ点。</summary>
    public static (double Lat, double Lon) Direct(Ellipsoid e, double lat, double lon, double azimuth, double distance)
    {
        // The end-point azimuth is computed anyway and dropped here; GeodesicPolygon is the caller
        // that uses it.
        var (lat2, lon2, _) = DirectWithAzimuth(e, lat, lon, azimuth, distance);
        return (lat2, lon2);
    }

    /// <summary>経緯度をその測地系の平面直角座標・UTM（X＝北、Y＝東）へ。Auto の系はその点で決める。地理座標や範囲外は null。</summary>
    public static (double X, double Y)? Project(Datum datum, Zone zone, double lat, double lon)
    {
        // An Auto zone is resolved at this point, and only a Jp or Utm kind leads to a projection.
        zone = zone.Resolved(lat, lon);
        return zone.Kind switch
        {
            ZoneKind.Jp => GaussKrugerProjection.ToPlaneRectangular(lat, lon, zone.Number, datum.Ellipsoid()),
            ZoneKind.Utm => UtmProjection.ToUtm(lat, lon, zone.Number, datum.Ellipsoid()),
            _ => null,
        };
    }

    /// <summary>平面直角座標・UTM（X＝北、Y＝東）をその測地系の経緯度へ。系の番号が決まっていなければ null。</summary>
    public static (double Lat, double Lon)? Unproject(Datum datum, Zone zone, double x, double y) => zone.Kind switch
    {
        ZoneKind.Jp => GaussKrugerProjection.ToGeodetic(x, y, zone.Number, datum.Ellipsoid()),
        ZoneKind.Utm => UtmProjection.ToGeodetic(x, y, zone.Number, datum.Ellipsoid()),
        _ => null,
    };

    /// <summary>
    /// その点の縮尺係数と子午線収差角（度。座標北から真北へ右回りを正とするので、方向角 ＝ 方位角 ＋ 収差角）。
    /// 投影できなければ null。
    /// </summary>
    public static (double Scale, double Convergence)? GridFactors(Datum datum, Zone zone, double lat, double lon)
    {
        // The zone is resolved at the point itself before the probes at lat ± d are projected.
        zone = zone.Resolved(lat, lon);
        // The step d is 1e-5°, so the probes lie 2d apart in latitude, about 2.2 m of meridian on
        // an Earth-sized ellipsoid.
        const double d = 1e-5;
        // If either probe cannot be projected, there is no scale or convergence to report.
        if (Project(datum, zone, lat + d, lon) is not (var xn, var yn) || Project(datum, zone, lat - d, lon) is not (var xs, var ys))
            return null;
        // (dx, dy) is the projected image of a short northward step along the meridian.
        double dx = xn - xs, dy = yn - ys;
        var e = datum.Ellipsoid();
        double sin = Math.Sin(lat * Deg), w2 = 1 - e.E2 * sin * sin;
        // This is the meridian radius of curvature a(1 − e²)/W³ times the 2d-degree step in
        // radians, so it is the true length of that step on the ellipsoid.
        double meridian = e.A * (1 - e.E2) / (w2 * Math.Sqrt(w2)) * 2 * d * Deg;
        // The scale is the plane length divided by the ellipsoid length. The convergence is the
        // angle of the projected meridian from the X (north) axis, clockwise toward Y (east), so a
        // meridian tilting east gives a positive angle.
        return (Math.Sqrt(dx * dx + dy * dy) / meridian, Math.Atan2(dy, dx) / Deg);
    }

    /// <summary>平面上の方向角（度・X 軸（北）から右回り・0〜360）。</summary>
    public static double DirectionAngle(double x1, double y1, double x2, double y2) =>
        Norm360(Math.Atan2(y2 - y1, x2 - x1) / Deg);

    /// <summary>角度を 0 以上 360 未満に。</summary>
    public static double Norm360(double deg)
    {
        var r = deg % 360.0;
        if (r < 0) r += 360.0;
        // A tiny negative input such as −1e-17 becomes exactly 360.0 after adding 360 in double
        // precision; this folds it back to 0.
        return r >= 360.0 ? 0.0 : r;
    }

    /// <summary>地心直交座標（m）。</summary>
    public static (double X, double Y, double Z) Ecef(Ellipsoid e, double lat, double lon, double h) =>
        EllipsoidHeight.ToEcef(lat, lon, h, e);

    /// <summary>度を度分秒の文字列に（例 35°40'52.450"）。</summary>
    public static string Dms(double deg) => DmsFormatter.Format(deg, DmsSubFormat.Symbol);

    /// <summary>閉じた環（最後の点から最初の点へも辺がある）の隣り合わない辺どうしが交わるか・触れるか。</summary>
    public static bool SelfIntersects(IReadOnlyList<(double X, double Y)> ring)
    {
        int n = ring.Count;
        for (int i = 0; i < n; i++)
        {
            // Edge i runs from vertex i to vertex i+1, and the index wraps so the last edge closes
            // the ring.
            var (a, b) = (ring[i], ring[(i + 1) % n]);
            // Each pair of edges is tested once. For a triangle, every pair is adjacent, so the
            // result is false.
            for (int j = i + 1; j < n; j++)
            {
                // 隣り合う辺（頂点を共有する）は比べない
                if (j == i + 1 || (i == 0 && j == n - 1)) continue;
                // Touching counts as meeting, so a vertex lying on a non-adjacent edge is
                // reported.
                if (SegmentsMeet(a, b, ring[j], ring[(j + 1) % n])) return true;
            }
        }
        return false;
    }

    /// <summary>平面の環の符号付き面積（m²）。</summary>
    public static double PlaneSignedArea(IReadOnlyList<(double X, double Y)> ring)
    {
        double sum = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            var (p, q) = (ring[i], ring[(i + 1) % ring.Count]);
            // This is the shoelace term. With X = north and Y = east, the square (0,0), (1,0),
            // (1,1), (0,1) sums to 2, so its area is +1; that ring runs clockwise on a map.
            sum += p.X * q.Y - q.X * p.Y;
        }
        return sum / 2;
    }

    /// <summary>平面の折れ線の長さ（m）。閉じるときは 3 点以上なら最後から最初への辺も足す。</summary>
    public static double PlanePerimeter(IReadOnlyList<(double X, double Y)> ring, bool closed)
    {
        double total = 0;
        for (int i = 1; i < ring.Count; i++)
            total += Math.Sqrt(Sq(ring[i].X - ring[i - 1].X) + Sq(ring[i].Y - ring[i - 1].Y));
        // With only two points, a closing edge would run back over the single segment and double
        // the length.
        if (closed && ring.Count > 2)
            total += Math.Sqrt(Sq(ring[0].X - ring[^1].X) + Sq(ring[0].Y - ring[^1].Y));
        return total;
    }

    /// <summary>楕円体上の測地線の多角形（頂点は緯度・経度の度。最後から最初へ閉じる）。</summary>
    public static GeodesicPolygonResult GeodesicPolygon(Ellipsoid e, IReadOnlyList<(double Lat, double Lon)> ring)
    {
        // Fewer than three vertices enclose no area.
        if (ring.Count < 3) return new GeodesicPolygonResult(0);
        // ecc is the first eccentricity, the square root of E2.
        double b = e.A * (1 - e.F), ecc = Math.Sqrt(e.E2);
        // Q is the area between the equator and latitude φ per radian of longitude.
        double Q(double phi)
        {
            var s = Math.Sin(phi);
            return b * b / 2 * (s / (1 - e.E2 * s * s) + Math.Atanh(ecc * s) / ecc);
        }
        // Subtracting q0 is why Q(φ) − q0 is integrated rather than Q itself.
        double q0 = Q(ring[0].Lat * Deg), total = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            // The modulo wraps the index so the last vertex joins the first.
            var (p, q) = (ring[i], ring[(i + 1) % ring.Count]);
            var (s12, az1, _) = Inverse(e, p.Lat, p.Lon, q.Lat, q.Lon);
            // Zero-length edges add nothing and are skipped. This includes a closing edge when the
            // ring repeats its first vertex at the end, so open and explicitly closed rings give
            // the same area.
            if (s12 == 0) continue;
            double edge = 0;
            for (int k = 0; k < GaussNodes.Length; k++)
            {
                // The node x in [−1, 1] maps to distance s12·(1 + x)/2 along the edge. For
                // example, x = −0.9603 gives 0.0199·s12. The azimuth at that point comes from the
                // direct problem.
                var (lat, _, az) = DirectWithAzimuth(e, p.Lat, p.Lon, az1, s12 * (1 + GaussNodes[k]) / 2);
                double phi = lat * Deg, sin = Math.Sin(phi);
                double n = e.A / Math.Sqrt(1 - e.E2 * sin * sin);
                // The integrand is (Q − q0)·dλ/ds, with dλ/ds = sinα / (N·cosφ).
                edge += GaussWeights[k] * (Q(phi) - q0) * Math.Sin(az * Deg) / (n * Math.Cos(phi));
            }
            // s12/2 is the Jacobian of the change from [−1, 1] to [0, s12].
            total += edge * s12 / 2;
        }
        // Clockwise and anticlockwise rings give opposite signs, so the absolute value makes the
        // area independent of orientation.
        return new GeodesicPolygonResult(Math.Abs(total));
    }

    /// <summary>測地線の多角形の面積（m²）。</summary>
    public readonly record struct GeodesicPolygonResult(double Area);

    // 8 点の Gauss–Legendre 求積（[-1, 1]）
    private static readonly double[] GaussNodes =
    [
        -0.9602898564975363, -0.7966664774136267, -0.5255324099163290, -0.1834346424956498,
        0.1834346424956498, 0.5255324099163290, 0.7966664774136267, 0.9602898564975363,
    ];
    /// <summary>
    /// The weights pair with GaussNodes by index, are symmetric, and sum to 2, the length of [−1,
    /// 1].
    /// </summary>
    private static readonly double[] GaussWeights =
    [
        0.1012285362903763, 0.2223810344533745, 0.3137066458778873, 0.3626837833783620,
        0.3626837833783620, 0.3137066458778873, 0.2223810344533745, 0.1012285362903763,
    ];

    /// <summary>Vincenty の順問題。終点と、終点での前方の方位角（度）。</summary>
    private static (double Lat, double Lon, double Azimuth) DirectWithAzimuth(Ellipsoid e, double lat, double lon, double azimuth, double distance)
    {
        double a = e.A, f = e.F, b = a * (1 - f);
        double alpha1 = azimuth * Deg, sinAlpha1 = Math.Sin(alpha1), cosAlpha1 = Math.Cos(alpha1);
        double u1 = Math.Atan((1 - f) * Math.Tan(lat * Deg)), sinU1 = Math.Sin(u1), cosU1 = Math.Cos(u1);
        // σ1 is the arc on the auxiliary sphere from the equator crossing to the start point.
        double sigma1 = Math.Atan2(Math.Tan(u1), cosAlpha1);
        // sinα is the azimuth at the equator crossing, which is constant along the whole geodesic.
        double sinAlpha = cosU1 * sinAlpha1, cos2Alpha = 1 - sinAlpha * sinAlpha;
        var (A, B) = Series(cos2Alpha, a, b);
        // The first guess for σ ignores the ΔσB correction, and the loop then refines it.
        double sigma = distance / (b * A), sinSigma = 0, cosSigma = 1, cos2SigmaM = 0;
        for (var i = 0; i < 200; i++)
        {
            // This holds cos 2σm, the cosine of twice the arc midpoint measured from the equator
            // crossing.
            cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
            sinSigma = Math.Sin(sigma); cosSigma = Math.Cos(sigma);
            double prev = sigma;
            sigma = distance / (b * A) + DeltaSigma(B, sinSigma, cosSigma, cos2SigmaM);
            if (Math.Abs(sigma - prev) < 1e-12) break;
        }
        // Sines and cosines are recomputed from the final σ, because the loop's values belong to
        // the previous iterate.
        sinSigma = Math.Sin(sigma); cosSigma = Math.Cos(sigma);
        cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
        double tmp = sinU1 * sinSigma - cosU1 * cosSigma * cosAlpha1;
        double phi2 = Math.Atan2(sinU1 * cosSigma + cosU1 * sinSigma * cosAlpha1, (1 - f) * Math.Sqrt(sinAlpha * sinAlpha + tmp * tmp));
        double lambda = Math.Atan2(sinSigma * sinAlpha1, cosU1 * cosSigma - sinU1 * sinSigma * cosAlpha1);
        double c = f / 16 * cos2Alpha * (4 + f * (4 - 3 * cos2Alpha));
        // λ is the longitude difference on the auxiliary sphere, and L is the corresponding
        // difference on the ellipsoid.
        double L = lambda - (1 - c) * f * sinAlpha
            * (sigma + c * sinSigma * (cos2SigmaM + c * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
        double alpha2 = Math.Atan2(sinAlpha, -tmp);
        // The longitude is not wrapped, so a start at 179° heading east can return a value above
        // 180°.
        return (phi2 / Deg, lon + L / Deg, Norm360(alpha2 / Deg));
    }

    /// <summary>Vincenty の A・B（Helmert の展開）。</summary>
    private static (double A, double B) Series(double cos2Alpha, double a, double b)
    {
        // This is u² = cos²α · e′², with e′² = (a² − b²)/b².
        double u2 = cos2Alpha * (a * a - b * b) / (b * b);
        double k1 = (Math.Sqrt(1 + u2) - 1) / (Math.Sqrt(1 + u2) + 1);
        return ((1 + k1 * k1 / 4) / (1 - k1), k1 * (1 - 3.0 / 8 * k1 * k1));
    }

    /// <summary>
    /// This is the Δσ correction used by both the inverse formula and the direct iteration.
    /// </summary>
    private static double DeltaSigma(double B, double sinSigma, double cosSigma, double cos2SigmaM) =>
        B * sinSigma * (cos2SigmaM + B / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)
            - B / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));

    private static double Sq(double v) => v * v;

    /// <summary>2 本の線分が交わるか触れるか。</summary>
    private static bool SegmentsMeet((double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        // Each Orient value gives the side on which a point lies relative to the other segment.
        double d1 = Orient(c, d, a), d2 = Orient(c, d, b), d3 = Orient(a, b, c), d4 = Orient(a, b, d);
        // Strictly opposite signs on both pairs mean the segments cross at an interior point.
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
        // An Orient of exactly 0 means the point is collinear, and the bounding-box test then
        // tells whether it lies on the segment.
        return (d1 == 0 && Within(c, d, a)) || (d2 == 0 && Within(c, d, b))
            || (d3 == 0 && Within(a, b, c)) || (d4 == 0 && Within(a, b, d));
    }

    private static double Orient((double X, double Y) p, (double X, double Y) q, (double X, double Y) r) =>
        (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);

    /// <summary>
    /// The bounding-box check is a point-on-segment test only when r is already collinear with p
    /// and q.
    /// </summary>
    private static bool Within((double X, double Y) p, (double X, double Y) q, (double X, double Y) r) =>
        Math.Min(p.X, q.X) <= r.X && r.X <= Math.Max(p.X, q.X) && Math.Min(p.Y, q.Y) <= r.Y && r.Y <= Math.Max(p.Y, q.Y);
}
