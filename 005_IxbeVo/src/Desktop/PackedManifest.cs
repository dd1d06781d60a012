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
        internal const string FullName = "1b5cfc234de3d80b";
        internal const string FullSha256 = "ac27d56c1f2489d6b2527f563540a20d8bfce42f19e6bd9a2b542663dba5b048";
    }
}
