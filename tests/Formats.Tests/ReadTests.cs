/*
 * Reads small inline samples of each supported format through GeoFileIO.Read. It checks feature
 * counts, names, layers, geometry kinds, coordinates and the source CRS the reader detects. All
 * inputs are built in memory: UTF-8 or CP932 text, a KMZ zip made from the KML sample, and a
 * minimal little-endian GeoTIFF written field by field. The DXF case sets a static FormatSettings
 * value before reading, and the FGD case clears another one.
 */
using System.IO.Compression;
using System.Text;
using GeoConverterJP.Formats;

namespace Formats.Tests;

// FormatSettings.DxfXAxisNorth は静的なので、DXF を読む試験どうしは同時に走らせない
/// <summary>各形式の小さなファイルを読んで、地物と座標を確かめる。</summary>
[Collection(nameof(FormatSettings))]
public class ReadTests
{
    /// <summary>
    /// Samples are plain UTF-8 bytes unless a test needs another encoding.
    /// </summary>
    static byte[] U(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// Takes the first vertex of the first feature, so the assertions rely on readers keeping
    /// source order.
    /// </summary>
    static GeoPointRecord First(GeoFeatureSet s) => s.Features[0].Geometry.AllVertices[0];

    [Fact]
    public void Csv_keeps_raw_rows_and_resolves_the_chosen_columns()
    {
        // The text is encoded as CP932, so detection must report Shift-JIS. Row B ends with an
        // empty height field.
        var set = GeoFileIO.Read(TextEncodings.Cp932.GetBytes("点名,緯度,経度,高さ\nA,35.681236,139.767125,12.5\nB,34.702485,135.495951,\n"), GeoFileFormat.Csv);
        Assert.Equal(["点名", "緯度", "経度", "高さ"], set.Headers);
        Assert.Equal("Shift-JIS", set.EncodingName);
        // Reading keeps the raw rows only; coordinates are resolved afterwards by naming the
        // latitude, longitude, height and name columns, the CRS and an angle format string.
        var (pts, _) = CsvFormat.ResolveCoordinates(set.Headers, set.Points, "緯度", "経度", "高さ", "点名", new CoordRef(Datum.Jgd2011), "DD");
        Assert.Equal(("A", 35.681236, 139.767125, 12.5), (pts[0].Name, pts[0].Lat, pts[0].Lon, pts[0].Height));
        // The blank trailing field of row B becomes a null height, not zero.
        Assert.Null(pts[1].Height);
    }

    [Fact]
    public void Sima_reads_points_and_a_parcel_as_polygon()
    {
        // In this SIMA sample, the A01 records define points P1 to P3 with X, Y and an optional
        // height. The B01 records inside the D00 to D99 block refer to those points and form
        // parcel 区画A.
        var set = GeoFileIO.Read(U("G00,01,現場,\nA00,\nA01,1,P1,-35000.123,-5000.5,10.0,\nA01,2,P2,-35010,-5000.5,\nA01,3,P3,-35010,-4990,\nA99,\nD00,1,区画A,1,\nB01,1,P1,\nB01,2,P2,\nB01,3,P3,\nD99,\n"), GeoFileFormat.Sima);
        var p1 = set.Features.First(f => f.Name == "P1").Geometry.Points[0];
        Assert.Equal((-35000.123, -5000.5, 10.0), (p1.X, p1.Y, p1.Height));
        var parcel = Assert.Single(set.Features, f => f.Geometry.Kind == GeometryKind.Polygon);
        Assert.Equal("区画A", parcel.Name);
        Assert.Equal(4, parcel.VertexCount);
    }

    const string Kml = """
        <?xml version="1.0" encoding="UTF-8"?><kml xmlns="http://www.opengis.net/kml/2.2"><Document>
        <Placemark><name>東京駅</name><Point><coordinates>139.767125,35.681236,3</coordinates></Point></Placemark>
        <Placemark><name>線</name><LineString><coordinates>139.7,35.6 139.8,35.7</coordinates></LineString></Placemark>
        </Document></kml>
        """;

    [Fact]
    public void Kml_and_kmz_read_placemarks_as_lat_lon()
    {
        // The KMZ is a zip holding doc.kml. Passing leaveOpen true keeps the MemoryStream usable
        // for ToArray after the archive is disposed, and disposing the archive is what completes
        // the zip.
        var kmz = new MemoryStream();
        using (var zip = new ZipArchive(kmz, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry("doc.kml").Open()))
            w.Write(Kml);
        // The plain KML and the zipped KMZ must yield the same features, so the same assertions
        // run over each.
        foreach (var set in new[] { GeoFileIO.Read(U(Kml), GeoFileFormat.Kml), GeoFileIO.Read(kmz.ToArray(), GeoFileFormat.Kmz) })
        {
            Assert.Equal(2, set.Features.Count);
            // KML coordinates are written as lon,lat,height, and the assertion checks they land in
            // Lat and Lon.
            Assert.Equal(("東京駅", 35.681236, 139.767125), (set.Features[0].Name, First(set).Lat, First(set).Lon));
            Assert.Equal(GeometryKind.Line, set.Features[1].Geometry.Kind);
        }
    }

    [Fact]
    public void GeoJson_reads_features_with_properties()
    {
        // GeoJSON positions are [lon, lat, height]. The second feature has empty properties and a
        // ring closed at its first position.
        var set = GeoFileIO.Read(U("""{"type":"FeatureCollection","features":[{"type":"Feature","properties":{"name":"大阪","種別":"駅"},"geometry":{"type":"Point","coordinates":[135.495951,34.702485,5]}},{"type":"Feature","properties":{},"geometry":{"type":"Polygon","coordinates":[[[135,34],[135.1,34],[135.1,34.1],[135,34]]]}}]}"""), GeoFileFormat.Geojson);
        Assert.Equal(("大阪", 34.702485, 135.495951, 5.0), (set.Features[0].Name, First(set).Lat, First(set).Lon, First(set).Height));
        Assert.Equal("駅", set.Features[0].Attributes["種別"]);
        Assert.Equal(GeometryKind.Polygon, set.Features[1].Geometry.Kind);
    }

    [Fact]
    public void Gpx_reads_waypoints_and_tracks()
    {
        // The GPX sample has one waypoint with ele and name, and one track with a single two-point
        // segment.
        var set = GeoFileIO.Read(U("""<?xml version="1.0"?><gpx version="1.1" xmlns="http://www.topografix.com/GPX/1/1"><wpt lat="36.70" lon="137.21"><ele>12</ele><name>富山</name></wpt><trk><name>T</name><trkseg><trkpt lat="36.7" lon="137.2"/><trkpt lat="36.71" lon="137.22"/></trkseg></trk></gpx>"""), GeoFileFormat.Gpx);
        Assert.Equal(("富山", 36.70, 137.21), (set.Features[0].Name, First(set).Lat, First(set).Lon));
        // A track may be read either as a line or as a multi-line, so both kinds are accepted as
        // long as there are two vertices.
        Assert.Contains(set.Features, f => f.Geometry.Kind is GeometryKind.Line or GeometryKind.MultiLine && f.VertexCount == 2);
    }

    [Fact]
    public void LandXml_reads_cgpoints_in_the_declared_zone()
    {
        // The CoordinateSystem element carries EPSG 6677, which must be resolved to JGD2011 zone
        // 9. K2 has no height value.
        var set = GeoFileIO.Read(U("""<?xml version="1.0" encoding="UTF-8"?><LandXML xmlns="http://www.landxml.org/schema/LandXML-1.2" version="1.2"><CoordinateSystem name="JGD2011 / Japan Plane Rectangular CS IX" epsgCode="6677"/><CgPoints><CgPoint name="K1">-35000.100 -5000.200 12.300</CgPoint><CgPoint name="K2">-35010.000 -5010.000</CgPoint></CgPoints></LandXML>"""), GeoFileFormat.Landxml);
        Assert.Equal(new CoordRef(Datum.Jgd2011, Zone.Jp(9)), set.SourceCRS);
        // CgPoint text lists north, east and height in that order, and these are expected in X, Y
        // and Height.
        Assert.Equal(("K1", -35000.1, -5000.2, 12.3), (set.Features[0].Name, First(set).X, First(set).Y, First(set).Height));
        Assert.Equal(2, set.Features.Count);
    }

    [Theory]
    [InlineData(true, -35000.5, -5000.25)]
    [InlineData(false, -5000.25, -35000.5)]
    public void Dxf_reads_points_with_the_x_axis_setting(bool xNorth, double north, double east)
    {
        // DxfXAxisNorth is static, so it is set right before each read. With true, the group 10
        // value is expected in X; with false, the 10 and 20 values swap.
        FormatSettings.DxfXAxisNorth = xNorth;
        // This is a minimal DXF: one POINT on layer KIJUN with group codes 10, 20 and 30 for its
        // coordinates.
        var set = GeoFileIO.Read(U("0\nSECTION\n2\nENTITIES\n0\nPOINT\n8\nKIJUN\n10\n-35000.5\n20\n-5000.25\n30\n7.5\n0\nENDSEC\n0\nEOF\n"), GeoFileFormat.Dxf);
        Assert.Equal((north, east, 7.5), (First(set).X, First(set).Y, First(set).Height));
        Assert.Equal("KIJUN", set.Features[0].Layer);
    }

    [Fact]
    public void WorldFile_reads_origin_and_pixel_vectors()
    {
        // The world file lines are the x pixel size, two rotation terms, the y pixel size, then
        // the easting and northing of the reference pixel.
        var set = GeoFileIO.Read(U("0.5\n0\n0\n-0.5\n-5000.25\n-35000.25\n"), GeoFileFormat.Worldfile);
        // 射影座標は X＝北・Y＝東に入れ替えて持つ。
        Assert.Equal((-35000.25, -5000.25), (First(set).X, First(set).Y));
        // The second feature keeps the north value and lies 500 further east, which at 0.5 per
        // pixel corresponds to 1000 pixels along a row.
        var step = set.Features[1].Geometry.Points[0];
        Assert.Equal((-35000.25, -4500.25), (step.X, step.Y));
    }

    [Fact]
    public void Fgd_reads_control_points_with_altitude()
    {
        // With this static setting null, only the control point is expected as a feature; the BldL
        // line in the sample is not among the results.
        FormatSettings.FgdSelectedTypes = null;
        var set = GeoFileIO.Read(U("""<?xml version="1.0" encoding="UTF-8"?><Dataset xmlns:gml="http://www.opengis.net/gml/3.2" xmlns="http://fgd.gsi.go.jp/spec/2008/FGD_GMLSchema"><GCP gml:id="K1"><pos><gml:Point gml:id="p1" srsName="fguuid:jgd2011.bl"><gml:pos>35.681236 139.767125</gml:pos></gml:Point></pos><gcpCode>TR1</gcpCode><alti>3.5</alti></GCP><BldL gml:id="L1"><loc><gml:Curve gml:id="c1"><gml:segments><gml:LineStringSegment><gml:posList>35 139 35.1 139.1</gml:posList></gml:LineStringSegment></gml:segments></gml:Curve></loc></BldL></Dataset>"""), GeoFileFormat.Fgd);
        var f = Assert.Single(set.Features);
        // The gcpCode becomes the name and alti the height. gml:pos is read in latitude, longitude
        // order.
        Assert.Equal(("TR1", 35.681236, 139.767125, 3.5), (f.Name, First(set).Lat, First(set).Lon, First(set).Height));
    }

    [Fact]
    public void ChizuXml_builds_parcels_from_referenced_geometry()
    {
        // Chizu XML parcels are assembled by reference. Points P1 to P3 are used by curve C1,
        // which closes back at P1. Surface S1's ring uses C1. The 筆界点 and 筆 records then point at
        // P1 and S1.
        var set = GeoFileIO.Read(U("""
            <?xml version="1.0" encoding="UTF-8"?>
            <地図 xmlns="http://www.moj.go.jp/MINJI/tizuxml" xmlns:zmn="http://www.moj.go.jp/MINJI/tizuzumen">
            <地図名>テスト</地図名><座標系>公共座標9系</座標系><測地系判別>測地系2011</測地系判別>
            <空間属性>
            <zmn:GM_Point id="P1"><zmn:GM_Point.position><zmn:DirectPosition><zmn:X>-35000.1</zmn:X><zmn:Y>-5000.2</zmn:Y></zmn:DirectPosition></zmn:GM_Point.position></zmn:GM_Point>
            <zmn:GM_Point id="P2"><zmn:GM_Point.position><zmn:DirectPosition><zmn:X>-35010</zmn:X><zmn:Y>-5000.2</zmn:Y></zmn:DirectPosition></zmn:GM_Point.position></zmn:GM_Point>
            <zmn:GM_Point id="P3"><zmn:GM_Point.position><zmn:DirectPosition><zmn:X>-35010</zmn:X><zmn:Y>-4990</zmn:Y></zmn:DirectPosition></zmn:GM_Point.position></zmn:GM_Point>
            <zmn:GM_Curve id="C1"><zmn:GM_Curve.segment><zmn:GM_LineString><zmn:GM_LineString.controlPoint><zmn:GM_PointArray>
            <zmn:GM_PointArray.column><zmn:GM_Position.indirect><zmn:GM_PointRef.point idref="P1"/></zmn:GM_Position.indirect></zmn:GM_PointArray.column>
            <zmn:GM_PointArray.column><zmn:GM_Position.indirect><zmn:GM_PointRef.point idref="P2"/></zmn:GM_Position.indirect></zmn:GM_PointArray.column>
            <zmn:GM_PointArray.column><zmn:GM_Position.indirect><zmn:GM_PointRef.point idref="P3"/></zmn:GM_Position.indirect></zmn:GM_PointArray.column>
            <zmn:GM_PointArray.column><zmn:GM_Position.indirect><zmn:GM_PointRef.point idref="P1"/></zmn:GM_Position.indirect></zmn:GM_PointArray.column>
            </zmn:GM_PointArray></zmn:GM_LineString.controlPoint></zmn:GM_LineString></zmn:GM_Curve.segment></zmn:GM_Curve>
            <zmn:GM_Surface id="S1"><zmn:GM_Surface.patch><zmn:GM_Polygon><zmn:GM_Polygon.boundary><zmn:GM_SurfaceBoundary><zmn:GM_SurfaceBoundary.exterior><zmn:GM_Ring><zmn:GM_CompositeCurve.generator idref="C1"/></zmn:GM_Ring></zmn:GM_SurfaceBoundary.exterior></zmn:GM_SurfaceBoundary></zmn:GM_Polygon.boundary></zmn:GM_Polygon></zmn:GM_Surface.patch></zmn:GM_Surface>
            </空間属性>
            <主題属性>
            <筆界点 id="H1"><点番号>K1</点番号><形状><GM_Point.idref idref="P1"/></形状></筆界点>
            <筆 id="F1"><大字名>本町</大字名><地番>12</地番><形状><GM_Surface.idref idref="S1"/></形状></筆>
            </主題属性>
            </地図>
            """), GeoFileFormat.ChizuXml);
        // The datum and zone are taken from the 座標系 and 測地系判別 text.
        Assert.Equal(new CoordRef(Datum.Jgd2011, Zone.Jp(9)), set.SourceCRS);
        var point = set.Features.Single(f => f.Layer == "筆界点");
        Assert.Equal(("K1", -35000.1, -5000.2), (point.Name, point.Geometry.Points[0].X, point.Geometry.Points[0].Y));
        var parcel = set.Features.Single(f => f.Layer == "筆");
        // The parcel name joins 大字名 and 地番 with a space.
        Assert.Equal("本町 12", parcel.Name);
        Assert.Equal(GeometryKind.Polygon, parcel.Geometry.Kind);
        Assert.True(parcel.VertexCount >= 3);
        // Assert.Throws matches the exact type, so truncated XML must surface as GeoFileException
        // rather than as a parser exception.
        Assert.Throws<GeoFileException>(() => GeoFileIO.Read(U("<地図><壊れた"), GeoFileFormat.ChizuXml));
    }

    [Fact]
    public void GeoTiff_reads_corner_points_from_tiepoint_and_scale()
    {
        // II*\0 ＋ IFD（幅・高さ・ModelPixelScale・ModelTiepoint・GeoKeyDirectory で EPSG:6677）
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // This writes a little-endian TIFF header: the byte order mark, the magic number 42 and
        // the first IFD offset 8.
        w.Write("II"u8); w.Write((ushort)42); w.Write(8u);
        // Values too large for an entry go after the IFD. That is the 8-byte header, a 2-byte
        // count, five 12-byte entries and a 4-byte next offset, so the data starts at 8 + 2 + 60 +
        // 4 = 74.
        const int n = 5, dataAt = 8 + 2 + n * 12 + 4;
        w.Write((ushort)n);
        // Each IFD entry is the tag id, field type, count and a 4-byte value or offset.
        void Tag(ushort id, ushort type, uint count, uint value) { w.Write(id); w.Write(type); w.Write(count); w.Write(value); }
        // Image width 11 and height 21, both stored as SHORT (type 3).
        Tag(0x100, 3, 1, 11); Tag(0x101, 3, 1, 21);
        // ModelPixelScale holds 3 doubles at dataAt, ModelTiepoint 6 doubles at dataAt + 24 and
        // GeoKeyDirectory 8 shorts at dataAt + 72. Type 12 is DOUBLE, and 72 = 24 + 6 × 8.
        Tag(0x830E, 12, 3, dataAt); Tag(0x8482, 12, 6, dataAt + 24); Tag(0x87AF, 3, 8, dataAt + 72);
        // A next-IFD offset of zero ends the chain.
        w.Write(0u);
        // The pixel scale is 2, 2, 0. The tiepoint maps raster (0, 0, 0) to model (-5000, -35000,
        // 0), given as easting then northing.
        foreach (var d in new[] { 2.0, 2.0, 0, 0, 0, 0, -5000.0, -35000.0, 0 }) w.Write(d);
        // The GeoKey directory header is version 1, revision 1.0 and one key. The key is 3072
        // (ProjectedCSTypeGeoKey), stored inline with the value 6677.
        foreach (var s in new ushort[] { 1, 1, 0, 1, 3072, 0, 1, 6677 }) w.Write(s);
        var set = GeoFileIO.Read(ms.ToArray(), GeoFileFormat.Geotiff);
        Assert.Equal(new CoordRef(Datum.Jgd2011, Zone.Jp(9)), set.SourceCRS);
        // 画素中心（1 画素 2 m の半分）へ寄せた原点。X＝北・Y＝東。
        Assert.Equal((-35001.0, -4999.0), (First(set).X, First(set).Y));
        Assert.Equal(6, set.Features.Count);
    }

    [Fact]
    public void CityGml_reads_lod0_footprints_as_lat_lon_polygons()
    {
        // This CityGML sample has a lod0RoofEdge multi-surface with one ring. Its posList triples
        // are lat, lon, height, and the ring closes at its first position.
        var set = GeoFileIO.Read(U("""<?xml version="1.0" encoding="UTF-8"?><core:CityModel xmlns:core="http://www.opengis.net/citygml/2.0" xmlns:bldg="http://www.opengis.net/citygml/building/2.0" xmlns:gml="http://www.opengis.net/gml"><core:cityObjectMember><bldg:Building gml:id="bldg_1"><bldg:lod0RoofEdge><gml:MultiSurface><gml:surfaceMember><gml:Polygon><gml:exterior><gml:LinearRing><gml:posList>35.68 139.76 10 35.68 139.77 10 35.69 139.77 10 35.68 139.76 10</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></gml:surfaceMember></gml:MultiSurface></bldg:lod0RoofEdge></bldg:Building></core:cityObjectMember></core:CityModel>"""), GeoFileFormat.Citygml);
        var f = Assert.Single(set.Features);
        Assert.Equal(GeometryKind.Polygon, f.Geometry.Kind);
        Assert.Equal((35.68, 139.76, 10.0), (First(set).Lat, First(set).Lon, First(set).Height));
        // The sample gives no srsName, and JGD2011 geographic is the expected source CRS.
        Assert.Equal(new CoordRef(Datum.Jgd2011), set.SourceCRS);
    }

    [Fact]
    public void Dm_reads_elements_scaled_from_the_sheet_origin()
    {
        // The header holds the sheet origin, and each element code line is followed by its
        // coordinate rows. The expected (-34990, -4980) is (-350000 + 100) / 10 and (-50000 + 200)
        // / 10.
        var set = GeoFileIO.Read(U("DMHEADER            -350000 -50000\n11011\n100 200\n21013\n0 0 10 0\n10 10 0 0\n"), GeoFileFormat.Dm);
        Assert.Equal(2, set.Features.Count);
        Assert.Equal((-34990.0, -4980.0), (First(set).X, First(set).Y));
        // The element 21013 with rows returning to (0, 0) is expected as a polygon, with its layer
        // taken from the first four digits of the code.
        Assert.Equal(GeometryKind.Polygon, set.Features[1].Geometry.Kind);
        Assert.Equal("2101", set.Features[1].Layer);
    }
}
