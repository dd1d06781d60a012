/*
 * Reads --offset and --limit for list commands. They fall back to 0 and to the size the command
 * passes in.
 */
using System.Globalization;

namespace GeoConverterJP.Ugc;

/// <summary>取得系の頭出し・件数指定</summary>
internal static class Paging
{
    public static int Offset(UgcArgs a)
    {
        string? raw = a.Value("--offset");
        if (raw == null)
            return 0; // flag 未取得時
        // NumberStyles.None refuses signs and spaces, so "+5" or " 5" is a usage error, as is an
        // out-of-range value.
        if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n < 0)
            throw new UsageException("--offset は 0 以上の整数です（前の結果の nextOffset）");
        return n;
    }

    public static int Limit(UgcArgs a, int standard)
    {
        string? raw = a.Value("--limit");
        if (raw == null)
            return standard;
        if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n < 1)
            throw new UsageException("--limit は 1 以上の整数です（1 回に出す件数）");
        return n;
    }
}
