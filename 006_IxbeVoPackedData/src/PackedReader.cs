/*
 * Opens gpd files in four stages. ParseHeader validates the plain prefix and header and works out
 * where the nonce, tag and ciphertext lie. OpenBody derives the file key and decrypts with
 * AES-GCM. Decompress inflates the Brotli data to exactly the recorded length. ParseMeshBody or
 * ParseGridBody then builds a table and cross-checks it against the header. The file name given
 * must be the one the file was written under, because it feeds the key; every format, key or
 * integrity failure surfaces as PackedDataException, and ReadHeader stops after the first stage
 * and needs no key.
 */
namespace IxbeVo.PackedData;

using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

/// <summary>
/// 独自形式（gpd）を開く道。<para/>
/// ヘッダーを検め、ファイルごとの鍵で復号し、展開して <see cref="MeshTable"/> か <see cref="GridTable"/> に戻す。
/// </summary>
public static class PackedReader
{
    /// <summary>先頭からヘッダーまでの長さ（印・版・種類・暗号・圧縮・ヘッダーの長さ）。</summary>
    private const int Prefix = 8 + 1 + 1 + 1 + 1 + 4;

    /// <summary>
    /// 先頭の印で独自形式かを調べる。
    /// </summary>
    public static bool IsPackedFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> head = stackalloc byte[8];
            // A file shorter than 8 bytes gives false. Only the magic is compared, so true does
            // not mean the version, header or body are valid.
            return stream.Read(head) == 8 && head.SequenceEqual(PackedFormat.Magic);
        }
        catch (IOException)
        {
            return false;
        }
    }

    // ヘッダーだけを読む（中身を開けない）。

    /// <summary>ヘッダー（ファイル・中身を開けない）。</summary>
    public static PackedHeader ReadHeader(string path) => ParseHeader(File.ReadAllBytes(path), out _, out _);

    /// <summary>メッシュを開く。<paramref name="masterKey"/> はマスター鍵。違うと例外。</summary>
    public static MeshTable OpenMesh(string path, ReadOnlySpan<byte> masterKey) =>
        OpenMesh(File.ReadAllBytes(path), Path.GetFileName(path), masterKey);

    /// <summary>格子を開く。</summary>
    public static GridTable OpenGrid(string path, ReadOnlySpan<byte> masterKey) =>
        OpenGrid(File.ReadAllBytes(path), Path.GetFileName(path), masterKey);

    /// <summary>メッシュを開く（渡したバイト列から）。<paramref name="fileName"/> は鍵を導くファイル名。</summary>
    public static MeshTable OpenMesh(byte[] bytes, string fileName, ReadOnlySpan<byte> masterKey)
    {
        // The kind is checked after decryption and decompression, so a file of the wrong kind is
        // fully opened before it is rejected.
        var (h, body) = OpenBody(bytes, fileName, masterKey);
        if (h.Kind != PackedKind.Mesh)
        {
            throw new PackedDataException("メッシュ型ではありません");
        }

        return ParseMesh(h, body);
    }

    /// <summary>格子を開く（渡したバイト列から）。</summary>
    public static GridTable OpenGrid(byte[] bytes, string fileName, ReadOnlySpan<byte> masterKey)
    {
        var (h, body) = OpenBody(bytes, fileName, masterKey);
        if (h.Kind != PackedKind.Grid)
        {
            throw new PackedDataException("格子型ではありません");
        }

        return ParseGrid(h, body);
    }

    /// <summary>ヘッダー（中身を開けない）。</summary>
    public static PackedHeader ReadHeader(byte[] bytes) => ParseHeader(bytes, out _, out _);

    /// <summary>先頭とヘッダーを検めて読む。</summary>
    private static PackedHeader ParseHeader(byte[] bytes, out int cipherStart, out int aadLength)
    {
        // The prefix is 16 bytes: 8 of magic, then version, kind, cipher type and compression type
        // bytes, then a 4-byte little-endian header length.
        if (bytes.Length < Prefix || !bytes.AsSpan(0, 8).SequenceEqual(PackedFormat.Magic))
        {
            throw new PackedDataException("独自形式のファイルではありません");
        }

        if (bytes[8] != PackedFormat.Version)
        {
            throw new PackedDataException($"形式の版が違います（{bytes[8]}）");
        }

        // Bytes 10 and 11 are the cipher and compression types, and only the value 1 is accepted
        // for each.
        if (bytes[10] != 1 || bytes[11] != 1)
        {
            throw new PackedDataException("暗号・圧縮の種類が不明です");
        }

        var headerLength = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(12));
        // This ensures the header, nonce and tag all fit in the file. For example, a 40-byte
        // header needs at least 16+40+12+16 = 84 bytes.
        if (headerLength <= 0 || Prefix + headerLength + PackedFormat.NonceBytes + PackedFormat.TagBytes > bytes.Length)
        {
            throw new PackedDataException("ヘッダーの長さが不正です");
        }

        var header = PackedHeader.FromBytes(bytes.AsSpan(Prefix, headerLength));
        // The kind is stored twice, once in the prefix and once in the header, and the two must
        // agree.
        if (bytes[9] != (byte)header.Kind)
        {
            throw new PackedDataException("データの型が一致しません");
        }

        // The associated data covers everything before the tag: prefix, header and nonce. Editing
        // any of them makes decryption fail. With a 40-byte header, aadLength is 68, cipherStart
        // is 84, and the file must be exactly 84 + PackedLength bytes.
        aadLength = Prefix + headerLength + PackedFormat.NonceBytes;
        cipherStart = aadLength + PackedFormat.TagBytes;
        // Trailing or missing bytes are rejected here, before any key is derived.
        if (bytes.Length != cipherStart + header.PackedLength)
        {
            throw new PackedDataException("ファイルの長さが合いません");
        }

        return header;
    }

    /// <summary>復号して本体を戻す（鍵が違う・書き換わりは例外）。<paramref name="fileName"/> は鍵を導くファイル名。</summary>
    private static (PackedHeader Header, byte[] Body) OpenBody(byte[] bytes, string fileName, ReadOnlySpan<byte> masterKey)
    {
        var header = ParseHeader(bytes, out var cipherStart, out var aadLength);

        // The 12-byte nonce ends at aadLength, the 16-byte tag follows it, and the ciphertext
        // follows the tag.
        var nonce = bytes.AsSpan(aadLength - PackedFormat.NonceBytes, PackedFormat.NonceBytes);
        var tag = bytes.AsSpan(aadLength, PackedFormat.TagBytes);
        var cipher = bytes.AsSpan(cipherStart, header.PackedLength);
        var aad = bytes.AsSpan(0, aadLength);

        // The key comes from the name argument, not from wherever the bytes were read, so opening
        // from bytes needs the original file name.
        var fileKey = PackedFormat.FileKeyFor(masterKey, fileName);
        // GCM output is the same length as its input, so a buffer of PackedLength bytes holds the
        // whole compressed body.
        var compressed = new byte[header.PackedLength];
        try
        {
            using var aes = new AesGcm(fileKey, PackedFormat.TagBytes);
            // Decrypt checks the tag, and then throws CryptographicException on a wrong master
            // key, a wrong file name or any altered byte. That exception is rewrapped below as
            // PackedDataException.
            aes.Decrypt(nonce, cipher, tag, compressed, aad);
        }
        catch (CryptographicException e)
        {
            throw new PackedDataException("データを開けません（鍵が合わないか、ファイルが壊れています）", e);
        }
        finally
        {
            // The derived key is wiped whether decryption succeeds or fails.
            Array.Clear(fileKey);
        }

        var body = Decompress(compressed, header.BodyLength);
        // The compressed plaintext is wiped once expanded. The returned body is not wiped here; it
        // belongs to the caller.
        Array.Clear(compressed);
        return (header, body);
    }

    /// <summary>Brotli で展開し、長さがちょうど合うかを検める。</summary>
    internal static byte[] Decompress(byte[] packed, int bodyLength)
    {
        var output = new byte[bodyLength];
        // ReadAtLeast with throwOnEndOfStream false returns a short count instead of throwing. The
        // ReadByte that follows must then report end of stream, so the output is exactly
        // BodyLength bytes.
        using (var stream = new BrotliStream(new MemoryStream(packed, writable: false), CompressionMode.Decompress))
        {
            // 足りなくても余っても失敗。
            if (stream.ReadAtLeast(output, output.Length, throwOnEndOfStream: false) != output.Length
                || stream.ReadByte() != -1)
            {
                throw new PackedDataException("本体の長さが合いません");
            }
        }

        return output;
    }

    private static MeshTable ParseMesh(PackedHeader h, byte[] body) =>
        ParseMeshBody(h.ColumnCount, h.Scale, h.RecordCount, body);

    private static GridTable ParseGrid(PackedHeader h, byte[] body) =>
        ParseGridBody(h.Scale, h.RecordCount, body);

    /// <summary>メッシュの本体を読む。</summary>
    internal static MeshTable ParseMeshBody(
        int columnCount, int scaleExpected, long recordCount, byte[] body)
    {
        // p is the body cursor shared by R32 and RArr; the layout is read strictly in order.
        var p = 0;

        int R32()
        {
            if (p + 4 > body.Length)
            {
                throw new PackedDataException("本体が短すぎます");
            }

            var v = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(p));
            p += 4;
            return v;
        }

        int[] RArr(int n)
        {
            // n comes from the file. Negative counts are refused, and the long multiplication
            // stops a huge count from overflowing before the bounds check.
            if (n < 0 || p + (long)n * 4 > body.Length)
            {
                throw new PackedDataException("本体が短すぎます");
            }

            var arr = new int[n];
            var span = body.AsSpan(p, n * 4);
            // On little-endian hosts the raw bytes are copied straight into the int array.
            // Otherwise each value is decoded one by one, which gives the same numbers.
            if (BitConverter.IsLittleEndian)
            {
                span.CopyTo(MemoryMarshal.AsBytes(arr.AsSpan()));
            }
            else
            {
                for (var i = 0; i < n; i++)
                {
                    arr[i] = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(span[(i * 4)..]);
                }
            }

            p += n * 4;
            return arr;
        }

        var layerCount = R32();
        var cols = R32();
        var scale = R32();
        // The column count and scale at the start of the body must equal those in the header,
        // which the associated data also authenticates.
        if (cols != columnCount || scale != scaleExpected)
        {
            throw new PackedDataException("本体とヘッダーが一致しません");
        }

        // A mesh body allows 1 to 3 columns, matching MaxColumns, and 1 to 1024 layers.
        if (cols < 1 || cols > PackedFormat.MaxColumns || layerCount is < 1 or > 1024)
        {
            throw new PackedDataException("本体の値が不正です");
        }

        var layers = new MeshTable.Layer[layerCount];
        var total = 0L;
        var lastYear = int.MinValue;
        for (var L = 0; L < layerCount; L++)
        {
            var year = R32();
            // Years must strictly increase, with duplicates rejected. GetLayer depends on this for
            // its binary search over years.
            if (year <= lastYear)
            {
                throw new PackedDataException("層の並びが不正です");
            }

            lastYear = year;
            var count = R32();
            var codes = RArr(count);
            // Codes within a layer must strictly increase, as Layer.IndexOf's binary search needs.
            // A layer with 0 or 1 codes skips the loop, so empty layers are allowed.
            for (var i = 1; i < count; i++)
            {
                if (codes[i] <= codes[i - 1])
                {
                    throw new PackedDataException("メッシュコードの並びが不正です");
                }
            }

            // Each column holds exactly count values, aligned by index with codes.
            var columns = new int[cols][];
            for (var c = 0; c < cols; c++)
            {
                columns[c] = RArr(count);
            }

            layers[L] = new MeshTable.Layer(year, codes, columns);
            total += count;
        }

        // The whole body must be consumed, and the summed layer counts must equal the header's
        // RecordCount. For example, layers of 10 and 5 codes require RecordCount 15.
        if (p != body.Length || total != recordCount)
        {
            throw new PackedDataException("本体の件数が合いません");
        }

        return new MeshTable(cols, scale, layers);
    }

    /// <summary>格子の本体を読む。</summary>
    internal static GridTable ParseGridBody(int scaleExpected, long recordCount, byte[] body)
    {
        // The fixed head is six Int32 values: row bounds, column bounds, scale and the missing
        // marker.
        if (body.Length < 6 * 4)
        {
            throw new PackedDataException("本体が短すぎます");
        }

        var rowMin = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(0));
        var rowMax = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(4));
        var colMin = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(8));
        var colMax = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(12));
        var scale = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(16));
        var missing = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(20));
        // The missing marker in the body must be int.MinValue, the same value GridTable treats as
        // empty.
        if (scale != scaleExpected || missing != PackedFormat.GridMissing || rowMax < rowMin || colMax < colMin)
        {
            throw new PackedDataException("本体とヘッダーが一致しません");
        }

        // Ranges are inclusive: rows 10..12 and columns 0..3 give 3×4 = 12 cells and a body of
        // 24+48 = 72 bytes. The cap of 536,870,911 cells keeps total×4 at or below 2,147,483,644,
        // inside int range.
        var total = (long)(rowMax - rowMin + 1) * (colMax - colMin + 1);
        // 値は行-列順。本体の長さと一致するときだけ場を取る。
        if (total > 536_870_911L || body.Length != 24 + total * 4)
        {
            throw new PackedDataException("本体の長さが合いません");
        }

        var values = new int[total];
        var span = body.AsSpan(24);
        if (BitConverter.IsLittleEndian)
        {
            span.CopyTo(MemoryMarshal.AsBytes(values.AsSpan()));
        }
        else
        {
            for (var i = 0; i < total; i++)
            {
                values[i] = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(span[(i * 4)..]);
            }
        }

        var table = new GridTable(rowMin, rowMax, colMin, colMax, scale, values);
        // ValidCount counts only non-missing cells, so RecordCount in the header must equal the
        // number of filled cells, not the grid size.
        if (table.ValidCount != recordCount)
        {
            throw new PackedDataException("本体の件数が合いません");
        }

        return table;
    }
}
