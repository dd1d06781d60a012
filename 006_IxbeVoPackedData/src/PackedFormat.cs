/*
 * Defines the gpd layout constants, derives a per-file AES key from a master key, and encodes and
 * decodes the plain header that sits in front of the encrypted body. ToBytes and FromBytes must
 * keep the same field order and widths. FromBytes rejects any leftover byte, unknown kind or
 * non-positive size with PackedDataException. FileKeyFor has no state: the same master key and
 * file name always give the same 32-byte key, whatever directory the path names.
 */
namespace IxbeVo.PackedData;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// 独自形式（gpd）の定数と鍵の導き方。<para/>
/// <para>先頭 = <see cref="Magic"/> | 形式の版 | 中身の種類 | 暗号の種類 | 圧縮の種類 |
/// ヘッダーの長さ | ヘッダー | ナンス | 認証タグ | 暗号文</para>
/// <para>本体（Brotli で圧縮し AES-GCM で封じる）:
/// メッシュ = 層数 | 列の数 | 倍率 | { 年次 | 数 | コード列 | 列の数 分の値の列 }<br/>
/// 格子 = 行下端 | 行上端 | 列左端 | 列右端 | 倍率 | 空欄の標 | 行-列順の値</para>
/// </summary>
public static class PackedFormat
{
    /// <summary>ファイルの先頭の印。</summary>
    public static ReadOnlySpan<byte> Magic => "GCVDPAK1"u8;

    /// <summary>形式の版。</summary>
    public const byte Version = 1;

    /// <summary>ファイルの拡張子。</summary>
    public const string Extension = ".gpd";

    /// <summary>
    /// 鍵を導く仕組みの版の印。
    /// マスター鍵とファイル名から HMAC-SHA256 でファイルごとの鍵を導く。
    /// </summary>
    public const string KeyScheme = "gcvd-pack-v1";

    /// <summary>メッシュの値の倍率（整数 ÷ 倍率 が実数）。</summary>
    public const int MeshScale = 1000000;

    /// <summary>格子の値の倍率。</summary>
    public const int GridScale = 10000;

    /// <summary>格子の空欄の標。</summary>
    public const int GridMissing = int.MinValue;

    /// <summary>AES-GCM のナンスの長さ。</summary>
    public const int NonceBytes = 12;

    /// <summary>認証タグの長さ。</summary>
    public const int TagBytes = 16;

    /// <summary>メッシュが持つ列の上限。</summary>
    public const int MaxColumns = 3;

    /// <summary>ファイルごとの鍵を 32 バイト導く。<paramref name="fileName"/> はファイル名の部分だけを小文字にして使う。</summary>
    public static byte[] FileKeyFor(ReadOnlySpan<byte> masterKey, string fileName)
    {
        // Master keys shorter than 32 bytes are refused before hashing. Longer keys are passed to
        // HMAC unchanged.
        if (masterKey.Length < 32)
        {
            throw new ArgumentException("マスター鍵は 32 バイト以上", nameof(masterKey));
        }

        // Only the file name, lowercased with the invariant culture, goes into the key. So
        // "dir/Area.GPD" and "area.gpd" give the same key, but renaming the file to anything else
        // changes the key and the body no longer decrypts.
        var name = Path.GetFileName(fileName).ToLowerInvariant();
        // HMAC-SHA256 always yields 32 bytes, which is the AES-256 key size the reader passes to
        // AesGcm. The hashed message is the scheme string, a colon and the name, for example
        // "gcvd-pack-v1:area.gpd".
        return HMACSHA256.HashData(masterKey, Encoding.UTF8.GetBytes($"{KeyScheme}:{name}"));
    }
}

/// <summary>
/// 独自形式のファイルを開くときの失敗。<para/>
/// 原因（鍵が違う／壊れている／古い版だった 等）は文に書く。
/// </summary>
public sealed class PackedDataException : IOException
{
    /// <summary>
    /// Deriving from IOException means a caller that catches IOException also catches every format,
    /// key and integrity failure raised by this library.
    /// </summary>
    public PackedDataException(string message)
        : base(message)
    {
    }

    public PackedDataException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// ヘッダー（暗号化されず、中身を開けずに読める）。
/// </summary>
public sealed class PackedHeader
{
    /// <summary>札（キーと値の組）。</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Tags { get; init; } = [];

    /// <summary>
    /// After FromBytes this is only Mesh or Grid. The reader also compares it with the separate
    /// kind byte in the file prefix.
    /// </summary>
    public PackedKind Kind { get; init; }

    /// <summary>列の数。</summary>
    public byte ColumnCount { get; init; }

    /// <summary>倍率。</summary>
    public int Scale { get; init; }

    /// <summary>圧縮前の本体の長さ。</summary>
    public int BodyLength { get; init; }

    /// <summary>暗号文の長さ。</summary>
    public int PackedLength { get; init; }

    /// <summary>記録の数。</summary>
    public long RecordCount { get; init; }

