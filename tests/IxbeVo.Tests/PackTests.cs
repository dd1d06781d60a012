/*
 * Builds a small data pack with PackWriter into a temp file and reads it back through
 * DbProtection.OpenPack, which takes the pack id and the SHA-256 of the bytes. WritePack returns
 * both values, so the second test can change one at a time and expect a PackedDataException.
 */
using System.Security.Cryptography;
using IxbeVo.Desktop;
using IxbeVo.PackedData;

namespace IxbeVo.Tests;

public class PackTests
{
    // DbKeyMaterial の 2 つの部品は今は 0 埋めなので、合成した鍵も 32 バイトの 0。
    private static readonly byte[] Key = new byte[32];

    private static (string Path, string PackId, string Sha) WritePack()
    {
        // One mesh layer holds two records with two columns each. The second code holds 11_700_000
        // and −11_500_000, which read back at Scale 1_000_000 as 11.7 and −11.5.
        var mesh = PackWriter.MeshBody(2, [(0, [53394611, 53394612], [[11_600_000, 11_700_000], [-11_600_000, -11_500_000]])]);
        // The test reads (941, 790) as 368_000 and treats (941, 791), the cell holding
        // int.MinValue, as absent.
        var grid = PackWriter.GridBody(940, 941, 790, 791, [366_000, 367_000, 368_000, int.MinValue]);
        var sections = new List<PackSectionInput>
        {
            new() { Name = "TKY2JGD", DataVersion = "1", Kind = PackedKind.Mesh, ColumnCount = 2, Scale = 1_000_000, Layers = 1, Records = mesh.Records, Body = mesh.Body },
            new() { Name = "gsigeo2011_ver2_2", DataVersion = "1", Kind = PackedKind.Grid, ColumnCount = 1, Scale = 10_000, Records = grid.Records, Body = grid.Body },
        };
        var built = PackWriter.Build(Key, "Full", "2026-12-15", sections);
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"pack-{Guid.NewGuid():N}");
        File.WriteAllBytes(path, built.Bytes);
        // The hash is given to OpenPack as lowercase hex.
        return (path, built.PackId, Convert.ToHexStringLower(SHA256.HashData(built.Bytes)));
    }

    [Fact]
    public void PackWrittenByPackWriterReadsBackThroughOpenPack()
    {
        var (path, id, sha) = WritePack();
        var pack = DbProtection.OpenPack(path, id, sha);

        // Find is called with a lowercase name, so lookup is expected to match TKY2JGD regardless
        // of case.
        var mesh = pack.OpenMesh(pack.Find("tky2jgd")!);
        Span<int> v = stackalloc int[2];
        Assert.True(mesh.TryGet(53394612, v));
        Assert.Equal(11.7, mesh.ToReal(v[0]), 9);
        Assert.Equal(-11.5, mesh.ToReal(v[1]), 9);
        // A code that is not among the records gives false.
        Assert.False(mesh.TryGet(53394613, v));

        var grid = pack.OpenGrid(pack.Find("gsigeo2011_ver2_2")!);
        Assert.True(grid.TryGet(941, 790, out var g));
        Assert.Equal(368_000, g);
        Assert.False(grid.TryGet(941, 791, out _));
    }

    [Fact]
    public void PackWithOtherShaOrPackIdIsRefused()
    {
        var (path, id, sha) = WritePack();
        Assert.Throws<PackedDataException>(() => DbProtection.OpenPack(path, id, new string('0', 64)));
        // Each call changes only one of the two values, and either change must be refused.
        Assert.Throws<PackedDataException>(() => DbProtection.OpenPack(path, "0000000000000000", sha));
    }
}
