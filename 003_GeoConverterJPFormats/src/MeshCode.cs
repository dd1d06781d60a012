/*
 * Reads and builds regional grid codes written as digit strings of fixed lengths. The first two
 * digits give the latitude row and the next two the longitude column; each pair after that splits
 * the cell 8 or 10 ways, and each digit past the eighth picks one quadrant of four. Bounds decodes
 * a code into its south-west corner and cell size, LatLon takes a point from Bounds, and Code
 * encodes a point by repeating the same splits in the other direction.
 */
namespace GeoConverterJP.Formats;

/// <summary>
/// 地域メッシュコード（JIS X 0410）の読み解きと組み立て。
/// </summary>
public static class MeshCode
{
    /// <summary>
    /// IsValid and Code share this list, so a length added here is accepted by both.
    /// </summary>
    private static readonly int[] ValidLengths = [4, 6, 8, 9, 10, 11];

    /// <summary>規定の桁数の数字列か（範囲の厳密検証はしない）。</summary>
    public static bool IsValid(string code)
    {
        string t = CsvParser.TrimWhitespaces(code);
        // Only the length and ASCII digits are checked, so digits out of range for their level
        // still pass.
        return ValidLengths.Contains(t.Length) && t.All(char.IsAsciiDigit);
    }

    /// <summary>コードが表す領域（緯度経度の矩形）。</summary>
    public static (double LatMin, double LonMin, double LatSpan, double LonSpan)? Bounds(string code)
    {
        string t = CsvParser.TrimWhitespaces(code);
        if (!IsValid(t)) return null;
        var d = t.Select(c => c - '0').ToArray();   // 各桁の数値
        // For "5339", the latitude is 53×2/3 = 35.333…° and the longitude 100+39 = 139°, with a
        // cell of 2/3° by 1°.
        double lat = (d[0] * 10 + d[1]) * 2.0 / 3.0;
        double lon = 100 + d[2] * 10 + d[3];
        double hLat = 2.0 / 3.0, hLon = 1.0;
        // For "533945", the latitude gains 4×(2/3)/8 = 0.333…° and the longitude 5/8 = 0.625°, and
        // the cell shrinks to 1/12° by 0.125°.
        if (t.Length >= 6) { lat += d[4] * hLat / 8; lon += d[5] * hLon / 8; hLat /= 8; hLon /= 8; }   // 2次
        if (t.Length >= 8) { lat += d[6] * hLat / 10; lon += d[7] * hLon / 10; hLat /= 10; hLon /= 10; } // 3次
        for (int i = 8; i < t.Length; i++)   // 2分の1以下（2分割ずつ・番号の位置が2次・3次と違う）
        {
            int n = d[i];
            // Only quadrant digits are range-checked: anything outside 1–4 makes the whole code
            // null even though IsValid passed it.
            if (n is < 1 or > 4) return null;  // 規定外の値
            hLat /= 2; hLon /= 2;
            // 1 is south-west, 2 south-east, 3 north-west and 4 north-east; each digit halves the
            // cell before moving the corner.
            if (n is 2 or 4) lon += hLon;
            if (n is 3 or 4) lat += hLat;
        }
        return (lat, lon, hLat, hLon);
    }

    /// <summary>コードが表す領域の緯度経度（領域の中心、または南西端）。</summary>
    public static (double Lat, double Lon)? LatLon(string code, bool center = true)
    {
        if (Bounds(code) is not (var latMin, var lonMin, var hLat, var hLon)) return null;
        // The centre adds half of each span to the south-west corner.
        return center ? (latMin + hLat / 2, lonMin + hLon / 2) : (latMin, lonMin);
    }

    /// <summary>緯度経度からメッシュコードを組み立てる。
    /// digits は桁数（4, 6, 8, 9, 10, 11）。範囲外・規定外の桁数は null。</summary>
    public static string? Code(double lat, double lon, int digits)
    {
        if (lat < 0 || lat >= 90 || lon < 100 || lon >= 200 || !ValidLengths.Contains(digits)) return null;
        // Multiplying by 1.5 turns degrees into rows 2/3° tall: for 35.7, 139.7 this gives row 53
        // and column 39, with remainders 0.55 and 0.7.
        int l1lat = (int)(lat * 1.5), l1lon = (int)lon - 100;   // 1次: 80km
        var code = $"{l1lat:00}{l1lon:00}";
        double restLat = lat * 1.5 - l1lat;       // 1次メッシュ内の残り
        double restLon = lon - 100 - l1lon;
        if (digits >= 6)                          // 2次: 10km
        {
            int l2lat = (int)(restLat * 8), l2lon = (int)(restLon * 8);
            code += $"{l2lat}{l2lon}";
            restLat = restLat * 8 - l2lat; restLon = restLon * 8 - l2lon;
        }
        if (digits >= 8)                          // 3次: 1km
        {
            int l3lat = (int)(restLat * 10), l3lon = (int)(restLon * 10);
            code += $"{l3lat}{l3lon}";
            restLat = restLat * 10 - l3lat; restLon = restLon * 10 - l3lon;
        }
        for (int i = 8; i < digits; i++)          // 2分の1以下（2分割ずつ）
        {
            // A remainder of 0.5 or more picks the upper or right half, and the remainder is
            // rescaled to 0–1 for the next split.
            bool top = restLat >= 0.5, right = restLon >= 0.5;
            code += top ? (right ? '4' : '3') : (right ? '2' : '1');
            restLat = top ? (restLat - 0.5) * 2 : restLat * 2;
            restLon = right ? (restLon - 0.5) * 2 : restLon * 2;
        }
        return code;
    }

    /// <summary>桁数に対する呼び名（大きいメッシュから順）。</summary>
    public static string Label(int digits) => digits switch
    {
        4 => "1次(80km)",
        6 => "2次(10km)",
        8 => "3次(1km)",
        9 => "2分の1(500m)",
        10 => "4分の1(250m)",
        11 => "8分の1(125m)",
        _ => $"{digits}桁",
    };
}