    /// <summary>
    /// Scans the tags in order and returns the value of the first key that matches exactly
    /// (ordinal, case-sensitive). Later duplicates are never returned, and a missing key gives
    /// null.
    /// </summary>
    public string? Tag(string key)
    {
        foreach (var t in Tags)
        {
            if (t.Key == key)
            {
                return t.Value;
            }
        }

        return null;
    }

    // 並び（リトルエンディアン）: 種類 | 列の数 | 倍率 | 本体の長さ | 暗号文の長さ | 記録の数 |
    //                           札の数 | { キー | 値 }（長さ 2 バイト ＋ UTF-8）

    internal byte[] ToBytes()
    {
        // The header is built in memory first so that its total length is known and can be written
        // into the file prefix ahead of it.
        using var ms = new MemoryStream();
        // One 8-byte scratch buffer serves every width; each writer copies out only the bytes it
        // filled.
        var buffer = new byte[8];

        void WriteInt32(int value)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
            ms.Write(buffer, 0, 4);
        }

        void WriteInt64(long value)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(buffer, value);
            ms.Write(buffer, 0, 8);
        }

        void WriteString(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            // The length prefix is two bytes, so a key or value longer than 65535 UTF-8 bytes is
            // refused rather than cut short.
            if (bytes.Length > ushort.MaxValue)
            {
                throw new ArgumentException("札が長すぎます");
            }

            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(buffer, (ushort)bytes.Length);
            ms.Write(buffer, 0, 2);
            ms.Write(bytes);
        }

        // The fixed part is 1+1+4+4+4+8 = 22 bytes, followed by a 2-byte tag count and each tag as
        // two length-prefixed strings. For example, one tag ("a","bc") adds 2+1+2+2 = 7 bytes,
        // giving 31 bytes in all.
        ms.WriteByte((byte)Kind);
        ms.WriteByte(ColumnCount);
        WriteInt32(Scale);
        WriteInt32(BodyLength);
        WriteInt32(PackedLength);
        WriteInt64(RecordCount);

        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(buffer, (ushort)Tags.Count);
        ms.Write(buffer, 0, 2);
        foreach (var (key, value) in Tags)
        {
            WriteString(key);
            WriteString(value);
        }

        return ms.ToArray();
    }

    internal static PackedHeader FromBytes(ReadOnlySpan<byte> span)
    {
        // ローカル関数から span は使えないので、配列に写してから読む。
        var b = span.ToArray();
        // p is the read cursor shared by all the local readers. Each reader checks the remaining
        // length before advancing, so truncated input raises the "too short" PackedDataException
        // instead of an index error.
        var p = 0;

        byte Byte()
        {
            if (p + 1 > b.Length)
            {
                throw Short();
            }

            return b[p++];
        }

        int Int()
        {
            if (p + 4 > b.Length)
            {
                throw Short();
            }

            var v = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(p));
            p += 4;
            return v;
        }

        long Long()
        {
            if (p + 8 > b.Length)
            {
                throw Short();
            }

            var v = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(p));
            p += 8;
            return v;
        }

        ushort UShort()
        {
            if (p + 2 > b.Length)
            {
                throw Short();
            }

            var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p));
            p += 2;
            return v;
        }

        string String()
        {
            var len = UShort();
            // The string length comes from the data, so it is checked against the bytes that
            // remain before any decoding.
            if (p + len > b.Length)
            {
                throw Short();
            }

            var s = Encoding.UTF8.GetString(b, p, len);
            p += len;
            return s;
        }

        var kind = (PackedKind)Byte();
        var columnCount = Byte();
        var scale = Int();
        var bodyLength = Int();
        var packedLength = Int();
        var recordCount = Long();
        var tagCount = UShort();
        // tagCount is at most 65535, so the preallocated capacity stays bounded even for hostile
        // input.
        var tags = new List<KeyValuePair<string, string>>(tagCount);
        for (var i = 0; i < tagCount; i++)
        {
            var key = String();
            var value = String();
            tags.Add(new KeyValuePair<string, string>(key, value));
        }

        // Every byte must be consumed. Bytes left after the last tag mean the header length in the
        // prefix disagrees with the content.
        if (p != b.Length)
        {
            throw new PackedDataException("ヘッダーの長さが合いません");
        }

        // Kind is cast from a raw byte, so any value other than Mesh or Grid is caught here.
        if (kind is not (PackedKind.Mesh or PackedKind.Grid))
        {
            throw new PackedDataException("データの型が不明です");
        }

        // Zero or negative lengths and scales are refused. ColumnCount and RecordCount are not
        // checked here; the body parsers compare them against the body.
        if (bodyLength <= 0 || packedLength <= 0 || scale <= 0)
        {
            throw new PackedDataException("ヘッダーの値が不正です");
        }

        return new PackedHeader
        {
            Kind = kind,
            ColumnCount = columnCount,
            Scale = scale,
            BodyLength = bodyLength,
            PackedLength = packedLength,
            RecordCount = recordCount,
            Tags = tags,
        };
    }

    private static PackedDataException Short() => new("ヘッダーが短すぎます");
}
