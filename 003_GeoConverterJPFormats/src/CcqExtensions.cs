/*
 * Adds a ratio view of Ccq and picks the entry with the lowest ratio from a list.
 */
namespace GeoConverterJP.Formats;

/// <summary>
/// <see cref="Ccq"/> の補助。
/// </summary>
public static class CcqExtensions
{
    /// <summary>分子÷分母。分母が正でない場合は null。</summary>
    public static double? Ratio(this Ccq c) => c.Denominator > 0 ? (double)c.Numerator / c.Denominator : null;

    /// <summary>比が最も小さい Ccq（比が出ないものは除く。無ければ <see cref="Ccq.Zero"/>）。</summary>
    public static Ccq Worst(IEnumerable<Ccq> list)
    {
        Ccq? worst = null;
        foreach (var item in list)
        {
            double? ratio = item.Ratio();
            // An entry replaces the current one only when its ratio is strictly lower, so ties
            // keep the first. Entries with no ratio are skipped. For example, 3/4 and 1/2 give
            // 1/2.
            if (ratio != null && (worst == null || worst.Value.Ratio() > ratio))
                worst = item;
        }

        return worst ?? Ccq.Zero;
    }
}
