/*
 * Exercises the GeoPackage writer and reader end to end through GeoFileIO. A result set holding
 * one point with height and one polygon with a hole is written, and the bytes are checked as an
 * SQLite file. The bytes are then read back and finally dumped as text from a temporary file.
 * GeoPackageFormat.Register is called before GeoFileIO is asked for Gpkg. LastWriteSummary is
 * inspected straight after the write, so it describes that call.
 */
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;

namespace Engine.Tests;

/// <summary>GeoPackage の書き出しと読み戻し（GeoFileIO に登録した口から）</summary>
public class GeoPackageTests
{
    private static readonly CoordRef Jp9 = new(Datum.Jgd2011, Zone.Jp(9));

    /// <summary>
    /// Builds a converted point with one zone 9 result that repeats the input X and Y and carries
    /// the optional height as orthometric height.
    /// </summary>
    private static ConvertedPoint P(double x, double y, double? h = null) =>
        new(new GeoPointRecord { X = x, Y = y, Height = h })
        {
            Results = [new CoordinateValue { X = x, Y = y, Ref = Jp9, ZoneNumber = 9, PassedOrthometricHeight = h }],
        };

    [Fact]
    public void WriteThenReadBack()
    {
        GeoPackageFormat.Register();
        var rs = new ConversionResultSet { InputRef = Jp9, OutputRefs = [Jp9] };
        // The source geometry is an empty point record; the coordinates checked later come from
        // the converted geometry passed alongside it.
        var point = new GeoFeatureRecord(Geometry<GeoPointRecord>.Point(new GeoPointRecord()), "A", new() { ["code"] = "7" });
        rs.Features.Add(new ConvertedFeature(point, Geometry<ConvertedPoint>.Point(P(-35363.2, -5992.9, 3.5))));
        var area = new GeoFeatureRecord(Geometry<GeoPointRecord>.Polygon([]), "lot");
        // The outer ring has four corners with no repeated closing point, and one three-vertex
        // hole.
        rs.Features.Add(new ConvertedFeature(area, Geometry<ConvertedPoint>.Polygon(
            [P(0, 0), P(0, 10), P(10, 10), P(10, 0)], [[P(2, 2), P(2, 4), P(4, 4)]])));

        var bytes = GeoFileIO.Write(rs, GeoFileFormat.Gpkg, new FileWriteOptions { OutputFileName = "site.gpkg" });
        Assert.Equal("SQLite format 3\0", System.Text.Encoding.ASCII.GetString(bytes, 0, 16));
        // Table names are built from the output file name "site.gpkg" plus a suffix, one table per
        // geometry kind written.
        Assert.Equal(new[] { "site_point", "site_polygon" }, GeoPackageFormat.LastWriteSummary!.Tables);
        Assert.Equal(1, GeoPackageFormat.LastWriteSummary.TwoDFeatures);   // 面には高さが無い

        var set = GeoFileIO.Read(bytes, GeoFileFormat.Gpkg);
        Assert.Equal(Jp9, set.SourceCRS);
        var a = set.Features.Single(f => f.Name == "A");
        // 平面直角は X＝北・Y＝東で戻る
        Assert.Equal((-35363.2, -5992.9, 3.5), (a.Geometry.Points[0].X!.Value, a.Geometry.Points[0].Y!.Value, a.Geometry.Points[0].Height!.Value));
        Assert.Equal("7", a.Attributes["code"]);
        var lot = set.Features.Single(f => f.Name == "lot").Geometry;
        Assert.Equal(GeometryKind.Polygon, lot.Kind);
        Assert.Equal(4, lot.Polygons[0].Outer.Count);   // 閉じ点は落とす
        Assert.Single(lot.Polygons[0].Holes);

        // DumpText takes a path rather than bytes, so the output is first saved into a fresh
        // temporary directory.
        var path = Path.Combine(Directory.CreateTempSubdirectory("gpkg-").FullName, "site.gpkg");
        File.WriteAllBytes(path, bytes);
        var text = GeoPackageFormat.DumpText(path, 10);
        Assert.Contains("GPKG", text);
        Assert.Contains("site_polygon", text);
    }
}
