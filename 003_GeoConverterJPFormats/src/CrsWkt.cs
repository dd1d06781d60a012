/*
 * Converts between a coordinate reference (datum plus zone) and three text forms: EPSG codes,
 * display names and WKT strings. On the writing side, Wkt combines Name, GeogcsWkt and Epsg.
 * Automatic zones need the caller's resolved zone number. On the reading side, CoordRefFromWkt
 * first tries the last EPSG authority code found by EpsgInWkt. If that code is unknown, it falls
 * back to datum names, zone names and projection values read by Parameter. Both directions share
 * DatumNames and ZoneRoman, so a WKT this class writes can be read back to the same reference.
 */
using System.Globalization;

namespace GeoConverterJP.Formats;

/// <summary>
/// 座標系の WKT 表現・座標系名・EPSG コード対応・WKT とサイドカー版を運ぶ展開
/// （<c>CrsWkt.swift</c>）。EPSG 座標系ファイル（第1章 1.4）・座標系定義の読み書き（第2章・第3章）と、
/// WKT を運ぶ形式（GML の srsName・netCDF の spatial_ref）が使う。
/// </summary>
public static class CrsWkt
{
    /// <summary>
    /// Turns the zone kind into the category string and zone number that CrsSidecar.Epsg takes. For
    /// JpAuto and UtmAuto the number comes only from resolvedZone, so leaving it null passes a null
    /// number. Any other kind throws.
    /// </summary>
    public static int? Epsg(CoordRef r, int? resolvedZone = null)
    {
        string kind;
        int? number;
        switch (r.Zone.Kind)
        {
            case ZoneKind.Geographic: (kind, number) = ("geographic", null); break;
            case ZoneKind.Jp: (kind, number) = ("plane_rectangular", r.Zone.Number); break;
            case ZoneKind.JpAuto: (kind, number) = ("plane_rectangular", resolvedZone); break;
            case ZoneKind.Utm: (kind, number) = ("utm", r.Zone.Number); break;
            case ZoneKind.UtmAuto: (kind, number) = ("utm", resolvedZone); break;
            default: throw new ArgumentOutOfRangeException();
        }
        return CrsSidecar.Epsg(r.Datum, kind, number);
    }

    /// <summary>
    /// EPSG コードから座標系を解決する（読み取り側）。書き出し側の 1.5(1) と同じ規則の逆変換：
    /// 4326 世界測地系／6668 JGD2011 地理／4612 JGD2000 地理／4301 東京地理／
    /// 6669..6687 JGD2011 の第Ⅰ系..第ⅩⅨ系（＝コード − 6668）／
    /// 2443..2461 JGD2000 の第Ⅰ系..第ⅩⅨ系（＝コード − 2442）／
    /// 30161..30179 東京の第Ⅰ系..第ⅩⅨ系（＝コード − 30160）／
    /// 6688..6692 JGD2011 UTM 51N..55N・3097..3102 JGD2000 UTM 51N..56N・
    /// 32651..32656 WGS84 UTM 51N..56N。
    /// 未知のコードは null を返す（サイドカーの無い座標系ファイルはここで分かる）。
    /// </summary>
    public static CoordRef? CoordRefFromEpsg(int code) => code switch
    {
        4326 => new CoordRef(Datum.Wgs84, Zone.Geographic),
        6668 => new CoordRef(Datum.Jgd2011, Zone.Geographic),
        4612 => new CoordRef(Datum.Jgd2000, Zone.Geographic),
        4301 => new CoordRef(Datum.Tokyo, Zone.Geographic),
        >= 6669 and <= 6687 => new CoordRef(Datum.Jgd2011, Zone.Jp(code - 6668)),
        >= 2443 and <= 2461 => new CoordRef(Datum.Jgd2000, Zone.Jp(code - 2442)),
        >= 30161 and <= 30179 => new CoordRef(Datum.Tokyo, Zone.Jp(code - 30160)),
        >= 6688 and <= 6692 => new CoordRef(Datum.Jgd2011, Zone.Utm(51 + (code - 6688))),
        >= 3097 and <= 3102 => new CoordRef(Datum.Jgd2000, Zone.Utm(51 + (code - 3097))),
        >= 32651 and <= 32656 => new CoordRef(Datum.Wgs84, Zone.Utm(code - 32600)),
        _ => null,
    };

