/*
 * Checks survey calculations against known values. First, the Vincenty inverse on GRS80 is checked
 * together with DMS formatting of its azimuths. Next, a 100 m square is projected in zone 9 and
 * its plane and geodesic areas are compared through the grid scale factor. Last, polygon
 * self-intersection detection is checked.
 */
using GeoConverterJP.Formats;
using GeoConverterJP.Survey;

namespace Engine.Tests;

public class SurveyCalcTests
{
    [Fact]
    public void VincentyMatchesThePublishedFlindersPeakBuninyongLine()
    {
        // Geoscience Australia の検定例（GRS80）: 54 972.271 m、306°52′05.37″、127°10′25.07″
        var (dist, az12, az21) = SurveyCalc.Inverse(Ellipsoid.Grs80,
            -(37 + 57 / 60.0 + 3.72030 / 3600), 144 + 25 / 60.0 + 29.52440 / 3600,
            -(37 + 39 / 60.0 + 10.15610 / 3600), 143 + 55 / 60.0 + 35.38390 / 3600);
        // A precision of 3 decimals means the distance must agree to the millimetre.
        Assert.Equal(54972.271, dist, 3);
        Assert.Equal("306°52'05.373\"", SurveyCalc.Dms(az12));
        Assert.Equal("127°10'25.070\"", SurveyCalc.Dms(az21));
    }

    [Fact]
    public void GeodesicAreaAgreesWithThePlaneAreaOverTheScaleFactor()
    {
        var datum = Datum.Jgd2011;
        // Project returns a nullable pair; this point lies inside zone 9, so the value is present.
        var origin = SurveyCalc.Project(datum, Zone.Jp(9), 35.681236, 139.767125)!.Value;
        var square = new List<(double X, double Y)>
            { origin, (origin.X + 100, origin.Y), (origin.X + 100, origin.Y + 100), (origin.X, origin.Y + 100) };
        var geo = square.Select(p => SurveyCalc.Unproject(datum, Zone.Jp(9), p.X, p.Y)!.Value).ToList();
        var (scale, convergence) = SurveyCalc.GridFactors(datum, Zone.Jp(9), geo[0].Lat, geo[0].Lon)!.Value;

        Assert.Equal(10_000, Math.Abs(SurveyCalc.PlaneSignedArea(square)), 6);
        // The plane area equals the ellipsoid area times the scale squared, so 10 000 /
        // 0.99990044² ≈ 10 001.99 m² is expected on the ellipsoid.
        Assert.Equal(10_000 / (scale * scale), SurveyCalc.GeodesicPolygon(datum.Ellipsoid(), geo).Area, 3);
        Assert.Equal(0.99990044, scale, 8);
        // 9 系の原点より西なので真北は座標北から右回り（方向角 ＝ 方位角 ＋ 収差角）
        Assert.Equal(0.0386, convergence, 4);
    }

    [Fact]
    public void SelfIntersectionIsFound()
    {
        Assert.False(SurveyCalc.SelfIntersects([(0, 0), (0, 10), (10, 10), (10, 0)]));
        // Visiting the corners in this order makes the first edge (0,0)-(10,10) cross the third
        // edge (0,10)-(10,0) at (5,5).
        Assert.True(SurveyCalc.SelfIntersects([(0, 0), (10, 10), (0, 10), (10, 0)]));
    }
}
