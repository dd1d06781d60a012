/*
 * Two edition values; General is 0, so default(GcvdEdition) is General.
 */
namespace IxbeVo.Desktop
{
    /// <summary>版の区分。</summary>
    public enum GcvdEdition
    {
        General = 0,
        Full = 1,
    }
}