    /// <summary>
    /// WKT 文字列から EPSG 権威コードを拾う（netCDF の spatial_ref が運ぶ WKT から座標系を引くのに使う）。
    /// 全文の最後の AUTHORITY["EPSG","コード"] を採る（PROJCS が付ける座標系本体の権威コードが最後に来る）。
    /// </summary>
    public static int? EpsgInWkt(string wkt)
    {
        int? found = null;
        int start = 0;
        const string needle = "AUTHORITY[\"EPSG\",\"";
        // Every match is scanned and found is overwritten each time, so the last parsable code
        // wins. Example: a WKT with AUTHORITY codes 6668 and then 6677 returns 6677.
        while (true)
        {
            int r = wkt.IndexOf(needle, start, StringComparison.Ordinal);
            if (r < 0) break;
            int from = r + needle.Length;
            int quote = wkt.IndexOf('"', from);
            // If the closing quote is missing or the value is not a whole number, that match is
            // skipped and the scan carries on.
            if (quote >= 0 && int.TryParse(wkt.AsSpan(from, quote - from),
                                           NumberStyles.AllowLeadingSign,
                                           CultureInfo.InvariantCulture, out int code))
                found = code;
            // The next search starts past the current match, so the loop always moves forward and
            // ends.
            start = from;
        }
        return found;
    }

    /// <summary>WKT に書く GEOGCS（DATUM）の名称 — 書き出し側（WriterNetCdf の spatial_ref）と逆の読み取り側が共有する</summary>
    public static (string Geogcs, string Datum) DatumNames(Datum datum) => datum switch
    {
        Datum.Wgs84 => ("WGS 84", "WGS_1984"),
        Datum.Tokyo => ("Tokyo", "Tokyo"),
        Datum.Jgd2000 => ("JGD2000", "Japanese_Geodetic_Datum_2000"),
        Datum.Jgd2011 => ("JGD2011", "Japanese_Geodetic_Datum_2011"),
        Datum.Jgd2024 => ("JGD2024", "Japanese_Geodetic_Datum_2024"),
        _ => ($"JGD2024 ({datum.DisplayName()})", "Japanese_Geodetic_Datum_2024"),
    };

    /// <summary>平面直角座標系番号のローマ数字（1〜19）— 書き出し側の座標系名と同じ表記</summary>
    private static readonly string[] Romans =
        { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X",
          "XI", "XII", "XIII", "XIV", "XV", "XVI", "XVII", "XVIII", "XIX" };

    /// <summary>
    /// Numbers outside 1..19 are written as plain digits: 14 gives "XIV", but 20 gives "20".
    /// </summary>
    public static string ZoneRoman(int n) =>
        n >= 1 && n <= 19 ? Romans[n - 1] : n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the name from the datum's GEOGCS name, writing "auto" while an automatic zone is
    /// unresolved. Example: JGD2011 with JpAuto and resolvedZone 9 gives "JGD2011 / Japan Plane
    /// Rectangular CS IX". CoordRefFromWkt reads this form back.
    /// </summary>
    public static string Name(CoordRef r, int? resolvedZone = null)
    {
        var (geogcs, _) = DatumNames(r.Datum);
        return r.Zone.Kind switch
        {
            ZoneKind.Geographic => geogcs,
            ZoneKind.Jp => $"{geogcs} / Japan Plane Rectangular CS {ZoneRoman(r.Zone.Number)}",
            ZoneKind.JpAuto => $"{geogcs} / Japan Plane Rectangular CS {(resolvedZone is int n ? ZoneRoman(n) : "auto")}",
            ZoneKind.Utm => $"{geogcs} / UTM zone {r.Zone.Number.ToString(CultureInfo.InvariantCulture)}N",
            ZoneKind.UtmAuto => $"{geogcs} / UTM zone {(resolvedZone is int n ? n.ToString(CultureInfo.InvariantCulture) : "auto")}N",
            _ => throw new ArgumentOutOfRangeException(),
        };
    }

