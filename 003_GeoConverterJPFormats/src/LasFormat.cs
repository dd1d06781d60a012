/*
 * Reads uncompressed LAS point clouds into a GeoFeatureSet with one point feature per record. The
 * coordinate reference system comes from a WKT VLR or a GeoKey VLR; without either, the header
 * offsets decide whether the data is projected, and a note is left in the per-thread LastReadNote.
 * Write takes one output system from a ConversionResultSet and writes it as LAS 1.4 point format 6
 * with a single WKT VLR. It picks offsets rounded to whole units and power-of-ten scales so each
 * coordinate fits a 32-bit integer. For projected data both directions swap axes: the record's X
 * holds the LAS Y value, and its Y holds the LAS X value.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace GeoConverterJP.Formats;

/// <summary>LAS の読み書き。書き出しは ConversionResultSet を取る</summary>
public static class LasFormat
{
    /// <summary>LAS 読込の最大点数。超えた分は読まない</summary>
    public static int Limit = 1000000;

    /// <summary>読み込み時の注意書き（座標参照系が無いときなど）</summary>
    [ThreadStatic]
    public static string LastReadNote;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// These are little-endian readers at absolute offsets. The long offset is cast to int, and a
    /// span that runs past the array throws.
    /// </summary>
    private static int U16(byte[] b, long o) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan((int)o, 2));

    private static long U32(byte[] b, long o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)o, 4));

    private static long U64(byte[] b, long o) => (long)BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan((int)o, 8));

    private static int I32(byte[] b, long o) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan((int)o, 4));

    private static double F64(byte[] b, long o) => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan((int)o, 8)));

    public static GeoFeatureSet Read(byte[] data)
    {
        // Cleared first so that a note from an earlier read on the same thread does not survive.
        LastReadNote = "";
        var b = data;
        // 227 bytes, the LAS 1.0–1.2 header size, covers every fixed header field read below.
        if (b.Length < 227 || b[0] != 'L' || b[1] != 'A' || b[2] != 'S' || b[3] != 'F')
        {
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "LAS ではありません（署名 LASF が無い）。LAZ（圧縮）は対象外です（第4巻 11 章）");
        }

        int vMajor = b[24], vMinor = b[25];
        int headerSize = U16(b, 94);
        long dataOffset = U32(b, 96);
        long numVLRs = U32(b, 100);
        // Only the low six bits give the point format; the upper bits are masked off.
        int pointFormat = b[104] & 0x3F;
        int recordLen = U16(b, 105);
        long count = U32(b, 107);
        double sx = F64(b, 131), sy = F64(b, 139), sz = F64(b, 147);
        double ox = F64(b, 155), oy = F64(b, 163), oz = F64(b, 171);
        // LAS 1.4 headers hold a 64-bit point count at byte 247. It replaces the 32-bit count only
        // when it is non-zero, since format 6 files may leave the legacy field at 0, as Write
        // does.
        if (vMinor >= 4 && headerSize >= 375 && b.Length >= 255)
        {
            long c64 = U64(b, 247);
            if (c64 > 0) { count = c64; }
        }

        // VLR から WKT（2112）と GeoTIFF GeoKey（34735）を拾う
        var wkt = "";
        var keys = new List<int>();
        long off = headerSize;
        for (long i = 0; i < numVLRs; i++)
        {
            // Each VLR has a 54-byte header, with the record ID at +18 and the payload length at
            // +20. A payload that runs past the data is cut at the end of the data, not rejected.
            if (off + 54 > b.Length) { break; }
            int uid = U16(b, off + 18);
            int recLen = U16(b, off + 20);
            long end = Math.Min(off + 54 + recLen, b.Length);
            var payload = b[(int)(off + 54)..(int)end];
            if (uid == 2112)
            {
                // The WKT ends at the first NUL byte, or at the end of the payload if there is
                // none.
                int z = Array.IndexOf<byte>(payload, 0);
                wkt = Encoding.UTF8.GetString(payload, 0, z < 0 ? payload.Length : z);
            }
            else if (uid == 34735)
            {
                // The payload is read as little-endian 16-bit values. A later key directory VLR
                // replaces an earlier one.
                keys.Clear();
                for (int k = 0; k + 1 < payload.Length; k += 2) { keys.Add(payload[k] | (payload[k + 1] << 8)); }
            }
            off += 54 + recLen;
        }

        var set = new GeoFeatureSet { EncodingName = "" };
        bool isXY = true;
        // WKT takes priority; GeoKeys are consulted only when there is no WKT or it yields no
        // system.
        var crs = wkt.Length > 0 ? CrsWkt.CoordRefFromWkt(wkt) : null;
        if (crs is null && keys.Count >= 4)
        {
            // The fourth directory value is the key count. Each key then takes four values, read
            // here as ID, location and, at the fourth slot, the code. The guard needs index 7+4i
            // to exist, so key 0 needs at least 8 values.
            int nKeys = keys[3];
            for (int i = 0; i < nKeys; i++)
            {
                if (8 + (i * 4) > keys.Count) { break; }
                int key = keys[4 + (i * 4)], loc = keys[5 + (i * 4)], code = keys[7 + (i * 4)];
                // Keys 2048 and 3072 with location 0 hold an EPSG code inline, and codes 0 and
                // 32767 are skipped. A later match overwrites an earlier one.
                if (key is 2048 or 3072 && loc == 0 && code is not (0 or 32767))
                {
                    if (CrsWkt.CoordRefFromEpsg(code) is { } c) { crs = c; }
                }
            }
        }
        if (crs is { } cr)
        {
            set.SourceCRS = cr;
            set.SourceCRSOrigin = wkt.Length == 0 ? "GeoKey" : "WKT (VLR 2112)";
            isXY = cr.Zone.IsProjected;
        }
        else
        {
            LastReadNote = "VLR に座標参照系（WKT／GeoKey）がありません。入力座標系を選んでください（第4巻 11 章）";
            // This guess uses the offsets: an X offset beyond ±180 or a Y offset beyond ±90 cannot
            // be degrees, so an ox of -35000 is treated as projected.
            isXY = Math.Abs(ox) > 180 || Math.Abs(oy) > 90;
        }

        // Limit caps the number of points read, and SkippedCount below receives the remainder.
        long n = Math.Min(count, Limit);
        set.Features.Capacity = (int)Math.Min(n, int.MaxValue);
        long p = dataOffset;
        for (long i = 0; i < n; i++)
        {
            // Reading stops at truncated data, so fewer than n points may be returned.
            if (p + 12 > b.Length) { break; }
            double x = (I32(b, p) * sx) + ox, y = (I32(b, p + 4) * sy) + oy, z = (I32(b, p + 8) * sz) + oz;
            var attrs = new Dictionary<string, string>();
            // Intensity needs a record length of at least 14. Formats 6 and above keep the return
            // number in the low 4 bits of byte 14 and the classification in byte 16. Older formats
            // use the low 3 bits of byte 14 and the low 5 bits of byte 15.
            if (recordLen >= 14 && p + 14 <= b.Length) { attrs["intensity"] = U16(b, p + 12).ToString(Inv); }
            if (pointFormat >= 6 && p + 17 <= b.Length)
            {
                attrs["classification"] = b[p + 16].ToString(Inv);
                attrs["return"] = (b[p + 14] & 15).ToString(Inv);
            }
            else if (p + 16 <= b.Length)
            {
                attrs["classification"] = (b[p + 15] & 31).ToString(Inv);
                attrs["return"] = (b[p + 14] & 7).ToString(Inv);
            }
            // Names are 1-based record positions.
            var nm = (i + 1).ToString(Inv);
            // For projected data, LAS X goes into the record's Y and LAS Y into its X.
            var pt = isXY ? new GeoPointRecord { X = y, Y = x, Height = z, Name = nm, Attributes = attrs }
                          : new GeoPointRecord { Lon = x, Lat = y, Height = z, Name = nm, Attributes = attrs };
            // The attribute dictionary is copied so the point record and the feature do not share
            // one instance.
            set.Features.Add(new GeoFeatureRecord(Geometry<GeoPointRecord>.Point(pt), nm, new Dictionary<string, string>(attrs)));
            // Advancing by the header's record length steps over any extra bytes per record.
            p += recordLen;
        }
        if (count > Limit) { set.SkippedCount += (int)(count - Limit); }
        set.Headers = ["intensity", "classification", "return"];
        if (set.Features.Count == 0) { throw new GeoFileException(GeoFileErrorKind.NoPoints); }
        set.Info = $"LAS {vMajor.ToString(Inv)}.{vMinor.ToString(Inv)} 形式 {pointFormat.ToString(Inv)} 点 {count.ToString(Inv)}" + (count > Limit ? $"（先頭 {Limit.ToString(Inv)} 点だけ読んだ）" : "") + (wkt.Length == 0 ? "" : " WKT あり");
        return set;
    }

    public static byte[] Write(ConversionResultSet result, FileWriteOptions options)
    {
        // Clamps TargetRefIndex to 0…Count-1. With no output systems oi is 0, so the next check
        // throws.
        int oi = Math.Min(Math.Max(options.TargetRefIndex, 0), Math.Max(result.OutputRefs.Count - 1, 0));
        if (oi >= result.OutputRefs.Count) { throw new GeoFileException(GeoFileErrorKind.ParseFailed, "出力座標系が指定されていません"); }
        var crs = result.OutputRefs[oi];
        bool isXY = crs.Zone.IsProjected;
        int? zone = null;
        // For an automatic zone, the zone numbers are collected from every vertex's result for
        // this system. LAS holds one system per file, so exactly one distinct zone is required;
        // none or several throws.
        if (crs.Zone.IsAuto)
        {
            var zones = new HashSet<int>();
            foreach (var f in result.CompleteFeatures) { foreach (var v in f.Geometry.AllVertices) { if (oi < v.Results.Count && v.Results[oi] is { } cv && cv.ZoneNumber > 0) { zones.Add(cv.ZoneNumber); } } }
            if (zones.Count != 1) { throw new GeoFileException(GeoFileErrorKind.ParseFailed, "LAS は 1 ファイル 1 座標参照系です。系を固定してください"); }
            zone = zones.First();
        }
        string wkt = CrsWkt.Wkt(crs, zone) ?? throw new GeoFileException(GeoFileErrorKind.ParseFailed, "出力座標系の WKT を作れません");

        var pts = new List<(double X, double Y, double Z)>();
        foreach (var f in result.CompleteFeatures)
        {
            foreach (var v in f.Geometry.AllVertices)
            {
                if (oi >= v.Results.Count || v.Results[oi] is not { } cv) { continue; }
                // Orthometric height is used first, then ellipsoidal height, then 0.
                double z = cv.OrthometricHeight ?? cv.EllipsoidalHeight ?? 0;
                if (isXY)
                {
                    // The record's Y becomes LAS X, mirroring Read. Vertices missing either
                    // coordinate are left out.
                    if (cv.X is { } x && cv.Y is { } y) { pts.Add((y, x, z)); }
                }
                else if (cv.Latitude is { } la && cv.Longitude is { } lo) { pts.Add((lo, la, z)); }
            }
        }
        if (pts.Count == 0) { throw new GeoFileException(GeoFileErrorKind.NoFeatures); }
        var mn = (X: pts.Min(t => t.X), Y: pts.Min(t => t.Y), Z: pts.Min(t => t.Z));
        var mx = (X: pts.Max(t => t.X), Y: pts.Max(t => t.Y), Z: pts.Max(t => t.Z));
        static double Rounded(double v) => Math.Round(v, MidpointRounding.AwayFromZero);
        // Starts at 1 mm for projected data or 1e-9 degree otherwise, and multiplies by 10 until
        // the farthest distance from the offset divided by the scale is at most 2e9. For example,
        // a 5,000,000 m distance gives 5e9 at 1e-3, so the scale becomes 1e-2, giving 5e8.
        double AutoScale(double min, double max, double off, double baseScale)
        {
            double span = Math.Max(Math.Abs(max - off), Math.Abs(min - off));
            double s = baseScale;
            while (span / s > 2.0e9) { s *= 10; }
            return s;
        }
        // Offsets are bounding-box midpoints rounded to whole units, so the stored integers centre
        // on zero.
        var offs = (X: Rounded((mn.X + mx.X) / 2), Y: Rounded((mn.Y + mx.Y) / 2), Z: Rounded((mn.Z + mx.Z) / 2));
        var scale = (XY: AutoScale(mn.X, mx.X, offs.X, isXY ? 1e-3 : 1e-9), YX: AutoScale(mn.Y, mx.Y, offs.Y, isXY ? 1e-3 : 1e-9), Z: AutoScale(mn.Z, mx.Z, offs.Z, 1e-3));
        // Each coordinate is checked again, and any scaled distance beyond the int range throws
        // with the value named.
        foreach (var (x, y, z) in pts)
        {
            foreach (var (o, v, s) in new[] { (x, offs.X, scale.XY), (y, offs.Y, scale.YX), (z, offs.Z, scale.Z) })
            {
                if (Math.Abs((o - v) / s) > int.MaxValue)
                {
                    throw new GeoFileException(GeoFileErrorKind.ParseFailed, "LAS の座標が 32 ビットの範囲を超えます（値 " + WorldFileFormat.SwiftDescription(o) + "）");
                }
            }
        }
        // The WKT payload is NUL-terminated, and its length includes the terminator.
        var wktB = Encoding.UTF8.GetBytes(wkt).Concat([(byte)0]).ToArray();
        int vlrSize = 54 + wktB.Length;
        // The initial capacity is the 375-byte header, plus the VLR, plus 30 bytes per point.
        var out_ = new MemoryStream(375 + vlrSize + (30 * pts.Count));
        void Le16(int v) { out_.WriteByte((byte)(v & 255)); out_.WriteByte((byte)((v >> 8) & 255)); }
        void Le32(long v) { for (int i = 0; i < 4; i++) { out_.WriteByte((byte)((v >> (8 * i)) & 255)); } }
        void Le64(long v) { for (int i = 0; i < 8; i++) { out_.WriteByte((byte)((v >> (8 * i)) & 255)); } }
        void D64(double d) { Span<byte> t = stackalloc byte[8]; BinaryPrimitives.WriteDoubleLittleEndian(t, d); out_.Write(t); }
        void Pad(string s, int n) { var bytes = Encoding.UTF8.GetBytes(s); int m = Math.Min(bytes.Length, n); out_.Write(bytes, 0, m); for (int i = m; i < n; i++) { out_.WriteByte(0); } }
        // Global encoding 16 sets the LAS WKT flag; the 16 GUID bytes after it are zero.
        Pad("LASF", 4); Le16(0); Le16(16); Le32(0); Le16(0); Le16(0); Le64(0);
        out_.WriteByte(1); out_.WriteByte(4);
        Pad("LanraRo", 32); Pad("LanraRo", 32);
        // The header size is 375, the point data starts right after the single VLR, and the VLR
        // count is 1.
        Le16(1); Le16(2026); Le16(375); Le32(375 + vlrSize); Le32(1);
        // Point format 6 with 30-byte records. The legacy point count and the five legacy return
        // counts are 0.
        out_.WriteByte(6); Le16(30); Le32(0);
        for (int i = 0; i < 5; i++) { Le32(0); }
        D64(scale.XY); D64(scale.YX); D64(scale.Z);
        D64(offs.X); D64(offs.Y); D64(offs.Z);
        // The bounds go max then min for each axis, the order the LAS header uses.
        D64(mx.X); D64(mn.X); D64(mx.Y); D64(mn.Y); D64(mx.Z); D64(mn.Z);
        // The waveform offset, EVLR offset and EVLR count are zero, followed by the 64-bit point
        // count and 15 zero per-return counts.
        Le64(0); Le64(0); Le32(0); Le64(pts.Count);
        for (int i = 0; i < 15; i++) { Le64(0); }
        // Checks that the fields add up to the 375 bytes stated as header size and used in the
        // data offset.
        if (out_.Length != 375) { throw new InvalidOperationException("LAS header size"); }
        // The VLR header takes 54 bytes (reserved, user ID, record ID 2112, payload length,
        // description), which matches vlrSize.
        Le16(0); Pad("LASF_Projection", 16); Le16(2112); Le16(wktB.Length); Pad("OGC WKT", 32);
        out_.Write(wktB, 0, wktB.Length);
        foreach (var (x, y, z) in pts)
        {
            // Each stored integer is round((value − offset) / scale). The range was checked above,
            // so the low 32 bits hold the right signed value.
            Le32((long)Rounded((x - offs.X) / scale.XY));
            Le32((long)Rounded((y - offs.Y) / scale.YX));
            Le32((long)Rounded((z - offs.Z) / scale.Z));
            // Intensity 0, return byte 17 (return 1 of 1), classification flags 0, classification
            // 1 and user data 0. Scan angle, point source and GPS time follow as zeros, making 30
            // bytes.
            Le16(0); out_.WriteByte(17); out_.WriteByte(0); out_.WriteByte(1); out_.WriteByte(0);
            Le16(0); Le16(0);
            D64(0);
        }
        return out_.ToArray();
    }
}
