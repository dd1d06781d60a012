/*
 * Holds the pack file names and expected SHA-256 hex digests for each edition; PackedDataSource
 * picks one pair by edition and passes both to DbProtection.OpenPack.
 */
namespace IxbeVo.Desktop
{
    /// <summary>版ごとのパック名と SHA-256。</summary>
    internal static class PackedManifest
    {
        internal const string GeneralName = "75842901166523b9";
        internal const string GeneralSha256 = "781c1131357b934999854771c13213bf8354cb06eaeb5842f5dab21be907b8ec";
        internal const string FullName = "fd4454f3e8290195";
        internal const string FullSha256 = "72b5e37c50304d60ad14b6ab818af2afab8690e91a41de54519d63da3d1a0735";
    }
}