    /// <summary>
    /// Tokyo gets the Bessel 1841 spheroid with its own TOWGS84 shift. WGS 84 gets no TOWGS84.
    /// Every other datum gets GRS 1980 with a zero TOWGS84 shift. The optional authority is added
    /// as the last element before the closing bracket.
    /// </summary>
    private static string GeogcsWkt(Datum datum, int? authority)
    {
        var (geogcs, datumName) = DatumNames(datum);
        string spheroid;
        string towgs = "";
        if (datum == Datum.Tokyo)
        {
            spheroid = "SPHEROID[\"Bessel 1841\",6377397.155,299.1528128,AUTHORITY[\"EPSG\",\"7004\"]]";
            towgs = ",TOWGS84[-146.414,507.337,680.507,0,0,0,0]";
        }
        else if (datum == Datum.Wgs84)
        {
            spheroid = "SPHEROID[\"WGS 84\",6378137,298.257223563,AUTHORITY[\"EPSG\",\"7030\"]]";
        }
        else
        {
            spheroid = "SPHEROID[\"GRS 1980\",6378137,298.257222101,AUTHORITY[\"EPSG\",\"7019\"]]";
            towgs = ",TOWGS84[0,0,0,0,0,0,0]";
        }
        string s = $"GEOGCS[\"{geogcs}\",DATUM[\"{datumName}\",{spheroid}{towgs}],";
        s += "PRIMEM[\"Greenwich\",0,AUTHORITY[\"EPSG\",\"8901\"]],";
        s += "UNIT[\"degree\",0.0174532925199433,AUTHORITY[\"EPSG\",\"9122\"]]";
        if (authority is int a)
            s += $",AUTHORITY[\"EPSG\",\"{a.ToString(CultureInfo.InvariantCulture)}\"]";
        s += "]";
        return s;
    }

    /// <summary>WKT の数値を Swift と同じ書式にする（F12 → 末尾の 0 と . を削る）</summary>
    private static string Fmt(double v)
    {
        // Writes twelve fixed decimals, then trims trailing zeros and a bare point. Example: 138.5
        // becomes "138.500000000000" and then "138.5"; 33 ends as "33".
        string s = v.ToString("F12", CultureInfo.InvariantCulture);
        while (s.EndsWith('0')) s = s[..^1];
        if (s.EndsWith('.')) s = s[..^1];
        return s;
    }

