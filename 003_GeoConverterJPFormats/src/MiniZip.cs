/*
 * Reads and writes ZIP archives held wholly in byte arrays. Unzip finds the end record by scanning
 * backward and walks the central directory. For each entry it passes the local header offset and
 * sizes to Extract, which returns stored bytes or hands DEFLATE data to Inflate. A null from
 * either skips only that entry. Zip writes stored local entries into one stream while building the
 * central directory in another, then appends the directory and the end record. Both directions
 * share the little-endian helpers and the CRC table.
 */
using System.IO.Compression;
using System.Text;

namespace GeoConverterJP.Formats;

/// <summary>
/// GeoConverterJP 用の最小 ZIP。
/// 解凍（Unzip）は末尾の終端レコードから中央ディレクトリを引き、各エントリを独立して展開する
/// （無圧縮と DEFLATE に対応。展開できないエントリは飛ばす）。ファイル名は UTF-8 として読む。
/// 作成（Zip）は全エントリを無圧縮で書く。
/// </summary>
public static class MiniZip
{
    private static readonly uint[] CrcTable = BuildTable();

    /// <summary>
    /// Builds the usual reflected CRC-32 lookup table once: entry i is byte i shifted through eight
    /// polynomial steps.
    /// </summary>
    private static uint[] BuildTable()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var c = i;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    /// <summary>ZIP のバイト列からエントリを展開する。</summary>
    public static List<Entry> Unzip(byte[] bytes)
    {
        // The end record alone takes 22 bytes, so nothing that short can hold an entry.
        if (bytes.Length <= 22)
            throw new GeoFileException(GeoFileErrorKind.ZipFailed, "データが小さすぎます");
        var eocd = FindEocd(bytes) ?? throw new GeoFileException(GeoFileErrorKind.ZipFailed, "ZIP の終端レコードが見つかりません");
        var count = U16(bytes, eocd + 10);
        // A stored offset above int.MaxValue wraps negative in the unchecked cast and is rejected
        // below.
        var cdOffset = (int)U32(bytes, eocd + 16);
        if (cdOffset < 0 || cdOffset >= bytes.Length)
            throw new GeoFileException(GeoFileErrorKind.ZipFailed, "中央ディレクトリの位置が不正です");
        var result = new List<Entry>();
        int p = cdOffset;
        for (int i = 0; i < count; i++)
        {
            // Stops at the first truncated or unsigned record but keeps the entries already read.
            if (p + 46 > bytes.Length || U32(bytes, p) != 0x02014b50)
                break;
            int method = U16(bytes, p + 10), compSize = (int)U32(bytes, p + 20), uncompSize = (int)U32(bytes, p + 24);
            int nameLen = U16(bytes, p + 28), extraLen = U16(bytes, p + 30), cmtLen = U16(bytes, p + 32);
            int localOffset = (int)U32(bytes, p + 42);
            if (p + 46 + nameLen > bytes.Length) break;
            var name = Encoding.UTF8.GetString(bytes, p + 46, nameLen);
            // Sizes come from the central directory; the local header is read only to find where
            // the data starts.
            var data = Extract(bytes, localOffset, method, compSize, uncompSize);
            if (data != null) result.Add(new Entry(name, data));
            // A central record is 46 fixed bytes plus its name, extra and comment fields.
            p += 46 + nameLen + extraLen + cmtLen;
        }
        // Fails only when no entry at all could be extracted.
        if (result.Count == 0)
            throw new GeoFileException(GeoFileErrorKind.ZipFailed, "展開できるファイルがありません");
        return result;
    }

    private static byte[]? Extract(byte[] b, int localOffset, int method, int compSize, int uncompSize)
    {
        if (localOffset < 0 || localOffset + 30 > b.Length || U32(b, localOffset) != 0x04034b50)
            return null;
        int nameLen = U16(b, localOffset + 26), extraLen = U16(b, localOffset + 28);
        int dataStart = localOffset + 30 + nameLen + extraLen;
        if (dataStart < 0 || compSize < 0 || dataStart + compSize > b.Length) return null;
        var comp = new byte[compSize];
        Array.Copy(b, dataStart, comp, 0, compSize);
        return method switch
        {
            0 => comp, // 無圧縮
            8 => Inflate(comp, uncompSize), // DEFLATE
            _ => null
        };
    }

