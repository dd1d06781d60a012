/*
 * Reads a GeoTIFF header from memory and turns its placement tags into a feature set of corner
 * points. Read checks the byte order and version, then walks the first IFD through TagReader. It
 * keeps SHORT, LONG/LONG8 and DOUBLE tag values in three dictionaries keyed by tag id. From these
 * it takes the image size, the raster type, the EPSG code and an affine transform, and hands them
 * to WorldFileFormat.Points. LastReadNote is per-thread state that Read clears first and sets only
 * when no CRS can be resolved.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GeoConverterJP.Formats;

/// <summary>
/// GeoTIFF（TIFF／BigTIFF）の位置情報を読む。
/// 位置情報は ModelTransformation、または ModelTiepoint と ModelPixelScale から取り出し、
/// GeoKey（RasterType・ProjectedCSType／GeographicType）から座標系を判定する。
/// 先頭 16 MB のみを使い、画素は読まない。
/// </summary>
public static class GeoTiffFormat
{
    /// <summary>
    /// 直近の読み取りで GeoKey から座標系を定められなかったとき、入力座標系を選ぶよう促す文言を置く。
    /// 定められたときは空文字。
    /// </summary>
    [ThreadStatic] public static string LastReadNote;

    public static GeoFeatureSet Read(byte[] data)
    {
        // Cleared first so that a note from an earlier read on the same thread never outlives a
        // successful read.
        LastReadNote = "";
        // Tags whose data lie past the 16 MB cap fail the bounds checks below and are skipped.
        var buf = data.Length > 16 * 1024 * 1024 ? data[..(16 * 1024 * 1024)] : data;
        if (buf.Length < 8 || (buf[0] != 'I' || buf[1] != 'I') && (buf[0] != 'M' || buf[1] != 'M'))
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "TIFF ではありません");
        var r = new TagReader(buf, buf[0] == 'I');
        int version = r.U16(2);

        long entriesStart, n; int entry = 12, countSize = 4;
        bool isBig = version == 43;
        if (isBig)                                              // BigTIFF
        {
            if (buf.Length < 16) throw new GeoFileException(GeoFileErrorKind.ParseFailed, "TIFF ではありません");
            long firstIfd = r.U64(8);
            // U64 casts to long, so offsets of 2^63 or more come back negative and are rejected
            // here.
            if (firstIfd < 0 || firstIfd > buf.Length - 8)
                throw new GeoFileException(GeoFileErrorKind.ParseFailed, "TIFF ではありません");
            n = r.U64(firstIfd);
            entriesStart = firstIfd + 8; entry = 20; countSize = 8;
        }
        else if (version == 42)
        {
            long firstIfd = r.U32(4);
            if (firstIfd + 2 > buf.Length)
                throw new GeoFileException(GeoFileErrorKind.ParseFailed, "TIFF ではありません");
            n = r.U16(firstIfd); entriesStart = firstIfd + 2;
        }
        else throw new GeoFileException(GeoFileErrorKind.ParseFailed, "TIFF ではありません");

        var sz = new Dictionary<int, int> { [1] = 1, [2] = 1, [3] = 2, [4] = 4, [5] = 8, [6] = 1, [7] = 1,
            [8] = 2, [9] = 4, [10] = 8, [11] = 4, [12] = 8, [16] = 8, [17] = 8, [18] = 8 };
        var dbl = new Dictionary<int, double[]>(); var sht = new Dictionary<int, long[]>(); var ints = new Dictionary<int, long[]>();
        // Only the first IFD is scanned; the link to the next IFD is never followed.
        for (long i = 0; i < n; i++)
        {
            long at = entriesStart + i * entry;
            // A truncated directory stops the scan without throwing, and the tags read so far are
            // kept.
            if (at + entry > buf.Length) break;
            int id = r.U16(at), ty = r.U16(at + 2);
            long cnt = isBig ? r.U64(at + 4) : r.U32(at + 4);
            if (cnt < 0 || cnt > buf.Length) continue;
            // The byte length is type size times count: a DOUBLE with count 16 gives 128 bytes,
            // and unknown types count as 1 byte each.
            long len = (sz.TryGetValue(ty, out int s) ? s : 1) * cnt;
            long valueAt = at + 4 + countSize;
            // countSize also equals the width of the inline value field (4 classic, 8 BigTIFF), so
            // a value that fits sits in the entry itself and a longer one is reached through an
            // offset.
            long o = len <= countSize ? valueAt : (isBig ? r.U64(valueAt) : r.U32(valueAt));
            if (o < 0 || o > buf.Length - len) continue;
            switch (ty)
            {
                case 3: sht[id] = Enumerable.Range(0, (int)cnt).Select(k => (long)r.U16(o + 2 * k)).ToArray(); break;
                case 4: ints[id] = Enumerable.Range(0, (int)cnt).Select(k => r.U32(o + 4 * k)).ToArray(); break;
                case 16: ints[id] = Enumerable.Range(0, (int)cnt).Select(k => r.U64(o + 8 * k)).ToArray(); break;
                case 12: dbl[id] = Enumerable.Range(0, (int)cnt).Select(k => r.F64(o + 8 * k)).ToArray(); break;
            }
        }

        var width = FirstValue(sht, ints, 0x0100);              // ImageWidth
        var height = FirstValue(sht, ints, 0x0101);             // ImageLength

        int? epsgCode = null;
        bool pixelIsPointDecl = false;
        if (sht.TryGetValue(0x87AF, out var gk) && gk.Length >= 4)     // GeoKeyDirectory
        {
            // gk[3] is the key count from the directory header, and each key is four shorts (id,
            // location, count, value) starting at index 4.
            for (long p = 0; p < gk[3]; p++)
            {
                if (4 + 4 * p + 4 > gk.Length) break;
                var id = gk[4 + 4 * p]; var loc = gk[5 + 4 * p]; var val = gk[7 + 4 * p];
                // Location 0 means the value is held in the key itself; a raster type of 2 selects
                // PixelIsPoint, and any other value keeps the area default.
                if (id == 1025 && loc == 0) pixelIsPointDecl = val == 2;
                // Undefined (0) and user-defined (32767) codes are skipped, and when both CS keys
                // are present the later one wins.
                if ((id == 2048 || id == 3072) && loc == 0 && val is not (0 or 32767))
                    epsgCode = (int)val;
            }
        }

        double sx = 0, sy = 0, ax = 0, by = 0, ox = 0, oy = 0;
        // Only the x row (indices 0, 1, 3) and the y row (4, 5, 7) of the 4x4 matrix are used,
        // which gives a 2D affine transform.
        if (dbl.TryGetValue(0x85D8, out var xf) && xf.Length >= 8)    // ModelTransformation
        { sx = xf[0]; ax = xf[1]; ox = xf[3]; sy = xf[4]; by = xf[5]; oy = xf[7]; }
        else if (dbl.TryGetValue(0x8482, out var tp) && tp.Length >= 6 && dbl.TryGetValue(0x830E, out var sc) && sc.Length >= 2)   // ModelTiepoint＋ModelPixelScale
        { sx = sc[0]; by = -sc[1]; ox = tp[3] - tp[0] * sx; oy = tp[4] - tp[1] * by; }
        else throw new GeoFileException(GeoFileErrorKind.ParseFailed, "位置情報（ModelTiepoint／ModelTransformation）の無い TIFF です");

        // PixelIsArea は隅アンカなので画素中心アンカに直す。PixelIsPoint はそのまま
        if (!pixelIsPointDecl) { ox += sx / 2 + ax / 2; oy += sy / 2 + by / 2; }

        // GeoKey の EPSG から座標系を復元できれば、その座標系が投影座標かどうかを渡す
        bool assumeProjected = true;
        var epsgText = epsgCode?.ToString(CultureInfo.InvariantCulture);
        var set = new GeoFeatureSet { EncodingName = "UTF-8" };
        if (epsgCode is { } e && CrsWkt.CoordRefFromEpsg(e) is { } crs)
        {
            set.SourceCRS = crs;
            set.SourceCRSOrigin = $"GeoKey EPSG:{epsgText}";
            assumeProjected = crs.Zone.IsProjected;
        }
        else
        {
            LastReadNote = $"GeoKey の座標系（EPSG {epsgText ?? "無し"}）を判定できません。入力座標系を選んでください（第4巻 12 章）";
            // Without a CRS, an origin inside ±180/±90 is taken as degrees: ox 139.7 with oy 35.6
            // counts as geographic, while ox 30000 counts as projected.
            assumeProjected = !(Math.Abs(ox) <= 180 && Math.Abs(oy) <= 90);
        }

        set.Features = WorldFileFormat.Points(sx, sy, ax, by, ox, oy,
            (int?)width, (int?)height, assumeProjected);
        set.Headers = ["px", "py"];
        // A missing width or height prints as 0, and a missing EPSG code prints as a dash.
        set.Info = $"GeoTIFF {width.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)}×{height.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)} EPSG={epsgText ?? "-"} " +
            $"{(pixelIsPointDecl ? "PixelIsPoint" : "PixelIsArea")} A={WorldFileFormat.SwiftDescription(sx)} E={WorldFileFormat.SwiftDescription(by)} " +
            $"C={WorldFileFormat.SwiftDescription(ox)} F={WorldFileFormat.SwiftDescription(oy)}";
        return set;
    }

    /// <summary>
    /// Prefers the SHORT form of a tag, falls back to LONG/LONG8, and returns null when neither
    /// holds a value.
    /// </summary>
    internal static long? FirstValue(Dictionary<int, long[]> s, Dictionary<int, long[]> l, int tag)
    { if (!s.TryGetValue(tag, out var a) || a.Length == 0)
            return l.TryGetValue(tag, out var b) && b.Length > 0 ? b[0] : null; return a[0]; }

    private sealed class TagReader
    {
        public readonly byte[] B;
        public readonly bool Le;
        public TagReader(byte[] b, bool le) { B = b; Le = le; }
        /// <summary>
        /// Offsets are cast to int, which the 16 MB cap keeps in range.
        /// </summary>
        public int U16(long o) => Le ? BinaryPrimitives.ReadUInt16LittleEndian(B.AsSpan((int)o, 2)) : BinaryPrimitives.ReadUInt16BigEndian(B.AsSpan((int)o, 2));
        public long U32(long o) => Le ? BinaryPrimitives.ReadUInt32LittleEndian(B.AsSpan((int)o, 4)) : BinaryPrimitives.ReadUInt32BigEndian(B.AsSpan((int)o, 4));
        public long U64(long o) => Le ? (long)BinaryPrimitives.ReadUInt64LittleEndian(B.AsSpan((int)o, 8)) : (long)BinaryPrimitives.ReadUInt64BigEndian(B.AsSpan((int)o, 8));
        public double F64(long o) => BitConverter.Int64BitsToDouble(Le ? BinaryPrimitives.ReadInt64LittleEndian(B.AsSpan((int)o, 8)) : BinaryPrimitives.ReadInt64BigEndian(B.AsSpan((int)o, 8)));
    }
}
