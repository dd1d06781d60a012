/*
 * Each case calls one static helper directly with literal input and compares a value or tuple, so
 * no file reading is involved. The .acrs cases also round-trip through Encode and check the static
 * LastMixedKeyWarnings after a decode.
 */
using System.Text;
using GeoConverterJP.Formats;

namespace Formats.Tests;

/// <summary>読み込みが拠って立つ規則: 文字コードの判定・度分秒（読みと表示）・列の自動判定・.acrs の読み書き。</summary>
public class RuleTests
{
    /// <summary>
    /// A BOM must be labelled apart from bare UTF-8. 0x87 0x40 is a CP932 extension character, so
    /// it must be labelled CP932 rather than plain Shift-JIS. 0xFF 0xFE is the UTF-16 little-endian
    /// BOM.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, 0xE7, 0x82, 0xB9 }, "点", "UTF-8 (BOM あり)")]
    [InlineData(new byte[] { 0xE7, 0x82, 0xB9 }, "点", "UTF-8")]
    [InlineData(new byte[] { 0x93, 0x5F }, "点", "Shift-JIS")]
    [InlineData(new byte[] { 0x87, 0x40 }, "①", "CP932 (Windows Shift-JIS)")]
    [InlineData(new byte[] { 0xFF, 0xFE, 0xB9, 0x70 }, "点", "UTF-16")]
    public void Text_encoding_is_detected(byte[] data, string text, string label)
    {
        Assert.Equal((text, label), TextEncodings.DecodeData(data));
    }

    /// <summary>
    /// In packed form, "-1394530.25" is -(139° 45′ 30.25″) = -139.758402777, and "13945.5" is 139°
    /// 45.5′. A minute field of 60 or a value of 181 degrees yields null.
    /// </summary>
    [Theory]
    [InlineData("35 40 12.5", 35.670138888)]
    [InlineData("35°40'12.5\"", 35.670138888)]
    [InlineData("-1394530.25", -139.758402777)]
    [InlineData("13945.5", 139.758333333)]
    [InlineData("35.5", 35.5)]
    [InlineData("35 60 00", null)]
    [InlineData("181", null)]
    public void Dms_text_is_parsed_to_degrees(string input, double? expected)
    {
        var v = DmsFormatter.Parse(input);
        if (expected is null) Assert.Null(v);
        else Assert.Equal(expected.Value, v!.Value, 8);
    }

    [Fact]
    public void Dms_display_carries_rounded_seconds_into_minutes()
    {
        // 43.06° is 43°3′36″ exactly. 141.35 held as a double can fall just below 21′, so a
        // rounded 60.000″ has to carry over to 21′0.000″. Negative values show as S and W without
        // a sign.
        Assert.Equal("43°3'36.000\"N, 141°21'0.000\"E", CoordinateFormatter.Format(43.06, 141.35, CoordinateFormat.Dms));
        Assert.Equal("35°40'30.000\"S, 139°45'30.250\"W", CoordinateFormatter.Format(-35.675, -139.7584028, CoordinateFormat.Dms));
    }

    [Theory]
    [InlineData("No,緯度,経度,標高(h)", true, "緯度", "経度", "標高(h)", false)]
    [InlineData("name,lat,lon,ellH", true, "lat", "lon", "ellH", false)]
    [InlineData("No,X,Y,H", true, "X", "Y", "H", true)]
    [InlineData("No,X,Y,H", false, "Y", "X", "H", true)]
    [InlineData("id,northing,easting", true, "northing", "easting", "", false)]
    [InlineData("meshcode,lat,lon", true, "lat", "lon", "", false)]
    public void Coordinate_columns_are_detected_from_headers(string headers, bool xIsNorth, string lat, string lon, string h, bool byXY)
    {
        // With xIsNorth false, the X and Y headers swap roles. A missing height column gives an
        // empty string, the last flag reports detection by X/Y names, and meshcode must not be
        // taken as a coordinate.
        Assert.Equal((lat, lon, h, byXY), CsvParser.AutoDetectColumns(headers.Split(','), xIsNorth));
    }

    [Fact]
    public void Acrs_with_japanese_keys_decodes_and_encodes_back()
    {
        // 系番号 9 with plane_rectangular gives zone 9. 順序 "north,east" sets AxisNorthFirst, 基準 TP
        // gives the Tp height datum, and Shift_JIS resolves to code page 932.
        var sc = CrsSidecarIO.Decode(Encoding.UTF8.GetBytes("""
            {"ファイル":"a.csv","座標参照系":{"測地系":"JGD2011","座標系":"plane_rectangular","系番号":9},
             "軸":{"順序":"north,east","単位":"m"},"高さ":{"基準":"TP","ジオイド":"2011"},
             "文字コード":"Shift_JIS","備考":"テスト"}
            """));
        Assert.Equal(new CoordRef(Datum.Jgd2011, Zone.Jp(9)), sc.CoordRef);
        Assert.True(sc.AxisNorthFirst);
        Assert.Equal(HeightDatum.Tp, sc.HeightDatum);
        Assert.Equal(932, sc.StringEncoding!.CodePage);
        Assert.Equal("テスト", sc.Note);

        // Encoding then decoding must keep the CRS, axis order, height datum, encoding and note.
        var again = CrsSidecarIO.Decode(CrsSidecarIO.Encode(sc));
        Assert.Equal((sc.CoordRef, sc.AxisInfo!.Order, sc.HeightInfo!.Datum, sc.Encoding, sc.Note),
                     (again.CoordRef, again.AxisInfo!.Order, again.HeightInfo!.Datum, again.Encoding, again.Note));
    }

    [Fact]
    public void Acrs_prefers_the_english_key_when_both_are_given()
    {
        // With both datum and 測地系 present, the English JGD2000 wins and exactly one warning is
        // kept in the static LastMixedKeyWarnings.
        var sc = CrsSidecarIO.Decode(Encoding.UTF8.GetBytes("""{"crs":{"datum":"JGD2000","測地系":"JGD2011","system":"geographic"}}"""));
        Assert.Equal(new CoordRef(Datum.Jgd2000), sc.CoordRef);
        Assert.Single(CrsSidecarIO.LastMixedKeyWarnings);
        // A JSON array at the root is not a sidecar object, so decoding it must raise
        // GeoFileException.
        Assert.Throws<GeoFileException>(() => CrsSidecarIO.Decode("[1]"u8.ToArray()));
    }
}
