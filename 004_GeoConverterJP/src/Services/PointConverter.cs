/*
 * Converts one point from a chosen datum to every listed datum by way of WGS84. ConvertAll first
 * finds the geoid height for any height given, then sends the source through ToWgs84, and for each
 * entry of Options sends it back out through FromWgs84. It then optionally projects the result to
 * plane rectangular coordinates and decides whether that row's heights can be shown. The value
 * None (-9999) marks a missing height or geoid height on every path, and the rows follow the order
 * of Options.
 */
using IxbeVo.Converter;
using IxbeVo.Desktop;
using IxbeVo.Logging;
using GeoConverterJP.Formats;

namespace GeoConverterJP.Services;

/// <summary>座標系と画面に出す表示ラベルの組。</summary>
public sealed record DatumOption(Datum Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>一つの座標系での換算結果（平面直角・高さが無いときは null）。</summary>
public sealed record PointResult(
    Datum Datum, double Latitude, double Longitude,
    double? X, double? Y, double? Height, double? GeoidHeight);

/// <summary>座標の換算経路（旧 app.js の ToWgs84／FromWgs84／TokyoJgd2000 に相当）。
/// 経路の分岐はすべてここに集約する——要素画面から呼ぶのは ConvertAll だけ。</summary>
public static class PointConverter
{
    /// <summary>
    /// Marker for an absent height or geoid height passed to the converters; IsHeight treats it,
    /// and any non-finite value, as missing.
    /// </summary>
    private const double None = -9999d;

    /// <summary>この座標系が使えるか。SemiDyna を持たないビルドでは jgd2024c／jgd2024bc を使えない。</summary>
    public static bool IsAvailable(Datum d)
    {
        // Returns false only for Jgd2024C and Jgd2024BC when SemiDyna is off; every other datum is
        // available.
        if (!IxbeVoDesktop.Capabilities.SemiDyna
            && d is Datum.Jgd2024C or Datum.Jgd2024BC) return false;
        return true;
    }

    /// <summary>画面に出す座標系の一覧。jgd2024c／jgd2024bc は SemiDyna のビルドにだけ出す。</summary>
    public static IReadOnlyList<DatumOption> Options()
    {
        // This order is both the display order and the order of ConvertAll's rows, so a datum left
        // out here, such as the SemiDyna ones, never gets a result row.
        var list = new List<DatumOption>
        {
            new(Datum.Wgs84, "WGS84"),
            new(Datum.Jgd2024, "JGD2024"),
            new(Datum.Jgd2024B, "jgd2024b（地震時の補正）"),
        };
        if (IxbeVoDesktop.Capabilities.SemiDyna)
            list.Add(new(Datum.Jgd2024C, "jgd2024c（セミ・ダイナミック補正）"));
        list.Add(new(Datum.Jgd2024D, "jgd2024d（定常時の補正）"));
        if (IxbeVoDesktop.Capabilities.SemiDyna)
            list.Add(new(Datum.Jgd2024BC, "jgd2024bc（b→c）"));
        list.Add(new(Datum.Jgd2024BD, "jgd2024bd（b→d）"));
        list.Add(new(Datum.Jgd2011, "JGD2011"));
        list.Add(new(Datum.Jgd2000, "JGD2000"));
        list.Add(new(Datum.Tokyo, "旧日本測地系（Tokyo）"));
        return list;
    }

    /// <summary>
    /// JGD2011, JGD2000 and Tokyo sources look up the 2011 geoid model, and every other source
    /// looks up the 2024 model.
    /// </summary>
    public static bool UsesGeoid2011(Datum d) =>
        d is Datum.Jgd2011 or Datum.Jgd2000 or Datum.Tokyo;

    /// <summary>座標系ごとの楕円体（平面直角の換算に効く）。旧日本測地系のみ Bessel、ほかは GRS80。</summary>
    private static Ellipsoid EllipsoidOf(Datum d) =>
        d == Datum.Tokyo ? Ellipsoid.Bessel : Ellipsoid.Grs80;

    /// <summary>平面直角座標を当該系の経緯度へ。</summary>
    public static (double Latitude, double Longitude)? FromPlane(Datum d, double x, double y, int zone) =>
        GaussKrugerProjection.ToGeodetic(x, y, zone, EllipsoidOf(d));

    /// <summary>経緯度を当該系の平面直角へ。</summary>
    public static (double X, double Y)? ToPlane(Datum d, double lat, double lon, int zone) =>
        GaussKrugerProjection.ToPlaneRectangular(lat, lon, zone, EllipsoidOf(d));

    /// <summary>点を一つの系から全系に換算して並べる。
    /// 標高の入力があればジオイド高 N を補って高さも換算する。N が取れないときは
    /// 高さを換算せず、理由を note に入れる。</summary>
    public static IReadOnlyList<PointResult> ConvertAll(
        Datum source, double lat, double lon, double? orthometricHeight, int? zone,
        out string note, string? pos2jgdVersion = null)
    {
        // note stays empty unless a height was given and then could not be converted.
        note = string.Empty;

        // 標高の入力が無い・ジオイド高が取れないときは高さを None（-9999）のまま換算する。
        double h = None, gh = None;
        if (orthometricHeight is { } oh)
        {
            if (!IxbeVoDesktop.Capabilities.Geoid)
            {
                note = "この版はジオイドを含まないため、高さは換算しません。";
            }
            else
            {
                double geoidLat = lat, geoidLon = lon;
                // A Tokyo point is shifted to JGD2000 before the geoid lookup, while other sources
                // are looked up at the coordinates as entered.
                if (source == Datum.Tokyo) (geoidLat, geoidLon) = TokyoJgd2000(lat, lon);
                var g = UsesGeoid2011(source)
                    ? GeoidCorrection.CalculateGeoid2011(geoidLat, geoidLon)
                    : GeoidCorrection.CalculateGeoid2024(geoidLat, geoidLon);
                // h and gh are set together and only on a valid geoid value, so when no height was
                // given, or when the check fails, both stay None.
                if (GeoidCorrection.IsValidGeoid(g)) { h = oh; gh = g; }
                else note = "この地点はジオイド・モデルの範囲外のため、高さは換算しません。";
            }
        }

        // pos2jgdVersion is used on the way in and on the way out, so jgd2024d and jgd2024bd use
        // the same version in both directions.
        var wgs = ToWgs84(source, lat, lon, h, gh, pos2jgdVersion);

        var results = new List<PointResult>();
        foreach (var opt in Options())
        {
            // WGS84 の経緯度は換算済みの値をそのまま使い、高さは JGD2024 経由の値を使う。
            (double lat, double lon, double h, double gh) c = opt.Value == Datum.Wgs84
                ? CoordinateConverter.WGS84ToJGD2024(wgs.Lat, wgs.Lon, wgs.H, wgs.Gh)
                : FromWgs84(opt.Value, wgs.Lat, wgs.Lon, wgs.H, wgs.Gh, pos2jgdVersion);
            double cla = opt.Value == Datum.Wgs84 ? wgs.Lat : c.lat;
            double clo = opt.Value == Datum.Wgs84 ? wgs.Lon : c.lon;

            double? x = null, y = null;
            // Plane coordinates need a zone, a row other than WGS84 and a finite latitude and
            // longitude, and they are kept only when both X and Y come back finite; otherwise they
            // stay null.
            if (zone is { } z && opt.Value != Datum.Wgs84 && double.IsFinite(cla) && double.IsFinite(clo))
            {
                if (ToPlane(opt.Value, cla, clo, z) is { } xy
                    && double.IsFinite(xy.X) && double.IsFinite(xy.Y))
                { x = xy.X; y = xy.Y; }
            }

            // Heights are shown only when an input height was accepted and the target conversion
            // returned both values as real numbers; with no height given, every row gets null
            // heights.
            bool showHeight = h != None && IsHeight(c.h) && IsHeight(c.gh);
            double? outH = showHeight ? c.h : null;
            double? outGh = showHeight ? c.gh : null;
            // 換算先が旧日本測地系なら、JGD2000 経由の楕円体高を Bessel 楕円体の高さに直し、
            // ジオイド高はその差で出す。
            if (showHeight && opt.Value == Datum.Tokyo)
            {
                // The Tokyo row is recomputed through JGD2000, where H + Gh is taken as the GRS80
                // ellipsoidal height. For example, with H=10, Gh=36 and a Bessel value of 40, the
                // row shows 40 and 30. If this recompute gives no usable heights, the values from
                // WGS84ToTokyo are kept.
                var viaJgd2000 = CoordinateConverter.WGS84ToJGD2000(wgs.Lat, wgs.Lon, wgs.H, wgs.Gh);
                if (IsHeight(viaJgd2000.Height) && IsHeight(viaJgd2000.GeoidHeight))
                {
                    double bes = EllipsoidHeight.Grs80ToBessel(
                        viaJgd2000.Lat, viaJgd2000.Lon, viaJgd2000.Height + viaJgd2000.GeoidHeight);
                    outH = bes;
                    outGh = bes - viaJgd2000.Height;
                }
            }
            results.Add(new PointResult(opt.Value, cla, clo, x, y, outH, outGh));
        }
        return results;
    }

    /// <summary>旧日本測地系の経緯度を JGD2000 に直す（ジオイド高の算出点用）。</summary>
    private static (double lat, double lon) TokyoJgd2000(double lat, double lon)
    {
        // Only the horizontal shift is needed, so None goes in for both heights, and Item1 and
        // Item2 are returned as latitude and longitude.
        var r = TokyoJGDCorrection.TokyoToJGD2000(lat, lon, None, None);
        return (r.Item1, r.Item2);
    }

    // -------- 換算の経路（旧 ToWgs84／FromWgs84）----------------------------

    private static bool IsHeight(double v) => double.IsFinite(v) && v != None;

    /// <summary>
    /// Jgd2024C, D, BC and BD reach WGS84 through KonkiToGenki, and every other datum goes through
    /// CoordinateConverter; a datum not listed here throws.
    /// </summary>
    private static (double Lat, double Lon, double H, double Gh) ToWgs84(
        Datum d, double lat, double lon, double h, double gh, string? pos2jgdVersion = null) =>
        d switch
        {
            Datum.Wgs84 => (lat, lon, h, gh),
            Datum.Jgd2024 => CoordinateConverter.JGD2024ToWGS84(lat, lon, h, gh),
            Datum.Jgd2024B => CoordinateConverter.JGD2024BToWGS84(lat, lon, h, gh),
            Datum.Jgd2024C => KonkiToGenki.C(lat, lon, h, gh),
            Datum.Jgd2024D => KonkiToGenki.D(lat, lon, h, gh, pos2jgdVersion),
            Datum.Jgd2024BC => KonkiToGenki.BC(lat, lon, h, gh),
            Datum.Jgd2024BD => KonkiToGenki.BD(lat, lon, h, gh, pos2jgdVersion),
            Datum.Jgd2011 => CoordinateConverter.JGD2011ToWGS84(lat, lon, h, gh),
            Datum.Jgd2000 => CoordinateConverter.JGD2000ToWGS84(lat, lon, h, gh),
            Datum.Tokyo => CoordinateConverter.TokyoToWGS84(lat, lon, h, gh),
            _ => throw new ArgumentOutOfRangeException(nameof(d)),
        };

    /// <summary>
    /// The outward counterpart of ToWgs84, all through CoordinateConverter, where pos2jgdVersion
    /// only matters for the D and BD targets.
    /// </summary>
    private static (double Lat, double Lon, double H, double Gh) FromWgs84(
        Datum d, double lat, double lon, double h, double gh, string? pos2jgdVersion = null) =>
        d switch
        {
            Datum.Wgs84 => (lat, lon, h, gh),
            Datum.Jgd2024 => CoordinateConverter.WGS84ToJGD2024(lat, lon, h, gh),
            Datum.Jgd2024B => CoordinateConverter.WGS84ToJGD2024B(lat, lon, h, gh),
            Datum.Jgd2024C => CoordinateConverter.WGS84ToJGD2024C(lat, lon, h, gh),
            Datum.Jgd2024D => CoordinateConverter.WGS84ToJGD2024D(lat, lon, h, gh, pos2jgdVersion),
            Datum.Jgd2024BC => CoordinateConverter.WGS84ToJGD2024BC(lat, lon, h, gh),
            Datum.Jgd2024BD => CoordinateConverter.WGS84ToJGD2024BD(lat, lon, h, gh, pos2jgdVersion),
            Datum.Jgd2011 => CoordinateConverter.WGS84ToJGD2011(lat, lon, h, gh),
            Datum.Jgd2000 => CoordinateConverter.WGS84ToJGD2000(lat, lon, h, gh),
            Datum.Tokyo => CoordinateConverter.WGS84ToTokyo(lat, lon, h, gh),
            _ => throw new ArgumentOutOfRangeException(nameof(d)),
        };
}
