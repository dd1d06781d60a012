/*
 * Writes a converted result set to each writable format and reads it back through GeoFileIO. It
 * then checks the first vertex, the height the format keeps and that the polygon returns with at
 * least three distinct vertices. Result builds features whose converted values repeat the inputs,
 * so any difference seen on reading comes from the write and read pair. Further cases patch a
 * shapefile .dbf inside its zip, rebuild a world file, compare the CSV Append and Direct modes,
 * check the CCQ report, and confirm that read-only formats throw.
 */
using System.Text;
using GeoConverterJP.Formats;

namespace Formats.Tests;

// FormatSettings.DxfXAxisNorth は静的なので、DXF を読む試験どうしは同時に走らせない
/// <summary>書ける形式は、変換結果を書いて読み直し、座標・高さ・面が戻ることを確かめる。</summary>
[Collection(nameof(FormatSettings))]
public class WriteTests
{
    static readonly CoordRef Zone9 = new(Datum.Jgd2011, Zone.Jp(9));
    static readonly CoordRef Geo = new(Datum.Jgd2011);

    /// <summary>点 2 つと三角形の面 1 つ。変換結果は入力と同じ値（楕円体高 50・ジオイド高 40＝標高 10）。</summary>
    static ConversionResultSet Result(CoordRef outRef, List<GeoFeatureRecord>? sources = null)
    {
        // Maps a source point to a converted point with one result in outRef. A missing Lat or Lon
        // falls back to 35.68 or 139.76. The zone number is 9 only when outRef is projected, and 0
        // otherwise.
        ConvertedPoint V(GeoPointRecord p)
        {
            double lat = p.Lat ?? 35.68, lon = p.Lon ?? 139.76;
            return new ConvertedPoint(p)
            {
                Wgs84Lat = lat, Wgs84Lon = lon, Wgs84Height = 50, Wgs84GeoidHeight = 40,
                Results = [new CoordinateValue { Latitude = lat, Longitude = lon, X = p.X, Y = p.Y, EllipsoidalHeight = 50, GeoidHeight = 40, Ref = outRef, ZoneNumber = outRef.Zone.IsProjected ? 9 : 0 }],
                Ccq = Ccq.Zero.AddStep(4),
            };
        }
        // Point i is offset by i/100 degrees and i × 10 metres, so A (i = 0) is at (-35000.5,
        // -5000.25) and B (i = 1) is at (-34990.5, -4990.25).
        GeoPointRecord P(string name, double i) => new() { Name = name, Lat = 35.68 + i / 100, Lon = 139.76 + i / 100, X = -35000.5 + i * 10, Y = -5000.25 + i * 10 };
        // The ring repeats P("", 2) to close. Vertices 2, 3 and 4 would be collinear, so the third
        // one is moved to X -34950.5 and Lat 35.75 to give the triangle an area.
        sources ??= [new(P("A", 0)), new(P("B", 1)),
            new(Geometry<GeoPointRecord>.Polygon([P("", 2), P("", 3), P("", 4) with { X = -34950.5, Lat = 35.75 }, P("", 2)]), "面1")];
        var rs = new ConversionResultSet { InputRef = outRef, OutputRefs = [outRef] };
        foreach (var s in sources)
            rs.Features.Add(new ConvertedFeature(s, s.Geometry.Map(V)) { Ccq = Ccq.Zero.AddStep(4) });
        return rs;
    }

    [Theory]
    [InlineData(GeoFileFormat.Csv, false)]
    [InlineData(GeoFileFormat.Sima, true)]
    [InlineData(GeoFileFormat.Kml, false)]
    [InlineData(GeoFileFormat.Kmz, false)]
    [InlineData(GeoFileFormat.Geojson, false)]
    [InlineData(GeoFileFormat.Gpx, false)]
    [InlineData(GeoFileFormat.Gfs, true)]
    [InlineData(GeoFileFormat.Shapefile, true)]
    [InlineData(GeoFileFormat.Landxml, true)]
    [InlineData(GeoFileFormat.Dxf, true)]
    [InlineData(GeoFileFormat.Las, true)]
    public void Written_file_reads_back(GeoFileFormat format, bool projected)
    {
        // Projected formats use zone 9 as both the input and output CRS; the others use JGD2011
        // geographic.
        var rs = Result(projected ? Zone9 : Geo);
        byte[] bytes = GeoFileIO.Write(rs, format, new FileWriteOptions { OutputFileName = "out." + format.FileExtension() });
        // Set before reading so the DXF reader returns group 10 as X north, the axis the projected
        // assertion expects.
        FormatSettings.DxfXAxisNorth = true;
        var set = GeoFileIO.Read(bytes, format);
        if (format == GeoFileFormat.Csv)
        {
            // CSV は生の行を読み、自動判定した列から座標を取り出す。
            var (lat, lon, h, _) = CsvParser.AutoDetectColumns(set.Headers);
            set = new GeoFeatureSet(CsvFormat.ResolveCoordinates(set.Headers, set.Points, lat, lon, h, "", Geo, "DD").Points);
        }

        // The first vertex read is expected to be point A, so readers must keep feature order.
        var a = set.Features.SelectMany(f => f.Geometry.AllVertices).First();
        // The tolerance is 1e-3 on plane coordinates and 1e-7 degrees on latitude and longitude.
        if (projected)
            Assert.Equal((-35000.5, -5000.25), (a.X!.Value, a.Y!.Value), new Near(1e-3));
        else
            Assert.Equal((35.68, 139.76), (a.Lat!.Value, a.Lon!.Value), new Near(1e-7));
        // 高さ: CSV・GeoJSON は楕円体高、ほかは標高（GPX・KML は WGS84 の高さの規則どおり）。
        if (format is not (GeoFileFormat.Csv or GeoFileFormat.Shapefile))
            Assert.Equal(format == GeoFileFormat.Geojson ? 50 : 10, a.Height!.Value, 3);
        // GPX に面は無いので、面は閉じた航跡（線）として書く。
        if (format.WritesLinesAndPolygons())
            Assert.Contains(set.Features, f => f.Geometry.Kind == (format == GeoFileFormat.Gpx ? GeometryKind.Line : GeometryKind.Polygon) && f.Geometry.AllVertices.Select(p => (p.X, p.Y, p.Lat, p.Lon)).Distinct().Count() >= 3);
    }