    /// <summary>raster の spatial_ref 値 — GDAL/rasterio が inverse_flattening と TOWGS84 から 7 パラメータ
    /// 変換を組み立てられるよう、楕円体と母数を明記する</summary>
    public static string? Wkt(CoordRef r, int? resolvedZone = null)
    {
        // The GEOGCS clause always carries the datum's geographic code. epsgProj is the projected
        // code for the requested zone and goes only on the PROJCS.
        int? epsg = CrsSidecar.Epsg(r.Datum, "geographic", null);
        string geogcsWkt = GeogcsWkt(r.Datum, epsg);
        int? epsgProj = Epsg(r, resolvedZone);
        switch (r.Zone.Kind)
        {
            case ZoneKind.Geographic:
                return geogcsWkt;
            case ZoneKind.Jp:
            case ZoneKind.JpAuto:
            {
                // FixedNumber takes precedence over resolvedZone. If neither gives a zone with a
                // known origin, null is returned instead of WKT.
                int? fixedZ = r.Zone.FixedNumber ?? resolvedZone;
                if (fixedZ is not int z || !GaussKrugerProjection.Origins.TryGetValue(z, out var origin)) return null;
                // Passing z to Name puts the numeral in the name instead of "auto".
                string s = $"PROJCS[\"{Name(r, z)}\",{geogcsWkt},";
                s += "PROJECTION[\"Transverse_Mercator\"],";
                s += $"PARAMETER[\"latitude_of_origin\",{Fmt(origin.latDeg)}],";
                s += $"PARAMETER[\"central_meridian\",{Fmt(origin.lonDeg)}],";
                s += "PARAMETER[\"scale_factor\",0.9999],";
                s += "PARAMETER[\"false_easting\",0],PARAMETER[\"false_northing\",0],";
                // Plane rectangular axes are declared X north and Y east, the reverse of the order
                // in the UTM clause below.
                s += "UNIT[\"metre\",1,AUTHORITY[\"EPSG\",\"9001\"]],AXIS[\"X\",NORTH],AXIS[\"Y\",EAST]";
                if (epsgProj is int a) s += $",AUTHORITY[\"EPSG\",\"{a.ToString(CultureInfo.InvariantCulture)}\"]";
                s += "]";
                return s;
            }
            case ZoneKind.Utm:
            case ZoneKind.UtmAuto:
            {
                int? fixedZ = r.Zone.FixedNumber ?? resolvedZone;
                if (fixedZ is not int z) return null;
                // The central meridian of zone z is 6z − 183 degrees. Example: zone 54 gives 53·6
                // − 180 + 3 = 141.
                double cm = (z - 1) * 6 - 180 + 3;
                string s = $"PROJCS[\"{Name(r, z)}\",{geogcsWkt},";
                s += "PROJECTION[\"Transverse_Mercator\"],";
                s += "PARAMETER[\"latitude_of_origin\",0],";
                s += $"PARAMETER[\"central_meridian\",{Fmt(cm)}],";
                s += "PARAMETER[\"scale_factor\",0.9996],";
                s += "PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],";
                s += "UNIT[\"metre\",1,AUTHORITY[\"EPSG\",\"9001\"]],AXIS[\"Easting\",EAST],AXIS[\"Northing\",NORTH]";
                if (epsgProj is int a) s += $",AUTHORITY[\"EPSG\",\"{a.ToString(CultureInfo.InvariantCulture)}\"]";
                s += "]";
                return s;
            }
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    // ===================== 読み取り側（座標系ファイルから座標系を引く） =====================

    /// <summary>WKT から座標系を解決する（EPSG・系名・主要属性の順）。書き出し側の WKT と EPSG はここで逆変換できる</summary>
    public static CoordRef? CoordRefFromWkt(string wkt)
    {
        // An EPSG code that CoordRefFromEpsg knows decides the result at once. An unknown code
        // falls through to name and parameter matching.
        if (EpsgInWkt(wkt) is int code && CoordRefFromEpsg(code) is CoordRef fromCode)
            return fromCode;

        // Upper-casing once makes the name tests below case-insensitive. Parameter still reads the
        // original text.
        string u = wkt.ToUpperInvariant();

        // 測地系：系名が引用符の中に現れるかで拾う（長い名前（JGD2024）から先に試す）
        Datum? datum = null;
        // Longer GEOGCS names are tried first, so a name that is a prefix of another (such as
        // "JGD2024" inside "JGD2024 (…)") cannot match too early. The leading quote ties the match
        // to the start of a quoted name.
        foreach (var d in DatumExtensions.AllCases.OrderByDescending(
                     d => DatumNames(d).Geogcs.Length))
        {
            string name = "\"" + DatumNames(d).Geogcs.ToUpperInvariant();
            if (u.Contains(name, StringComparison.Ordinal)) { datum = d; break; }
        }
        if (datum == null)
        {
            // Removing underscores lets JGD_2011 and JGD2011 both match. The order matters: every
            // GEOGCS written here except WGS 84 contains TOWGS84, which itself contains WGS84, so
            // the WGS 84 test must stay last.
            string c = u.Replace("_", "");
            if (c.Contains("JGD2024") || u.Contains("JAPANESE_GEODETIC_DATUM_2024")) datum = Datum.Jgd2024;
            else if (c.Contains("JGD2011") || u.Contains("JAPANESE_GEODETIC_DATUM_2011")) datum = Datum.Jgd2011;
            else if (c.Contains("JGD2000") || u.Contains("JAPANESE_GEODETIC_DATUM_2000")) datum = Datum.Jgd2000;
            else if (u.Contains("TOKYO")) datum = Datum.Tokyo;
            else if (u.Contains("WGS 84") || u.Contains("WGS_1984") || u.Contains("WGS84")) datum = Datum.Wgs84;
        }
        // If no datum is recognised, null is returned even when the projection itself is known.
        if (datum is not Datum dt) return null;

        // Only text starting with PROJCS is treated as projected. Anything else with a datum
        // becomes geographic.
        if (u.StartsWith("PROJCS", StringComparison.Ordinal))
        {
            // 平面直角座標系：名称（Japan Plane Rectangular CS ⅩⅣ）か JAPAN_ZONE_ の番号か原点パラメータで引く
            int nameIndex = u.IndexOf("JAPAN PLANE RECTANGULAR CS ", StringComparison.Ordinal);
            if (nameIndex >= 0)
            {
                var rest = u.AsSpan(nameIndex + "JAPAN PLANE RECTANGULAR CS ".Length);
                // Reads only the run of I, V and X characters after the name, so in XIV" the quote
                // ends the numeral.
                int len = 0;
                while (len < rest.Length && "IVX".Contains(rest[len])) len++;
                string roman = rest[..len].ToString();
                // Only numerals that ZoneRoman produces are accepted. Anything else falls through
                // to the JAPAN_ZONE_ test.
                for (int z = 1; z <= 19; z++)
                    if (ZoneRoman(z) == roman) return new CoordRef(dt, Zone.Jp(z));
            }
            int idx = u.IndexOf("JAPAN_ZONE_", StringComparison.Ordinal);
            if (idx >= 0)
            {
                // Takes the digits right after JAPAN_ZONE_; for example JAPAN_ZONE_9 gives 9.
                // Numbers outside 1..19 are ignored.
                string num = new string(u.Skip(idx + "JAPAN_ZONE_".Length).TakeWhile(char.IsDigit).ToArray());
                if (int.TryParse(num, out int z) && z >= 1 && z <= 19)
                    return new CoordRef(dt, Zone.Jp(z));
            }
            if (Parameter("central_meridian", wkt) is double cm)
            {
                // A latitude of origin of 0 skips the plane rectangular search, because the UTM
                // clause writes 0 there. Both origin values must agree within 0.000001 degrees.
                if (Parameter("latitude_of_origin", wkt) is double lat && lat != 0)
                {
                    foreach (var (z, o) in GaussKrugerProjection.Origins)
                        if (Math.Abs(o.lonDeg - cm) < 0.000001 &&
                            Math.Abs(o.latDeg - lat) < 0.000001)
                            return new CoordRef(dt, Zone.Jp(z));
                }
                // UTM：名称に UTM を含むか false_easting が 500000 なら中央子午線から帯番号を引く
                if (u.Contains("UTM") || Parameter("false_easting", wkt) == 500000)
                {
                    // Reverses the central meridian formula: cm 141 gives floor(321 / 6) + 1 = 54.
                    int utmZ = (int)Math.Floor((cm + 180) / 6) + 1;
                    if (UtmProjection.IsValidZone(utmZ))
                        return new CoordRef(dt, Zone.Utm(utmZ));
                }
            }
            // A projected WKT whose zone cannot be found returns null rather than falling back to
            // geographic.
            return null;
        }
        return new CoordRef(dt, Zone.Geographic);
    }

    /// <summary>WKT の PARAMETER["key",値] の値を返す（Fmt/Swift double.Parse と同じ形式）</summary>
    public static double? Parameter(string key, string wkt)
    {
        // The key matches without regard to case, and only its first occurrence is read. The value
        // runs up to the next comma or closing bracket and is trimmed of spaces and tabs. Example:
        // PARAMETER["central_meridian",141] yields 141.
        string needle = "PARAMETER[\"" + key + "\",";
        int i = wkt.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        var rest = wkt.AsSpan(i + needle.Length);
        int j = 0;
        while (j < rest.Length && rest[j] != ']' && rest[j] != ',') j++;
        return SwiftDouble.Parse(rest[..j].ToString().Trim(' ', '\t'));
    }
}
