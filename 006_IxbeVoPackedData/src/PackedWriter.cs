/*
 * Turns mesh-history layers or a row-major grid into an uncompressed little-endian Int32 body,
 * Brotli-compresses it and writes one format-1 file. The public Write methods validate and
 * serialise the data through the internal Build*Body helpers, which PackWriter also reuses, and
 * then hand the body to WriteFile. WriteFile writes a plain prefix that AES-GCM authenticates
 * without encrypting (magic, version and kind bytes, a length-prefixed binary header, the nonce),
 * then the 16-byte tag, then the ciphertext.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxbeVo.PackedData;

/// <summary>形式 1 のファイルを書く。</summary>
public static class PackedWriter
{
    /// <summary>
    /// 更新履歴メッシュを書く。<paramref name="layers"/> は年度昇順、各列の長さは
    /// メッシュコード列と同じでなければならない。
    /// </summary>
    public static PackedHeader WriteMesh(
        string path,
        ReadOnlySpan<byte> masterKey,
        int columnCount,
        IReadOnlyList<(int YearNo, int[] MeshCodes, int[][] ColumnValues)> layers,
        IReadOnlyList<KeyValuePair<string, string>> tags)
    {
        var (body, records) = BuildMeshBody(columnCount, layers);
        // Scale 1,000,000 matches the value BuildMeshBody writes into the body. The byte cast is
        // lossless because BuildMeshBody has already rejected any columnCount outside 1 to 3.
        return WriteFile(path, masterKey, PackedKind.Mesh, (byte)columnCount, PackedFormat.MeshScale, records, body, tags);
    }

    /// <summary>
    /// 改定済みの網状図を書く。<paramref name="values"/> は行優先で、
    /// (rowMax-rowMin+1)×(colMax-colMin+1) の長さでなければならない。
    /// </summary>
    public static PackedHeader WriteGrid(
        string path,
        ReadOnlySpan<byte> masterKey,
        int rowMin,
        int rowMax,
        int colMin,
        int colMax,
        int[] values,
        IReadOnlyList<KeyValuePair<string, string>> tags)
    {
        var (body, records) = BuildGridBody(rowMin, rowMax, colMin, colMax, values);
        // Grids store 0 as their column count and use scale 10,000, which is the value
        // BuildGridBody writes at body offset 16.
        return WriteFile(path, masterKey, PackedKind.Grid, 0, PackedFormat.GridScale, records, body, tags);
    }

    internal static (byte[] Body, long Records) BuildMeshBody(
        int columnCount,
        IReadOnlyList<(int YearNo, int[] MeshCodes, int[][] ColumnValues)> layers)
    {
        // Body layout is the layer count, the column count and the scale, then for each layer its
        // year, its code count N, N codes and columnCount runs of N values, all Int32
        // little-endian.
        if (columnCount is < 1 or > PackedFormat.MaxColumns) throw new ArgumentOutOfRangeException(nameof(columnCount));
        var ms = new MemoryStream();
        var b4 = new byte[4];
        void W32(int v) { BinaryPrimitives.WriteInt32LittleEndian(b4, v); ms.Write(b4); }
        void WArr(int[] a) { foreach (var v in a) W32(v); }
        long records = 0;
        W32(layers.Count);
        W32(columnCount);
        W32(PackedFormat.MeshScale);
        // Starting below every int lets the first layer pass. Each later year must be strictly
        // greater, so both duplicate and reversed years are rejected.
        var prev = int.MinValue;
        foreach (var (yno, codes, cols) in layers)
        {
            if (yno <= prev) throw new ArgumentException("層は year_no 昇順");
            prev = yno;
            if (cols.Length != columnCount) throw new ArgumentException("列数が違います");
            // Codes must rise strictly, so a layer with zero or one code passes. A layer with zero
            // codes still writes its year and a count of 0.
            for (var i = 1; i < codes.Length; i++)
                if (codes[i] <= codes[i - 1]) throw new ArgumentException("メッシュコードは昇順・重複なし");
            foreach (var c in cols)
                if (c.Length != codes.Length) throw new ArgumentException("列の長さが違います");
            W32(yno);
            W32(codes.Length);
            WArr(codes);
            foreach (var c in cols) WArr(c);
            // Records counts every code in every layer, so layers of 3 and 5 codes give 8, even if
            // the same code appears in both.
            records += codes.Length;
        }
        return (ms.ToArray(), records);
    }

    internal static (byte[] Body, long Records) BuildGridBody(int rowMin, int rowMax, int colMin, int colMax, int[] values)
    {
        // Each extent is computed in int, and the product is taken in long; rows 10 to 12 and
        // columns 5 to 8 give 3 × 4 = 12 cells.
        long n = (long)(rowMax - rowMin + 1) * (colMax - colMin + 1);
        if (values.Length != n) throw new ArgumentException("配列の長さが範囲と合いません");
        // Six Int32 header values take 24 bytes, and cell i is written at 24 + 4·i in the same
        // row-major order as values.
        var body = new byte[24 + n * 4];
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(0), rowMin);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(4), rowMax);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(8), colMin);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(12), colMax);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(16), PackedFormat.GridScale);
        // Offset 20 holds int.MinValue, and cells equal to it are left out of the record count
        // below.
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(20), PackedFormat.GridMissing);
        long records = 0;
        for (var i = 0; i < values.Length; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(24 + i * 4), values[i]);
            if (values[i] != PackedFormat.GridMissing) records++;
        }
        return (body, records);
    }

    internal static byte[] Compress(byte[] body)
    {
        using var ms = new MemoryStream();
        // Disposing the Brotli stream before ToArray flushes its final block into ms, and
        // leaveOpen keeps ms usable afterwards.
        using (var b = new BrotliStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            b.Write(body);
        return ms.ToArray();
    }

    static PackedHeader WriteFile(
        string path, ReadOnlySpan<byte> masterKey, PackedKind kind, byte columnCount, int scale,
        long recordCount, byte[] body, IReadOnlyList<KeyValuePair<string, string>> tags)
    {
        var packed = Compress(body);
        var h = new PackedHeader
        {
            Kind = kind, ColumnCount = columnCount, Scale = scale,
            BodyLength = body.Length, PackedLength = packed.Length,
            RecordCount = recordCount, Tags = tags,
        };
        var headerBytes = h.ToBytes();

        // 先頭 (AAD): マジック + 版 + 種別 + 圧縮 + 鍵 + ヘッダ長 + ヘッダ + nonce
        var aad = new MemoryStream();
        aad.Write(PackedFormat.Magic);
        aad.WriteByte(PackedFormat.Version);
        aad.WriteByte((byte)kind);
        aad.WriteByte(1);
        aad.WriteByte(1);
        Span<byte> len4 = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(len4, headerBytes.Length);
        aad.Write(len4);
        aad.Write(headerBytes);
        // A fresh 12-byte nonce for each file sits in the authenticated prefix, so altering it or
        // any header byte makes decryption fail.
        var nonce = RandomNumberGenerator.GetBytes(PackedFormat.NonceBytes);
        aad.Write(nonce);
        var aadBytes = aad.ToArray();

        var cipher = new byte[packed.Length];
        var tag = new byte[PackedFormat.TagBytes];
        // The key depends on the master key and the bare file name only. It is cleared in finally
        // even if encryption throws.
        var key = PackedFormat.FileKeyFor(masterKey, Path.GetFileName(path));
        try
        {
            using var gcm = new AesGcm(key, PackedFormat.TagBytes);
            gcm.Encrypt(nonce, packed, cipher, tag, aadBytes);
        }
        finally { Array.Clear(key); }

        // tmp に書いて置き換え — 途中で止まっても壊れたファイルが残らない。
        var tmp = path + ".tmp";
        using (var fs = File.Create(tmp))
        {
            fs.Write(aadBytes);
            fs.Write(tag);
            fs.Write(cipher);
        }
        File.Move(tmp, path, overwrite: true);
        return h;
    }
}