    private static byte[]? Inflate(byte[] comp, int uncompSize)
    {
        if (uncompSize < 0) return null;
        try
        {
            using var ms = new MemoryStream(comp);
            using var ds = new DeflateStream(ms, CompressionMode.Decompress);
            // Initial capacity is capped at 64 KiB so a large declared size does not preallocate.
            using var out1 = new MemoryStream(Math.Min(uncompSize, 65536));
            var buf = new byte[81920];
            int n;
            while ((n = ds.Read(buf, 0, buf.Length)) > 0)
            {
                // 中央ディレクトリの非圧縮サイズを超えるエントリは展開しない
                if (out1.Length + n > uncompSize) return null;
                out1.Write(buf, 0, n);
            }
            // An entry that inflates to zero bytes returns null and is skipped like a corrupt one.
            return out1.Length > 0 ? out1.ToArray() : null;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    private static int? FindEocd(byte[] b)
    {
        // コメントなし（22 バイト固定）の位置から始め、末尾 65,535 バイトのコメント分まで遡る。
        int last = b.Length - 22, start = Math.Max(0, b.Length - (22 + 65535));
        // Scanning backward returns the signature nearest the end of the data.
        for (int i = last; i >= start; i--)
            if (U32(b, i) == 0x06054b50) return i;
        return null;
    }

    /// <summary>エントリ列から ZIP のバイト列を作る（名前は UTF-8・渡された順・無圧縮）。</summary>
    public static byte[] Zip(IEnumerable<(string Name, byte[] Data)> entries)
    {
        using var file = new MemoryStream();
        using var cd = new MemoryStream();
        int count = 0;
        foreach ((string name, byte[] data) in entries)
        {
            var nameBytes = Encoding.UTF8.GetBytes(name);
            uint crc = Crc32(data);
            uint compSize = (uint)data.Length;
            // Records where this local header starts so the central entry can point back to it.
            uint offset = (uint)file.Length;
            // Local File Header
            Le32(file, 0x04034b50); Le16(file, 20); Le16(file, 0x0800);
            Le16(file, 0); Le16(file, 0); Le16(file, 33); Le32(file, crc);
            // Method 0 (stored), so the compressed and uncompressed sizes are both the data
            // length.
            Le32(file, compSize); Le32(file, compSize);
            Le16(file, nameBytes.Length); Le16(file, 0);
            file.Write(nameBytes);
            file.Write(data);
            // Central Directory Entry
            Le32(cd, 0x02014b50); Le16(cd, 20); Le16(cd, 20);
            Le16(cd, 0x0800); Le16(cd, 0); Le16(cd, 0); Le16(cd, 33); Le32(cd, crc);
            Le32(cd, compSize); Le32(cd, compSize);
            Le16(cd, nameBytes.Length); Le16(cd, 0); Le16(cd, 0);
            Le16(cd, 0); Le16(cd, 0); Le32(cd, 0);
            // Unzip follows this offset through Extract to reach the local header.
            Le32(cd, offset);
            cd.Write(nameBytes);
            count++;
        }
        uint cdSize = (uint)cd.Length;
        // The directory starts right after the last local entry's data.
        uint cdOffset = (uint)file.Length;
        // Rewinds cd so CopyTo copies it from its first byte.
        cd.Position = 0;
        cd.CopyTo(file);
        Le32(file, 0x06054b50); Le16(file, 0); Le16(file, 0);
        // Count is written for this disk and in total; Unzip reads the total.
        Le16(file, count); Le16(file, count);
        Le32(file, cdSize); Le32(file, cdOffset);
        Le16(file, 0);
        return file.ToArray();
    }

    /// <summary>
    /// Reads past the end return 0 instead of throwing, so signature checks on truncated input
    /// simply fail.
    /// </summary>
    private static int U16(byte[] b, int o) => (o + 1) < b.Length ? b[o] | (b[o + 1] << 8) : 0;

    private static uint U32(byte[] b, int o) =>
        (o + 3) < b.Length ? b[o] | ((uint)b[o + 1] << 8) | ((uint)b[o + 2] << 16) | ((uint)b[o + 3] << 24) : 0;

    private static void Le16(Stream s, int v) { s.WriteByte((byte)(v & 0xFF)); s.WriteByte((byte)((v >> 8) & 0xFF)); }
    private static void Le32(Stream s, uint v) { s.WriteByte((byte)(v & 0xFF)); s.WriteByte((byte)((v >> 8) & 0xFF)); s.WriteByte((byte)((v >> 16) & 0xFF)); s.WriteByte((byte)((v >> 24) & 0xFF)); }

    /// <summary>CRC-32（テーブル引き）。</summary>
    public static uint Crc32(byte[] data)
    {
        // Starting at all ones and inverting at the end gives the standard CRC-32; empty data
        // returns 0.
        uint c = 0xFFFFFFFFu;
        foreach (var x in data) c = CrcTable[(c ^ x) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }

    /// <summary>ZIP 内の 1 ファイル。</summary>
    public sealed record Entry(string Name, byte[] Data);
}
