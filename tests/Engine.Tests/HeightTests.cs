using GeoConverterJP.Engine;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using IxbeVo.Desktop;

namespace Engine.Tests;

/// <summary>ファイル変換の高さ（T.P. の標高を読んで各系の楕円体高・標高へ）が一点の換算と合うこと。</summary>
public class HeightTests
{
    static HeightTests()
    {
        IxbeVoDesktop.Configure(Directory.CreateTempSubdirectory("engine-tests-").FullName,
            Path.Combine(AppContext.BaseDirectory, "Data"));
    }

    [Fact]
    public void CsvOrthometricHeightMatchesPointConverterInEveryDatum()
    {
        EngineService.Initialize();
        var dir = Directory.CreateTempSubdirectory("engine-height-").FullName;
        var csv = Path.Combine(dir, "pts.csv");
        File.WriteAllText(csv, "name,lat,lon,h\n東京駅,35.681236,139.767125,10.0\n");
        var session = new FileConversionSession(new IxbeVoTransformer(), null);
        session.LoadFile(csv);
        session.Draft.Datum = "JGD2011";
        session.Draft.System = "geographic";
        session.Draft.HeightDatum = "TP";
        session.ApplyDraft();
        session.HeightColumn = "h";
        session.SelectedRef = new CoordRef(Datum.Jgd2011);
        session.AdditionalSystems = [new CoordRef(Datum.Tokyo), new CoordRef(Datum.Jgd2024)];
        session.OutputFormat = GeoFileFormat.Csv;
        session.OutputFolderPath = dir;

        Assert.True(session.ConvertFile(), session.ErrorMessage);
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
        Assert.Equal(10.0, results[0].OrthometricHeight!.Value, 4);
    }
}
