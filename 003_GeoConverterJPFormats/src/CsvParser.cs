/*
 * Splits CSV text into a header row and data rows, and guesses from header names which columns
 * hold latitude, longitude and height, or north/east plane coordinates. Parse breaks the text into
 * non-blank lines and hands each one to ParseLine, whose quote-aware scan yields trimmed fields.
 * AutoDetectColumns tries geographic keywords first, then northing/easting, then X/Y. Those steps
 * share ContainsKeyword, IsMeshHeader and FindNorthEasting, so mesh or code columns never take a
 * role. EscapeField quotes a single field for writing.
 */
using System.Text;

namespace GeoConverterJP.Formats;

/// <summary>CSVパーサー(Swift CsvParser 移植)。二重引用符で囲んだフィールドに対応。</summary>
public static class CsvParser
{
    /// <summary>生バイト列を推定エンコーディングで文字列にデコードする。</summary>
    public static (string text, string encodingName) DecodeData(byte[] data) =>
        TextEncodings.DecodeData(data);

    /// <summary>CSV 文字列をパースする。</summary>
    /// <returns>(ヘッダー行, データ行の配列)</returns>
    public static (List<string> headers, List<List<string>> rows) Parse(string content)
    {
        // CRLF and a lone CR both become LF before splitting, and lines holding only spaces or
        // tabs are dropped, so the first non-blank line is always taken as the header.
        var lines = content.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n').Where(l => l.Trim(' ', '\t').Length > 0).ToList();

        // Empty or all-blank input gives an empty header list and no rows rather than an error.
        if (lines.Count == 0) return (new List<string>(), new List<List<string>>());

        var headers = ParseLine(lines[0]);
        var rows = lines.Skip(1).Select(ParseLine).ToList();
        return (headers, rows);
    }

    /// <summary>1行の CSV をパースしてフィールド配列を返す。</summary>
    public static List<string> ParseLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;
        int i = 0;

        while (i < line.Length)
        {
            char c = line[i];

            // Inside quotes a doubled quote is emitted as one quote and the second is skipped; any
            // other quote only toggles quoting, so "say ""hi""" yields say "hi" and quote marks
            // are never kept in the value.
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                // A comma ends the field only outside quotes, so "a,b",c gives a,b and c; trimming
                // runs after quote removal, so spaces inside quotes are dropped too.
                fields.Add(TrimWhitespaces(current.ToString()));
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
            i++;
        }

