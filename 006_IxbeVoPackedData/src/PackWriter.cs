/*
 * Assembles a format-2 bundle in memory from section inputs. Each body is compressed and hashed
 * once. A directory listing each section's offset, length and digests is then laid out, serialised
 * and encrypted under the directory key, followed by one AES-GCM box per section and random
 * padding up to a multiple of 256 KiB. MeshBody and GridBody forward to the format-1 builders so
 * both formats share one body layout. Nothing is written to disk.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace IxbeVo.PackedData;

/// <summary>パックに入れる区画の入力。</summary>
public sealed class PackSectionInput
{
    public string Name { get; init; } = "";
    public string DataVersion { get; init; } = "";
    public PackedKind Kind { get; init; }
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();
    public int ColumnCount { get; init; }
    public int Scale { get; init; }
    public int Layers { get; init; }
    public long Records { get; init; }
    /// <summary>未圧縮の本体（目次の本体長はここから取る）。</summary>
    public byte[] Body { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// Copied into the directory unchanged. Build neither computes nor checks it, unlike the body
    /// digest it derives from Body.
    /// </summary>
    public string PlainSha256 { get; init; } = "";
    public IReadOnlyList<KeyValuePair<string, string>> Tags { get; init; } = Array.Empty<KeyValuePair<string, string>>();
}

/// <summary>形式 2 のパックを書く。</summary>
public static class PackWriter
{
    /// <summary>更新履歴メッシュの未圧縮本体（<see cref="PackedWriter.BuildMeshBody"/> と同じ形式）。</summary>
    public static (byte[] Body, long Records) MeshBody(int columnCount,
        IReadOnlyList<(int YearNo, int[] MeshCodes, int[][] ColumnValues)> layers)
    {
        return PackedWriter.BuildMeshBody(columnCount, layers);
    }

    /// <summary>改定済みの網状図の未圧縮本体。</summary>
    public static (byte[] Body, long Records) GridBody(int rowMin, int rowMax, int colMin, int colMax, int[] values)
    {
        return PackedWriter.BuildGridBody(rowMin, rowMax, colMin, colMax, values);
    }

    /// <summary>
    /// パックのバイト列を作る（書込みはしない）。
    /// 目次は各区画の番地を持ち、目次の長さが番地を動かすので、長さが落ち着くまで
    /// 8 回まで作り直し、落ち着かないか大きすぎれば例外。
    /// 禁止文字列が出たら乱数を換えて <paramref name="maxTries"/> 回まで作り直す。
    /// </summary>
    public static (byte[] Bytes, string PackId, PackDirectory Directory) Build(
        ReadOnlySpan<byte> masterKey, string edition, string created,
        IReadOnlyList<PackSectionInput> sections, int maxTries = 200)
    {
        if (sections.Count == 0) throw new ArgumentException("区画がありません");
        var packId = PackFormat.PackIdFor(masterKey, edition, created,
            System.Linq.Enumerable.Select(sections, s => (s.Name, s.DataVersion)));
        // 圧縮した区画と本体の SHA-256 は作り直しても変わらないので、ここでだけ作る。
        var boxes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(sections, s => PackedWriter.Compress(s.Body)));
        var digests = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(sections, s => Convert.ToHexStringLower(SHA256.HashData(s.Body))));
        var sectionKeys = new byte[sections.Count][];
        for (var i = 0; i < sectionKeys.Length; i++)
            sectionKeys[i] = PackFormat.SectionKey(masterKey, sections[i].Name, sections[i].DataVersion);
        // All keys are derived up front and cleared in finally, whether Build returns or throws.
        var dirKey = PackFormat.DirectoryKey(masterKey, packId);
        try
        {
            // 目次の長さを仮に置いて番地を決め、長さが変わらなくなるまで測り直す。
            var jsonLen = 0;
            PackDirectory? dir = null;
            byte[] json = Array.Empty<byte>();
            // Offsets depend on the directory length, and that length depends on the digits of the
            // offsets, so the layout is redone with the last measured length. A first pass with
            // length 0 might measure 916; the second, with offsets starting at 932, might measure
            // 917; a third pass at 917 matches and stops.
            for (var i = 0; i < 8; i++)
            {
                var offset = (long)PackFormat.PrefixBytes + jsonLen;
                var metas = new List<PackSection>();
                for (var k = 0; k < sections.Count; k++)
                {
                    var s = sections[k];
                    // A box holds the nonce, the ciphertext of the compressed body and the tag, so
                    // it is 28 bytes longer than the compressed size.
                    var l = PackFormat.NonceBytes + boxes[k].Length + PackFormat.TagBytes;
                    metas.Add(new PackSection
                    {
                        Index = k, Name = s.Name, DataVersion = s.DataVersion, Kind = s.Kind,
                        Columns = s.Columns, ColumnCount = s.ColumnCount, Scale = s.Scale,
                        Layers = s.Layers, Records = s.Records, BodyLength = s.Body.Length,
                        Offset = offset, Length = l, PlainSha256 = s.PlainSha256,
                        BodySha256 = digests[k], Tags = s.Tags,
                    });
                    offset += l;
                }
                dir = new PackDirectory { Format = PackFormat.Format, PackId = packId, Edition = edition, Created = created, Sections = metas };
                json = dir.ToJson();
                var next = json.Length + PackFormat.PrefixBytes;
                if (next == jsonLen) break;
                jsonLen = next;
            }
            if (json.Length + PackFormat.PrefixBytes != jsonLen)
                throw new InvalidOperationException("目次の長さが落ち着きません");
            if (jsonLen > PackFormat.MaxDirectoryBytes)
                throw new InvalidOperationException("目次が大きすぎます");
            // The last box's end is the data end because boxes are laid out back to back in input
            // order.
            var end = dir!.Sections[^1].Offset + dir.Sections[^1].Length;
            // Rounds up to the next 256 KiB multiple. An end of 300,000 gives 2 × 262,144 =
            // 524,288, and an end already on a multiple stays put.
            var targetBytes = ((end + PackFormat.Align - 1) / PackFormat.Align) * PackFormat.Align;
            // 包みにも、目次にも、区画にも読まれない余りは乱数で埋める。
            for (var i = 0; i < maxTries; i++)
            {
                var bytes = new byte[targetBytes];
                // Each try starts from a fresh array and redraws the padding, the directory nonce
                // and every section nonce, so every try gives the scan different bytes.
                RandomNumberGenerator.Fill(bytes.AsSpan((int)end));
                RandomNumberGenerator.Fill(bytes.AsSpan(0, PackFormat.NonceBytes));
                // The 4 bytes after the nonce hold the stored directory length, and together with
                // the nonce they form the AAD that PackReader.Open authenticates.
                BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(PackFormat.NonceBytes, 4), jsonLen);
                var nonce = bytes.AsSpan(0, PackFormat.NonceBytes);
                var aad = bytes.AsSpan(0, PackFormat.PrefixBytes);
                using (var gcm = new AesGcm(dirKey, PackFormat.TagBytes))
                    gcm.Encrypt(nonce, json, bytes.AsSpan(PackFormat.PrefixBytes, json.Length), bytes.AsSpan(PackFormat.PrefixBytes + json.Length, PackFormat.TagBytes), aad);
                for (var k = 0; k < sections.Count; k++)
                {
                    var meta = dir.Sections[k]; var box = bytes.AsSpan((int)meta.Offset, meta.Length);
                    RandomNumberGenerator.Fill(box[..PackFormat.NonceBytes]);
                    using var gcm = new AesGcm(sectionKeys[k], PackFormat.TagBytes);
                    gcm.Encrypt(box[..PackFormat.NonceBytes], boxes[k], box[PackFormat.NonceBytes..^PackFormat.TagBytes], box[^PackFormat.TagBytes..], PackFormat.SectionAad(packId, meta.Name));
                }
                // The scan covers the whole pack, padding included. Only a pack with no listed
                // string is returned; otherwise the loop tries again up to maxTries times.
                if (PackFormat.FindForbidden(bytes) is null)
                    return (bytes, packId, dir);
            }
            throw new InvalidOperationException($"禁止文字列の無いパックを {maxTries} 回で作れませんでした");
        }
        finally
        {
            Array.Clear(dirKey);
            foreach (var k in sectionKeys) Array.Clear(k);
        }
    }
}
