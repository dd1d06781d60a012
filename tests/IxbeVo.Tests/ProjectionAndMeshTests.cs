/*
 * Checks that the plane-rectangular projection and its inverse agree, that an impossible latitude
 * gives NaN, and that a point's 8-digit mesh code leads back to its cell corner and to its
 * neighbours.
 */
using IxbeVo.Converter;

namespace IxbeVo.Tests;

public class ProjectionAndMeshTests
{
    [Theory]
    [InlineData(35.681236, 139.767125, 9)]
    [InlineData(34.702485, 135.495951, 6)]
    public void PlaneRectangularProjectionAndInverseAgree(double lat, double lon, int zone)
    {
        var (x, y) = CoordinateConverter.ToPlaneRectangular(lat, lon, zone);
        var (lat2, lon2) = CoordinateConverter.FromPlaneRectangular19(x, y, zone, CoordinateConverter.EllipsoidParam.GRS80);
        // Nine decimal places of a degree is about a tenth of a millimetre on the ground.
        Assert.Equal(lat, lat2, 9);
        Assert.Equal(lon, lon2, 9);
    }

    [Fact]
    public void OutOfRangePointGivesNaN()
    {
        // Latitude 95 cannot exist, so both outputs are NaN rather than an exception.
        var (x, y) = CoordinateConverter.ToPlaneRectangular(95, 139, 9);
        Assert.True(double.IsNaN(x) && double.IsNaN(y));
    }

    [Theory]
    [InlineData(35.75, 139.8125, "53395605")]
    [InlineData(35.681236, 139.767125, "53394611")]
    public void MeshCodeOfPointAndBackToCellCorner(double lat, double lon, string code)
    {
        Assert.Equal(code, MeshCodeUtility.LatLonToMeshCode(lat, lon));
        var (clat, clon) = MeshCodeUtility.MeshCodeToLatLon(code);
        // The corner returned is the south-west one: the point lies 0 to 30 seconds north of it
        // and 0 to 45 seconds east of it.
        Assert.InRange(lat - clat, 0, 30.0 / 3600);
        Assert.InRange(lon - clon, 0, 45.0 / 3600);
    }

    [Fact]
    public void AdjacentMeshCodesCarryIntoTheNextSecondaryMesh()
    {
        // 8 桁目 9 の東隣は 6 桁目が繰り上がる。
        var adj = MeshCodeUtility.GetAdjacentMeshCodes("53394619");
        Assert.Equal("53394619", adj.LB);
        // 53394619 becomes 53394710: the eighth digit wraps from 9 to 0 and the sixth digit goes
        // from 6 to 7; going north, 53394629 only raises the seventh digit.
        Assert.Equal("53394710", adj.RB);
        Assert.Equal("53394629", adj.LT);
        Assert.Equal("53394720", adj.RT);
    }
}
