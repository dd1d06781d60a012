/*
 * Runs the engine's services against the sample data in the build output's Data folder, through
 * the same entry points the program uses. The static constructor sets up the desktop configuration
 * once, before the first test, with a new temporary folder and that Data folder. The conversion
 * tests call EngineService.Initialize and then compare PointConverter.ConvertAll results with
 * known offsets and with each other. The file tests build a FileConversionSession over a one-row
 * CSV and check its output against the single-point conversion. The expected counts and ranges (13
 * events, 11 versions, 300 geoid points) hold only for this sample pack.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using IxbeVo.Converter;
using IxbeVo.Desktop;

namespace Engine.Tests;

/// <summary>同梱の見本パック（出力の Data/）をプログラムと同じ口で開いて使うエンジンの仕事。</summary>
public class EngineTests
{
    /// <summary>
    /// Tokyo Station lies inside the sample meshes, so every datum, height and plane conversion
    /// applies to it.
    /// </summary>
    private static readonly (double Lat, double Lon) Tokyo = (35.681236, 139.767125);
    /// <summary>
    /// Used as a geoid test point: with precision 0, Assert.Equal rounds both values to whole
    /// degrees, so 36.70 becomes 37 and MinLat passes anywhere from 36.5 up to just under 37.5.
    /// </summary>
    private static readonly (double Lat, double Lon) Toyama = (36.70, 137.21);

    /// <summary>
    /// The temporary folder is created on each run and is not removed here.
    /// </summary>
    static EngineTests()
    {
        // プログラムの起動と同じく、出力フォルダの Data/ を同梱データの置き場にする
        IxbeVoDesktop.Configure(Directory.CreateTempSubdirectory("engine-tests-").FullName,
            Path.Combine(AppContext.BaseDirectory, "Data"));
    }

    [Fact]
    public void InitializeOpensEveryDatabaseAndEachPos2JgdVersion()
    {
        // Initialize returns the problems it met, so an empty result means every database opened.
        // The loop then passes each catalogued version's Id and checks that the JGD2024D longitude
        // moved, which shows that version's shift was applied.
        Assert.Empty(EngineService.Initialize());
        foreach (var v in Pos2JgdCatalog.All)
        {
            var rows = PointConverter.ConvertAll(Datum.Jgd2011, Tokyo.Lat, Tokyo.Lon, null, null, out _, v.Id);
            Assert.NotEqual(Tokyo.Lon, rows.Single(r => r.Datum == Datum.Jgd2024D).Longitude);
        }
    }

    [Fact]
    public void TokyoStationConvertsToEveryDatumAndBack()
    {
        EngineService.Initialize();
        // The 9 is passed here and again to FromPlane, so X and Y below are coordinates in that
        // plane system, in metres.
        var rows = PointConverter.ConvertAll(Datum.Jgd2011, Tokyo.Lat, Tokyo.Lon, 10.0, 9, out var note);
        Assert.Equal("", note);
        PointResult Row(Datum d) => rows.Single(r => r.Datum == d);

        // 日本測地系は北に約 −11.6″、東に約 +11.6″ずれる
        var tokyo = Row(Datum.Tokyo);
        // Multiplying by 3600 turns degrees into arc seconds. For example, a shift of −0.00322° is
        // −11.59″, which falls inside −11.8 to −11.4.
        Assert.InRange((tokyo.Latitude - Tokyo.Lat) * 3600, -11.8, -11.4);
        Assert.InRange((tokyo.Longitude - Tokyo.Lon) * 3600, 11.4, 11.8);
        // JGD2024 は経緯度が同じで、ジオイド高はジオイド2024（見本では 2011 より 4 cm 高い）
        var j2024 = Row(Datum.Jgd2024);
        Assert.Equal((Tokyo.Lat, Tokyo.Lon), (j2024.Latitude, j2024.Longitude));
        // With precision 2, the difference is rounded to two decimals and must equal 0.04 m.
        Assert.Equal(0.04, j2024.GeoidHeight!.Value - Row(Datum.Jgd2011).GeoidHeight!.Value, 2);
        var j2011 = Row(Datum.Jgd2011);
        Assert.Equal(-35363.24, j2011.X!.Value, 2);
        Assert.Equal(-5992.92, j2011.Y!.Value, 2);

        // This is a round trip from each datum's result back to JGD2011. Eight decimals of a
        // degree is about a millimetre on the ground.
        foreach (var d in new[] { Datum.Tokyo, Datum.Jgd2024, Datum.Wgs84, Datum.Jgd2000, Datum.Jgd2024D })
        {
            var back = PointConverter.ConvertAll(d, Row(d).Latitude, Row(d).Longitude, null, null, out _)
                .Single(r => r.Datum == Datum.Jgd2011);
            Assert.Equal(Tokyo.Lat, back.Latitude, 8);
            Assert.Equal(Tokyo.Lon, back.Longitude, 8);
        }
        var fromPlane = PointConverter.FromPlane(Datum.Jgd2011, j2011.X.Value, j2011.Y!.Value, 9)!.Value;
        Assert.Equal(Tokyo.Lat, fromPlane.Latitude, 8);
        Assert.Equal(Tokyo.Lon, fromPlane.Longitude, 8);
    }

    [Fact]
    public void PointOutsideTheSampleMeshesIsOutOfRange()
    {
        EngineService.Initialize();
        // Sapporo lies outside the sample's meshes. The Tokyo datum row comes back with the input
        // latitude and longitude unchanged and no height, and the note explains why.
        var (lat, lon) = (43.0621, 141.3544);   // 札幌（見本のメッシュの外）
        var rows = PointConverter.ConvertAll(Datum.Jgd2011, lat, lon, 10.0, null, out var note);
        Assert.Equal("この地点はジオイド・モデルの範囲外のため、高さは換算しません。", note);
        var tokyo = rows.Single(r => r.Datum == Datum.Tokyo);
        Assert.Equal((lat, lon), (tokyo.Latitude, tokyo.Longitude));
        Assert.Null(tokyo.Height);
        Assert.False(NationalMax.OnLand(lat, lon));
        Assert.True(NationalMax.OnLand(Tokyo.Lat, Tokyo.Lon));
    }

    [Fact]
    public void QuakeLookupListsEventsFindsToyamaShiftAndHoles()
    {
        // AtAll is given Toyama as both arguments and must return exactly one shift, from
        // jgd2024b:1. All four of that shift's mesh corners have values, and its horizontal size
        // is 1–5 cm.
        Assert.Equal(13, QuakeLookup.Events.Count);
        var shift = Assert.Single(QuakeLookup.AtAll(Toyama, Toyama));
        Assert.Equal("jgd2024b:1", shift.Event.Id);
        Assert.Equal(4, shift.Corners);
        Assert.InRange(shift.Horizontal, 0.01, 0.05);

        // 見本の孔（輪島の近くの 2 メッシュ）に 2 隅がかかる点
        var noto = QuakeLookup.Events.Single(e => e.Id == "jgd2024b:1");
        // This point sits where two of the four surrounding corners fall in the sample's hole, so
        // Hole is set and HoleCorners is 2.
        var partial = QuakeLookup.At(noto, 37.395, 136.92)!;
        Assert.NotNull(partial.Hole);
        Assert.Equal(2, partial.HoleCorners);

        var tohoku = QuakeLookup.Max(QuakeLookup.Events.Single(e => e.Id == "jgd2011:7"))!;
        Assert.InRange(tohoku.Horizontal, 1.0, 5.0);
    }

    [Fact]
    public void NationalMaxReportsVersionsAndMaxima()
    {
        var versions = NationalMax.Versions();
        Assert.Equal(11, versions.Count);
        Assert.Equal(5, versions.Count(v => v.Id == "jgd2024d"));
        // The jgd2024d version's Section must match the default Pos2Jgd database file name without
        // its extension.
        Assert.Equal(Path.GetFileNameWithoutExtension(Pos2JgdCatalog.Default.DbFileName), NationalMax.VersionOf("jgd2024d")!.Section);
        Assert.Equal("ITRF2020", NationalMax.VersionOf("jgd2024d")!.Details["positioningDatum"]);

        var geoid = NationalMax.Geoid()!;
        Assert.Equal(300, geoid.Points);
        Assert.InRange(geoid.MaxDiff, 0.05, 0.1);
        Assert.InRange(geoid.MinDiff, -0.15, -0.05);
        Assert.Equal(Toyama.Lat, geoid.MinLat, 0);

        // 見本の今期補正は東京の近くで南東向き（北が負・東が正）
        var current = NationalMax.Current("jgd2024c")!;
        Assert.True(current.North < 0 && current.East > 0);
        Assert.InRange(current.Azimuth, 90, 180);
    }

    /// <summary>JGD2011 の緯度経度の CSV を読み、座標系を追加情報に入れたセッション（反映 ApplyDraft は呼び手）。出力は CSV の隣へ</summary>
    private static FileConversionSession LoadGeographicCsv(string text)
    {
        // A fresh temporary folder holds both the CSV and the output. Draft changes such as
        // HeightDatum must be made before the caller's ApplyDraft, as the height test does.
        var dir = Directory.CreateTempSubdirectory("engine-conv-").FullName;
        var csv = Path.Combine(dir, "pts.csv");
        File.WriteAllText(csv, text);
        var session = new FileConversionSession(new IxbeVoTransformer(), null);
        session.LoadFile(csv);
        session.Draft.Datum = "JGD2011";
        session.Draft.System = "geographic";
        session.OutputFolderPath = dir;
        return session;
    }

    [Fact]
    public void CsvConvertsToGeoJsonThroughTheSession()
    {
        var session = LoadGeographicCsv("name,lat,lon\n東京駅,35.681236,139.767125\n");
        session.ApplyDraft();
        session.SelectedRef = new CoordRef(Datum.Tokyo, Zone.Geographic);
        session.OutputFormat = GeoFileFormat.Geojson;

        // ConvertFile reports failure by returning false, and ErrorMessage then serves as the
        // assertion message.
        Assert.True(session.ConvertFile(), session.ErrorMessage);
        var json = JsonNode.Parse(File.ReadAllText(session.OutputFilePath!))!;
        var props = json["features"]![0]!["properties"]!;
        // The GeoJSON property holds the coordinates as "lat, lon" text, which is split and parsed
        // with the invariant culture.
        var tokyo = props["東京測地系"]!.GetValue<string>().Split(", ").Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        var expected = PointConverter.ConvertAll(Datum.Jgd2011, Tokyo.Lat, Tokyo.Lon, null, null, out _).Single(r => r.Datum == Datum.Tokyo);
        Assert.Equal(expected.Latitude, tokyo[0], 8);
        Assert.Equal(expected.Longitude, tokyo[1], 8);
    }

    // ファイル変換の高さ（T.P. の標高を読んで各系の楕円体高・標高へ）が一点の換算と合うこと
    [Fact]
    public void CsvOrthometricHeightMatchesPointConverterInEveryDatum()
    {
        var session = LoadGeographicCsv("name,lat,lon,h\n東京駅,35.681236,139.767125,10.0\n");
        session.Draft.HeightDatum = "TP";
        session.ApplyDraft();
        session.HeightColumn = "h";
        session.SelectedRef = new CoordRef(Datum.Jgd2011);
        session.AdditionalSystems = [new CoordRef(Datum.Tokyo), new CoordRef(Datum.Jgd2024)];
        session.OutputFormat = GeoFileFormat.Csv;

        Assert.True(session.ConvertFile(), session.ErrorMessage);
        // There are three results: the selected JGD2011 first, then the two additional systems in
        // the order given.
        var results = session.LastResultSet!.Features[0].Geometry.Points[0].Results;
        Assert.Equal(3, results.Count);
        var rows = PointConverter.ConvertAll(Datum.Jgd2011, 35.681236, 139.767125, 10.0, null, out _);
        foreach (var value in results)
        {
            var row = rows.Single(r => r.Datum == value.Ref.Datum);
            // 一点の換算の高さは標高（旧日本測地系だけは Bessel の楕円体高）
            double ellipsoidal = row.Datum == Datum.Tokyo ? row.Height!.Value : row.Height!.Value + row.GeoidHeight!.Value;
            Assert.Equal(ellipsoidal, value.EllipsoidalHeight!.Value, 4);
            Assert.Equal(ellipsoidal - row.GeoidHeight!.Value, value.OrthometricHeight!.Value, 4);
        }
        // The T.P. height read from column h comes back unchanged as the JGD2011 orthometric
        // height.
        Assert.Equal(10.0, results[0].OrthometricHeight!.Value, 4);
    }
}