    [Fact]
    public void Shapefile_rows_after_a_deleted_dbf_row_stay_with_their_shapes()
    {
        // Shapefile output is a zip; its entries are unpacked, patched and zipped again.
        var zip = GeoFileIO.Write(Result(Zone9), GeoFileFormat.Shapefile, new FileWriteOptions { OutputFileName = "out.zip" });
        // 点の .dbf の 1 行目（A）に削除印を付ける
        var entries = MiniZip.Unzip(zip).Select(e => (e.Name, e.Data)).ToList();
        var dbf = entries.First(e => e.Name.EndsWith("point.dbf")).Data;
        // Bytes 8 and 9 of a dBASE header hold its little-endian length, which is where the first
        // record starts. A record's first byte is its deletion flag, so writing '*' there marks
        // row A as deleted.
        dbf[dbf[8] | dbf[9] << 8] = (byte)'*';
        var set = GeoFileIO.Read(MiniZip.Zip(entries), GeoFileFormat.Shapefile);
        // B must still pair with its own shape at X -34990.5, so the deleted row may not shift
        // later rows onto earlier shapes.
        Assert.Contains(set.Features, f => f.Name == "B" && f.Geometry.Points[0].X == -34990.5);
    }

    [Fact]
    public void WorldFile_is_rebuilt_from_converted_reference_points()
    {
        var read = GeoFileIO.Read(Encoding.ASCII.GetBytes("0.5\n0\n0\n-0.5\n-5000.25\n-35000.25\n"), GeoFileFormat.Worldfile);
        // The reference points read from the world file go through Result as source features and
        // are written again, so the rebuilt file must give the same points.
        var back = GeoFileIO.Read(GeoFileIO.Write(Result(Zone9, read.Features), GeoFileFormat.Worldfile, new FileWriteOptions()), GeoFileFormat.Worldfile);
        Assert.Equal(read.Features.Select(f => (f.Geometry.Points[0].X, f.Geometry.Points[0].Y)), back.Features.Select(f => (f.Geometry.Points[0].X, f.Geometry.Points[0].Y)));
    }

    [Theory]
    [InlineData(CsvWriteMode.Append, "P1,-35000.1,-5000.2,1.5,-35000.500,-5000.250,50.000")]
    [InlineData(CsvWriteMode.Direct, "P1,-35000.500,-5000.250,50.000")]
    public void Csv_append_adds_columns_and_direct_rewrites_the_mapped_ones(CsvWriteMode mode, string expectedStart)
    {
        // SourceFields holds the original row, and column indexes 1, 2 and 3 mark X, Y and H as
        // the mapped columns.
        var src = new GeoPointRecord { Name = "P1", X = -35000.5, Y = -5000.25, SourceFields = ["P1", "-35000.1", "-5000.2", "1.5"] };
        var rs = Result(Zone9, [new GeoFeatureRecord(src)]);
        rs.SourceHeaders = ["点名", "X", "Y", "H"];
        var text = Encoding.UTF8.GetString(GeoFileIO.Write(rs, GeoFileFormat.Csv, new FileWriteOptions { CsvMode = mode, LatColumnIndex = 1, LonColumnIndex = 2, HeightColumnIndex = 3 }));
        Assert.StartsWith(expectedStart, text.Split('\n')[1]);
    }

    [Fact]
    public void Ccq_report_lists_each_point_and_the_total()
    {
        var rs = Result(Zone9);
        // The total is the sum of the per-feature CCQ values with AddStep(2) applied, and the last
        // line is expected to show it as 14/16 with the status 注意.
        rs.TotalCcq = rs.Features.Aggregate(Ccq.Zero, (c, f) => c + f.Ccq).AddStep(2);
        var lines = Encoding.UTF8.GetString(CsvFormat.WriteCcqReport(rs, new FileWriteOptions())).Split('\n');
        Assert.Contains(lines, l => l.StartsWith("A,") && l.EndsWith(",4/4,正常"));
        Assert.StartsWith("合計,,,14/16,注意", lines[^1]);
    }

    [Fact]
    public void Read_only_formats_refuse_to_write()
    {
        // Each of these formats can be read, but writing it must throw GeoFileException.
        foreach (var f in new[] { GeoFileFormat.Fgd, GeoFileFormat.ChizuXml, GeoFileFormat.Geotiff, GeoFileFormat.Citygml, GeoFileFormat.Dm })
            Assert.Throws<GeoFileException>(() => GeoFileIO.Write(Result(Zone9), f, new FileWriteOptions()));
    }

    /// <summary>
    /// Compares tuples with an absolute tolerance on each component. GetHashCode returns a
    /// constant, so hashing can never separate two values that compare equal within the tolerance.
    /// </summary>
    sealed class Near(double tol) : IEqualityComparer<(double, double)>
    {
        public bool Equals((double, double) x, (double, double) y) => Math.Abs(x.Item1 - y.Item1) <= tol && Math.Abs(x.Item2 - y.Item2) <= tol;
        public int GetHashCode((double, double) obj) => 0;
    }
}