        // The last field is always added, so a trailing comma yields an extra empty field.
        fields.Add(TrimWhitespaces(current.ToString()));
        return fields;
    }

    /// <summary>
    /// 前後の半角空白・タブ・ノーブレークスペース・全角空白を取り除く。
    /// </summary>
    public static string TrimWhitespaces(string s) => s.Trim(' ', '\t', '\u00A0', '\u3000');

    /// <summary>ヘッダー行を解析して緯度・経度・標高列名を推定する。</summary>
    public static (string latCol, string lonCol, string heightCol, bool xIsNorth)
        AutoDetectColumns(IReadOnlyList<string> headers, bool xIsNorth = true)
    {
        string[] latKeywords = { "lat", "latitude", "緯度", "纬度" };
        string[] lonKeywords = { "lon", "lng", "longitude", "経度", "经度" };
        string[] heightKeywords = { "height", "alt", "altitude", "elevation", "高さ", "高度", "ellh", "h" };
        string[] metricNorth = { "northing" };
        string[] metricEast = { "easting" };
        string[] xKeywords = { "x", "x座標" };
        string[] yKeywords = { "y", "y座標" };

        // Each role keeps the first header that matches; the else-if chain lets one header fill at
        // most one role, checked in the order latitude, longitude, height.
        string latCol = "", lonCol = "", heightCol = "";

        foreach (var header in headers)
        {
            string lower = header.ToLowerInvariant();
            if (IsMeshHeader(lower)) continue;
            if (latCol.Length == 0 && ContainsKeyword(lower, latKeywords)) latCol = header;
            else if (lonCol.Length == 0 && ContainsKeyword(lower, lonKeywords)) lonCol = header;
            else if (heightCol.Length == 0 && ContainsKeyword(lower, heightKeywords)) heightCol = header;
        }
        // When both latitude and longitude are found the columns are geographic, and the returned
        // flag is false.
        if (latCol.Length > 0 && lonCol.Length > 0)
            return (latCol, lonCol, heightCol, false);

        // Northing/easting is tried next, and the height column is excluded so it cannot also be
        // taken as a coordinate.
        var metric = FindNorthEasting(headers, metricNorth, metricEast, heightCol);
        if (metric.HasValue)
            return (metric.Value.north, metric.Value.east, heightCol, false);

        // xIsNorth only picks which of X and Y is the north column; the returned flag is true only
        // when this plane match succeeds. For headers No, X, Y, H with xIsNorth true, H matches
        // the token h as height, no lat/lon or northing is found, and the result is (X, Y, H,
        // true).
        var plane = FindNorthEasting(headers,
                                     xIsNorth ? xKeywords : yKeywords,
                                     xIsNorth ? yKeywords : xKeywords,
                                     heightCol);
        if (plane.HasValue)
            return (plane.Value.north, plane.Value.east, heightCol, true);

        // With no full pair found, a single latitude or longitude match is still returned, so
        // callers must check both names for emptiness.
        return (latCol, lonCol, heightCol, false);
    }

    /// <summary>
    /// 3 文字以下の ASCII キーワードは語単位で一致させ、それ以外は部分一致で判定する
    /// ('northing' が 'h' に一致するなどの誤検出を防ぐ)。
    /// </summary>
    internal static bool ContainsKeyword(string lower, string[] keywords)
    {
        // Tokens are runs of letters and digits, so lat_deg gives lat and deg. A short ASCII
        // keyword such as h or lat must equal a whole token, so northing does not match h. Longer
        // or non-ASCII keywords such as x座標 match anywhere in the header.
        var tokens = Split(lower, static c => !char.IsLetter(c) && !char.IsDigit(c));
        return keywords.Any(k => k.Length <= 3 && k.All(char.IsAscii) ? tokens.Contains(k) : lower.Contains(k));
    }

    /// <summary>
    /// This is a substring match, so any header containing these words, such as zipcode, is never
    /// used for a coordinate role.
    /// </summary>
    internal static bool IsMeshHeader(string lower) =>
        new[] { "mesh", "メッシュ", "code", "コード" }.Any(lower.Contains);

    private static (string north, string east)? FindNorthEasting(
        IReadOnlyList<string> headers, string[] north, string[] east, string excluding)
    {
        string n = "", e = "";
        foreach (var header in headers)
        {
            if (header == excluding) continue;
            string lower = header.ToLowerInvariant();
            if (IsMeshHeader(lower)) continue;
            if (n.Length == 0 && ContainsKeyword(lower, north)) n = header;
            else if (e.Length == 0 && ContainsKeyword(lower, east)) e = header;
        }
        // Both names are needed; a lone north or east match yields null.
        return n.Length > 0 && e.Length > 0 ? (n, e) : null;
    }

	    /// <summary>
	    /// Consecutive separators, and separators at either end, produce no empty tokens.
	    /// </summary>
	    private static List<string> Split(this string s, Func<char, bool> isSeparator)
	    {
        var result = new List<string>();
        var current = new StringBuilder();
        foreach (char c in s)
        {
            if (isSeparator(c))
            {
                if (current.Length > 0) { result.Add(current.ToString()); current.Clear(); }
            }
            else current.Append(c);
        }
        if (current.Length > 0) result.Add(current.ToString());
	        return result;
	    }

	    /// <summary>フィールドに記号を含む場合に二重引用符で囲む。</summary>
	    public static string EscapeField(string field)
	    {
	        // Doubling embedded quotes lets ParseLine read the field back: a"b becomes "a""b".
	        if (field.Contains(',') || field.Contains('"') || field.Contains('\n'))
	            return "\"" + field.Replace("\"", "\"\"") + "\"";
	        return field;
	    }
	}
