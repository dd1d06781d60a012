/*
 * Two 32-byte internal key-material arrays; readonly fixes only the references, not their
 * contents.
 */
namespace IxbeVo.Desktop
{
    /// <summary>内蔵データベースを読み解くための鍵素材。</summary>
    internal static class DbKeyMaterial
    {
        internal static readonly byte[] PartA = new byte[32];   // placeholder
        internal static readonly byte[] PartB = new byte[32];   // placeholder
    }
}
