/*
 * GeoPackage (.gpkg) reading and writing through SQLite, registered into GeoFileIO at the start of
 * both programs (GeoFileIO cannot reference SQLite itself). Write puts the converted features of
 * one output CRS into a minimal GeoPackage: gpkg_spatial_ref_sys, gpkg_contents,
 * gpkg_geometry_columns and one features table per kind (point, line, polygon, as the Shapefile
 * writer splits them), each geometry as GeoPackageBinary ('GP' header + WKB, with Z when the
 * table has heights). Read takes every features table back into one GeoFeatureSet and its CRS
 * from the EPSG code or WKT of the table's spatial reference. SQLite works on files, so both go
 * through a temporary file. Values always go in as parameters; table and column names are quoted.
 */
using System.Globalization;
using System.Text;
using GeoConverterJP.Formats;
using Microsoft.Data.Sqlite;

namespace GeoConverterJP.Engine;

/// <summary>GeoPackage の読み書き（SQLite）。</summary>
public static class GeoPackageFormat
{
    /// <summary>
    /// Parameter names and converted cell text use the invariant culture, so they do not depend on
    /// the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>直近の書き出しの概要（座標系名・書いたテーブル・高さなしで書いた地物数・書けなかった地物数）。</summary>
    [ThreadStatic]
    public static GeoPackageWriteSummary? LastWriteSummary;

    /// <summary>GeoFileIO に GeoPackage の読み書きを登録する（両方のプログラムの起動時に呼ぶ）。</summary>
    public static void Register() => GeoFileIO.RegisterExternal(GeoFileFormat.Gpkg, Read, Write);

    // ---------------- 書き出し ----------------

    private enum Kind { Point, Line, Polygon }

    /// <summary>書く頂点（x＝東・経度、y＝北・緯度、z＝標高）。</summary>
    private readonly record struct Pt(double X, double Y, double? Z);

    /// <summary>
    /// Converted features are checked vertex by vertex and grouped by kind, then written as one
    /// table per kind into a temporary SQLite file inside a single transaction. The file's bytes
    /// are returned and the file is deleted.
    /// </summary>
    public static byte[] Write(ConversionResultSet result, FileWriteOptions options)
    {
        // 1 ファイル 1 座標参照系（系を自動にしたときは 1 つの系に収まる必要がある）
        var (refIndex, crs, fixedZone) = result.SingleCrs(options, "GeoPackage");
        // This decides which fields of each converted result Xyz reads: plane X/Y or
        // latitude/longitude.
        var projected = crs.Zone.IsProjected;
        // The srs_id must be an EPSG code. Without one, the write fails before any temporary file
        // is created.
        var srsId = CrsWkt.Epsg(crs, fixedZone) ?? throw new GeoFileException(GeoFileErrorKind.ParseFailed, "出力座標系 " + crs.DisplayName() + " の EPSG 番号がありません");
        var wkt = CrsWkt.Wkt(crs, fixedZone) ?? "undefined";
        var srsName = CrsWkt.Name(crs, fixedZone);

        // Reads the result for the chosen output system and puts easting or longitude first.
        // Example: plane X=100 (north), Y=200 (east) becomes Pt(200, 100, height). Returns null
        // when that result is missing or lacks either coordinate.
        Pt? Xyz(ConvertedPoint v)
        {
            if (refIndex >= v.Results.Count || v.Results[refIndex] is not { } cv) return null;
            if (projected) return cv.X is double x && cv.Y is double y ? new Pt(y, x, cv.OrthometricHeight) : null;
            return cv.Latitude is double la && cv.Longitude is double lo ? new Pt(lo, la, cv.OrthometricHeight) : null;
        }

        // 地物ごとに点列へ（1 頂点でも欠ければ書かずに数える）
        var skipped = 0;
        // Maps each table kind to its features, with their geometry kind and vertex lists.
        var groups = new Dictionary<Kind, List<(ConvertedFeature F, GeometryKind G, List<List<List<Pt>>> Parts)>>();
        foreach (var f in result.CompleteFeatures)
        {
            var g = f.Geometry;
            var parts = new List<List<List<Pt>>>();   // 図形 → 環（線）→ 頂点
            // Adds one shape to parts only when every line converts completely and has at least
            // min vertices. A line losing even one vertex makes the whole feature fail.
            bool Take(IEnumerable<List<ConvertedPoint>> lines, int min)
            {
                var shape = new List<List<Pt>>();
                foreach (var l in lines)
                {
                    var pts = l.Select(Xyz).Where(p => p.HasValue).Select(p => p!.Value).ToList();
                    if (pts.Count != l.Count || pts.Count < min) return false;
                    shape.Add(pts);
                }
                parts.Add(shape);
                return true;
            }
            // Each point becomes its own one-vertex shape, and each polygon becomes outer ring
            // plus holes. Lines need 2 vertices and rings need 3. All stops at the first failing
            // member.
            var ok = g.Kind switch
            {
                GeometryKind.Point or GeometryKind.MultiPoint => g.Points.All(p => Take([[p]], 1)),
                GeometryKind.Line => Take([g.Points], 2),
                GeometryKind.MultiLine => g.Lines.All(l => Take([l], 2)),
                _ => g.Polygons.All(p => Take([p.Outer, .. p.Holes], 3)),
            };
            // A geometry with no members, such as an empty MultiPoint, leaves parts empty and is
            // counted as skipped.
            if (!ok || parts.Count == 0) { skipped++; continue; }
            var kind = g.Kind switch
            {
                GeometryKind.Point or GeometryKind.MultiPoint => Kind.Point,
                GeometryKind.Line or GeometryKind.MultiLine => Kind.Line,
                _ => Kind.Polygon,
            };
            if (!groups.TryGetValue(kind, out var list)) groups[kind] = list = [];
            list.Add((f, g.Kind, parts));
        }
        // The fixed order fixes the table order: points, then lines, then polygons.
        var kinds = new[] { Kind.Point, Kind.Line, Kind.Polygon }.Where(groups.ContainsKey).ToList();
        if (kinds.Count == 0) throw new GeoFileException(GeoFileErrorKind.NoFeatures, "");

        // An output name with no stem falls back to "output" as the table name.
        var stem = Path.GetFileNameWithoutExtension(options.OutputFileName);
        if (stem.Length == 0) stem = "output";
        var tables = new List<string>();
        var twoD = 0;
        // A GUID in the name keeps concurrent writes from sharing a file.
        var temp = Path.Combine(Path.GetTempPath(), $"gcvd-{Guid.NewGuid():N}.gpkg");
        try
        {
            using (var db = Open(temp, SqliteOpenMode.ReadWriteCreate))
            {
                Exec(db, "PRAGMA application_id = 1196444487");   // 'GPKG'
                Exec(db, "PRAGMA user_version = 10300");          // GeoPackage 1.3
                // All tables and rows become visible only at Commit. On an exception, the
                // transaction is disposed uncommitted and the finally block still removes the
                // file.
                using var tx = db.BeginTransaction();
                Exec(db, "CREATE TABLE gpkg_spatial_ref_sys (srs_name TEXT NOT NULL, srs_id INTEGER NOT NULL PRIMARY KEY, organization TEXT NOT NULL, organization_coordsys_id INTEGER NOT NULL, definition TEXT NOT NULL, description TEXT)");
                Exec(db, "CREATE TABLE gpkg_contents (table_name TEXT NOT NULL PRIMARY KEY, data_type TEXT NOT NULL, identifier TEXT UNIQUE, description TEXT DEFAULT '', last_change DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ','now')), min_x DOUBLE, min_y DOUBLE, max_x DOUBLE, max_y DOUBLE, srs_id INTEGER, CONSTRAINT fk_gc_r_srs_id FOREIGN KEY (srs_id) REFERENCES gpkg_spatial_ref_sys(srs_id))");
                Exec(db, "CREATE TABLE gpkg_geometry_columns (table_name TEXT NOT NULL, column_name TEXT NOT NULL, geometry_type_name TEXT NOT NULL, srs_id INTEGER NOT NULL, z TINYINT NOT NULL, m TINYINT NOT NULL, CONSTRAINT pk_geom_cols PRIMARY KEY (table_name, column_name), CONSTRAINT fk_gc_tn FOREIGN KEY (table_name) REFERENCES gpkg_contents(table_name), CONSTRAINT fk_gc_srs FOREIGN KEY (srs_id) REFERENCES gpkg_spatial_ref_sys (srs_id))");
                const string srsSql = "INSERT OR REPLACE INTO gpkg_spatial_ref_sys (srs_name, srs_id, organization, organization_coordsys_id, definition, description) VALUES ($name, $id, $org, $code, $def, $desc)";
                // The undefined cartesian (-1), undefined geographic (0) and WGS 84 (4326) rows
                // are always written. INSERT OR REPLACE lets the output system's row replace the
                // 4326 row when the output itself is EPSG 4326, instead of breaking the primary
                // key.
                Exec(db, srsSql, ("$name", "Undefined cartesian SRS"), ("$id", -1), ("$org", "NONE"), ("$code", -1), ("$def", "undefined"), ("$desc", "undefined cartesian coordinate reference system"));
                Exec(db, srsSql, ("$name", "Undefined geographic SRS"), ("$id", 0), ("$org", "NONE"), ("$code", 0), ("$def", "undefined"), ("$desc", "undefined geographic coordinate reference system"));
                Exec(db, srsSql, ("$name", "WGS 84 geodetic"), ("$id", 4326), ("$org", "EPSG"), ("$code", 4326), ("$def", CrsWkt.Wkt(CoordRef.Wgs84) ?? "undefined"), ("$desc", "longitude/latitude coordinates in decimal degrees on the WGS 84 spheroid"));
                Exec(db, srsSql, ("$name", srsName), ("$id", srsId), ("$org", "EPSG"), ("$code", srsId), ("$def", wkt), ("$desc", crs.DisplayName(fixedZone)));

                foreach (var kind in kinds)
                {
                    var feats = groups[kind];
                    // Example: stem "site" with points and lines gives tables "site_point" and
                    // "site_line". Points alone give "site".
                    var table = kinds.Count == 1 ? stem : stem + "_" + kind.ToString().ToLowerInvariant();
                    var all = feats.SelectMany(x => x.Parts).SelectMany(s => s).SelectMany(l => l).ToList();
                    // Z is decided per table. If any vertex has a height, the whole table is
                    // written with Z and missing heights become 0. Features in tables without Z
                    // are counted in twoD.
                    var hasZ = all.Any(p => p.Z is not null);
                    if (!hasZ) twoD += feats.Count;
                    var typeNames = feats.Select(x => TypeName(x.G)).Distinct().ToList();
                    // Mixed kinds in one table, such as Point with MultiPoint, are declared as
                    // GEOMETRY.
                    var typeName = typeNames.Count == 1 ? typeNames[0] : "GEOMETRY";
                    // 属性: 名前・レイヤー・元の属性・変換を経た値（Annotations）を文字で
                    var rows = feats.Select(x =>
                    {
                        var attrs = new List<(string Key, string Value)> { ("name", x.F.Source.Name) };
                        if (x.F.Source.Layer is { } layer) attrs.Add(("layer", layer));
                        attrs.AddRange(x.F.Source.Attributes.Select(kv => (kv.Key, kv.Value)));
                        attrs.AddRange(result.Annotations(x.F).Select(an => (ConversionResultSet.GisFieldName(an.Key), an.Value)));
                        return attrs;
                    }).ToList();
                    // Column names are de-duplicated case-insensitively, keeping the first
                    // spelling. Empty names, fid and geom are dropped because they would clash
                    // with the fixed columns.
                    var columns = rows.SelectMany(r => r.Select(kv => kv.Key))
                        .Where(k => k.Length > 0 && !k.Equals("fid", StringComparison.OrdinalIgnoreCase) && !k.Equals("geom", StringComparison.OrdinalIgnoreCase))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    Exec(db, $"CREATE TABLE {Q(table)} (fid INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, geom {typeName}{string.Concat(columns.Select(c => ", " + Q(c) + " TEXT"))})");
                    // The extent covers every vertex of the table in Pt order, so x is east or
                    // longitude.
                    Exec(db, "INSERT INTO gpkg_contents (table_name, data_type, identifier, description, min_x, min_y, max_x, max_y, srs_id) VALUES ($t, 'features', $t, '', $x0, $y0, $x1, $y1, $srs)",
                        ("$t", table), ("$x0", all.Min(p => p.X)), ("$y0", all.Min(p => p.Y)), ("$x1", all.Max(p => p.X)), ("$y1", all.Max(p => p.Y)), ("$srs", srsId));
                    Exec(db, "INSERT INTO gpkg_geometry_columns (table_name, column_name, geometry_type_name, srs_id, z, m) VALUES ($t, 'geom', $g, $srs, $z, 0)",
                        ("$t", table), ("$g", typeName), ("$srs", srsId), ("$z", hasZ ? 1 : 0));
                    using var insert = db.CreateCommand();
                    // Columns bind to positional parameters $c0, $c1…, so attribute names never
                    // appear in parameter names.
                    insert.CommandText = $"INSERT INTO {Q(table)} (geom{string.Concat(columns.Select(c => ", " + Q(c)))}) VALUES ($geom{string.Concat(columns.Select((_, i) => ", $c" + i.ToString(Inv)))})";
                    for (var k = 0; k < feats.Count; k++)
                    {
                        // The one command is reused for every row, so its parameters are cleared
                        // first.
                        insert.Parameters.Clear();
                        insert.Parameters.AddWithValue("$geom", GpBinary(feats[k].G, feats[k].Parts, srsId, hasZ));
                        for (var i = 0; i < columns.Count; i++)
                        {
                            // The first case-insensitive key match wins. A missing key yields the
                            // default tuple, whose null Value is stored as NULL.
                            var value = rows[k].FirstOrDefault(kv => kv.Key.Equals(columns[i], StringComparison.OrdinalIgnoreCase)).Value;
                            insert.Parameters.AddWithValue("$c" + i.ToString(Inv), (object?)value ?? DBNull.Value);
                        }
                        insert.ExecuteNonQuery();
                    }
                    tables.Add(table);
                }
                tx.Commit();
            }
            // The summary is set only after a successful commit. Being ThreadStatic, it is seen
            // only on the writing thread.
            LastWriteSummary = new GeoPackageWriteSummary(srsName, tables, twoD, skipped);
            // The file is read after the connection is closed. Without pooling, nothing still
            // holds it.
            return File.ReadAllBytes(temp);
        }
        finally
        {
            TryDelete(temp);
        }
    }

    /// <summary>
    /// Any kind not listed, including MultiPolygon, maps to MULTIPOLYGON.
    /// </summary>
    private static string TypeName(GeometryKind k) => k switch
    {
        GeometryKind.Point => "POINT",
        GeometryKind.MultiPoint => "MULTIPOINT",
        GeometryKind.Line => "LINESTRING",
        GeometryKind.MultiLine => "MULTILINESTRING",
        GeometryKind.Polygon => "POLYGON",
        _ => "MULTIPOLYGON",
    };

    /// <summary>GeoPackageBinary: 'GP'・版 0・フラグ（リトルエンディアン・点以外は xy の外接矩形）・srs_id・外接矩形・WKB。</summary>
    private static byte[] GpBinary(GeometryKind kind, List<List<List<Pt>>> parts, int srsId, bool hasZ)
    {
        // BinaryWriter writes little-endian, which matches the byte-order bit in the flags and the
        // WKB byte-order byte 1.
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        var envelope = kind != GeometryKind.Point;
        w.Write((byte)'G'); w.Write((byte)'P'); w.Write((byte)0);
        // A single point gets flags 0x01 and no envelope. Everything else gets 0x03: envelope code
        // 1, which is minX, maxX, minY, maxY as 32 bytes, matching what ParseGp expects.
        w.Write((byte)(0x01 | (envelope ? 0x02 : 0x00)));
        w.Write(srsId);
        if (envelope)
        {
            var all = parts.SelectMany(s => s).SelectMany(l => l).ToList();
            w.Write(all.Min(p => p.X)); w.Write(all.Max(p => p.X));
            w.Write(all.Min(p => p.Y)); w.Write(all.Max(p => p.Y));
        }
        // The ISO Z variant adds 1000 to the type; for example, LineString with Z is written as
        // 1002.
        void Header(int type) { w.Write((byte)1); w.Write(type + (hasZ ? 1000 : 0)); }
        void Point(Pt p) { w.Write(p.X); w.Write(p.Y); if (hasZ) w.Write(p.Z ?? 0d); }
        void Points(List<Pt> l) { w.Write(l.Count); foreach (var p in l) Point(p); }
        // 面の環は先頭の点で閉じる
        void Ring(List<Pt> l) { var c = l[0] == l[^1] ? l : [.. l, l[0]]; Points(c); }
        void Polygon(List<List<Pt>> rings) { Header(3); w.Write(rings.Count); foreach (var r in rings) Ring(r); }
        switch (kind)
        {
            case GeometryKind.Point: Header(1); Point(parts[0][0][0]); break;
            case GeometryKind.MultiPoint:
                // Each member of a multi-geometry is a complete WKB geometry with its own
                // byte-order and type header.
                Header(4); w.Write(parts.Count);
                foreach (var s in parts) { Header(1); Point(s[0][0]); }
                break;
            case GeometryKind.Line: Header(2); Points(parts[0][0]); break;
            case GeometryKind.MultiLine:
                Header(5); w.Write(parts.Count);
                foreach (var s in parts) { Header(2); Points(s[0]); }
                break;
            case GeometryKind.Polygon: Polygon(parts[0]); break;
            default:
                // Each shape in parts becomes one polygon of the MultiPolygon.
                Header(6); w.Write(parts.Count);
                foreach (var s in parts) Polygon(s);
                break;
        }
        // Flush pushes any buffered bytes into the stream before it is copied out.
        w.Flush();
        return ms.ToArray();
    }

    // ---------------- 読み込み ----------------

    public static GeoFeatureSet Read(byte[] data)
    {
        var temp = Path.Combine(Path.GetTempPath(), $"gcvd-{Guid.NewGuid():N}.gpkg");
        try
        {
            // SQLite opens files rather than byte arrays, so the data is written to a temporary
            // file and opened read-only.
            File.WriteAllBytes(temp, data);
            using var db = Open(temp, SqliteOpenMode.ReadOnly);
            var set = new GeoFeatureSet();
            var tables = FeatureTables(db);
            if (tables.Count == 0) throw new GeoFileException(GeoFileErrorKind.NoFeatures, "");
            var headers = new List<string>();
            // Each table resolves its own CRS, so axis order is chosen per table even when the set
            // keeps another system.
            foreach (var (table, column, srsId) in tables)
            {
                var crs = SrsCoordRef(db, srsId);
                // 座標系ははじめのテーブルのもの
                if (set.SourceCRS is null && crs is CoordRef found)
                {
                    set.SourceCRS = found;
                    set.SourceCRSOrigin = "GeoPackage の空間参照系";
                }
                using var cmd = db.CreateCommand();
                cmd.CommandText = $"SELECT * FROM {Q(table)}";
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var attrs = new Dictionary<string, string>();
                    Geometry<GeoPointRecord>? geometry = null;
                    string name = "";
                    for (var i = 0; i < rd.FieldCount; i++)
                    {
                        var col = rd.GetName(i);
                        // A NULL geometry cell leaves geometry null, so the row is counted as
                        // skipped below.
                        if (rd.IsDBNull(i)) continue;
                        if (col.Equals(column, StringComparison.OrdinalIgnoreCase))
                        {
                            geometry = ParseGp((byte[])rd.GetValue(i), crs);
                            continue;
                        }
                        if (col.Equals("fid", StringComparison.OrdinalIgnoreCase)) continue;
                        // Values become text through the invariant culture; for example, a REAL
                        // 1.5 gives "1.5".
                        var text = Convert.ToString(rd.GetValue(i), Inv) ?? "";
                        if (col.Equals("name", StringComparison.OrdinalIgnoreCase)) { name = text; continue; }
                        // The layer column is dropped, and the table name is passed into the
                        // record in its place.
                        if (col.Equals("layer", StringComparison.OrdinalIgnoreCase)) continue;
                        attrs[col] = text;
                        // Headers keep first-seen order across all tables.
                        if (!headers.Contains(col)) headers.Add(col);
                    }
                    if (geometry is null) { set.SkippedCount++; continue; }
                    // 点は頂点にも名前と属性を持たせる（点の形式と同じ）
                    if (geometry.IsPoint) geometry = Geometry<GeoPointRecord>.Point(geometry.Points[0] with { Name = name, Attributes = new Dictionary<string, string>(attrs) });
                    set.Features.Add(new GeoFeatureRecord(geometry, name, attrs, table));
                }
            }
            set.Headers = headers;
            set.Info = $"GeoPackage {set.GeometrySummary}（テーブル {string.Join("・", tables.Select(t => t.Table))}）";
            return set;
        }
        catch (SqliteException e)
        {
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "GeoPackage を読めません（" + e.Message + "）");
        }
        finally
        {
            TryDelete(temp);
        }
    }

    /// <summary>地物のテーブル（名前・幾何の列・srs_id）。</summary>
    private static List<(string Table, string Column, int SrsId)> FeatureTables(SqliteConnection db)
    {
        var list = new List<(string, string, int)>();
        using var cmd = db.CreateCommand();
        // Only 'features' rows are read, sorted by table name. A file written with points and
        // lines is therefore read lines first ("site_line" before "site_point").
        cmd.CommandText = "SELECT g.table_name, g.column_name, g.srs_id FROM gpkg_geometry_columns g JOIN gpkg_contents c ON c.table_name = g.table_name WHERE c.data_type = 'features' ORDER BY c.table_name";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) list.Add((rd.GetString(0), rd.GetString(1), rd.GetInt32(2)));
        return list;
    }

    /// <summary>srs_id の空間参照系。EPSG の番号、だめなら WKT から。</summary>
    private static CoordRef? SrsCoordRef(SqliteConnection db, int srsId)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT organization, organization_coordsys_id, definition FROM gpkg_spatial_ref_sys WHERE srs_id = $id";
        cmd.Parameters.AddWithValue("$id", srsId);
        using var rd = cmd.ExecuteReader();
        // When the table has no row for this srs_id, the number itself is tried as an EPSG code.
        if (!rd.Read()) return CrsWkt.CoordRefFromEpsg(srsId);
        // An EPSG organisation, matched case-insensitively, with a known code wins. Otherwise the
        // WKT definition is tried, and a NULL definition gives no system.
        if (rd.GetString(0).Equals("EPSG", StringComparison.OrdinalIgnoreCase) && CrsWkt.CoordRefFromEpsg(rd.GetInt32(1)) is CoordRef r) return r;
        return rd.IsDBNull(2) ? null : CrsWkt.CoordRefFromWkt(rd.GetString(2));
    }

    /// <summary>GeoPackageBinary を幾何にする。読めない・空なら null。</summary>
    private static Geometry<GeoPointRecord>? ParseGp(byte[] b, CoordRef? crs)
    {
        // The fixed header is 8 bytes: 'GP', version, flags and a 4-byte srs_id. The srs_id in the
        // blob is not used; the table's system is used instead.
        if (b.Length < 8 || b[0] != 'G' || b[1] != 'P') return null;
        var flags = b[3];
        if ((flags & 0x10) != 0) return null;   // 空の幾何
        // Envelope codes: 1 is 4 doubles (32 bytes), 2 or 3 is 6 doubles (48 bytes), 4 is 8
        // doubles (64 bytes). Codes 5–7 are invalid and give null.
        var envelopeBytes = ((flags >> 1) & 0x07) switch { 0 => 0, 1 => 32, 2 or 3 => 48, 4 => 64, _ => -1 };
        if (envelopeBytes < 0) return null;
        var pos = 8 + envelopeBytes;
        // 点の値: 平面直角・UTM は X＝北・Y＝東、地理は緯度・経度。座標系が分からなければ値の大きさで
        GeoPointRecord Rec(double x, double y, double? z) =>
            crs is CoordRef c ? (c.Zone.IsProjected ? new GeoPointRecord { X = y, Y = x, Height = z } : new GeoPointRecord { Lat = y, Lon = x, Height = z })
            : Math.Abs(x) <= 180 && Math.Abs(y) <= 90 ? new GeoPointRecord { Lat = y, Lon = x, Height = z } : new GeoPointRecord { X = y, Y = x, Height = z };
        // Truncated data makes AsSpan throw ArgumentOutOfRangeException, which is an
        // ArgumentException, so a short blob gives null instead of an error.
        try { return Wkb(b, ref pos, Rec); }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or InvalidDataException) { return null; }
    }

    /// <summary>
    /// Recursive: multi-geometries call back in for each member. Each geometry reads its own byte
    /// order, and pos is left just past the geometry.
    /// </summary>
    private static Geometry<GeoPointRecord>? Wkb(byte[] b, ref int pos, Func<double, double, double?, GeoPointRecord> rec)
    {
        var little = b[pos++] == 1;
        var raw = U32(b, ref pos, little);
        // ISO（1000＝Z・2000＝M・3000＝ZM）と拡張 WKB（上位ビット）の両方を読む
        var hasZ = (raw & 0x80000000) != 0 || (raw % 10000) / 1000 is 1 or 3;
        var hasM = (raw & 0x40000000) != 0 || (raw % 10000) / 1000 is 2 or 3;
        var type = (raw & 0x0FFFFFFF) % 1000;
        // Local functions cannot use a ref parameter, so they advance this copy, which is written
        // back at the end.
        var p = pos;
        GeoPointRecord Pt()
        {
            var x = F64(b, ref p, little); var y = F64(b, ref p, little);
            double? z = hasZ ? F64(b, ref p, little) : null;
            // M values are read only to step over them.
            if (hasM) F64(b, ref p, little);
            return rec(x, y, z);
        }
        List<GeoPointRecord> Seq() { var n = (int)U32(b, ref p, little); var l = new List<GeoPointRecord>(n); for (var i = 0; i < n; i++) l.Add(Pt()); return l; }
        // 面の環は閉じ点を落として持つ
        List<GeoPointRecord> Ring() { var l = Seq(); if (l.Count >= 2 && l[0].X == l[^1].X && l[0].Y == l[^1].Y && l[0].Lat == l[^1].Lat && l[0].Lon == l[^1].Lon) l.RemoveAt(l.Count - 1); return l; }
        // The first ring is the outer ring and the rest are holes.
        PolygonRings<GeoPointRecord> Rings() { var n = (int)U32(b, ref p, little); var rs = Enumerable.Range(0, n).Select(_ => Ring()).ToList(); return new PolygonRings<GeoPointRecord> { Outer = rs.Count > 0 ? rs[0] : [], Holes = rs.Skip(1).ToList() }; }
        List<Geometry<GeoPointRecord>?> Members() { var n = (int)U32(b, ref p, little); var l = new List<Geometry<GeoPointRecord>?>(); for (var i = 0; i < n; i++) l.Add(Wkb(b, ref p, rec)); return l; }
        // A polygon with no rings or an empty outer ring gives null. Null members of a
        // multi-geometry are dropped, and MultiPoint flattens its members' points.
        Geometry<GeoPointRecord>? g = type switch
        {
            1 => Geometry<GeoPointRecord>.Point(Pt()),
            2 => Geometry<GeoPointRecord>.Line(Seq()),
            3 => Rings() is { Outer.Count: > 0 } poly ? Geometry<GeoPointRecord>.Polygon(poly.Outer, poly.Holes) : null,
            4 => Geometry<GeoPointRecord>.MultiPoint(Members().Where(m => m is not null).SelectMany(m => m!.Points)),
            5 => Geometry<GeoPointRecord>.MultiLine(Members().Where(m => m is not null).Select(m => (IEnumerable<GeoPointRecord>)m!.Points)),
            6 => Geometry<GeoPointRecord>.MultiPolygon(Members().Where(m => m is not null).SelectMany(m => m!.Polygons)),
            _ => null,
        };
        pos = p;
        return g;
    }

    /// <summary>
    /// AsSpan throws when fewer than 4 bytes remain, which is how truncation is caught by ParseGp.
    /// </summary>
    private static uint U32(byte[] b, ref int p, bool little)
    {
        var s = b.AsSpan(p, 4); p += 4;
        return little ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(s) : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(s);
    }

    private static double F64(byte[] b, ref int p, bool little)
    {
        var s = b.AsSpan(p, 8); p += 8;
        return little ? System.Buffers.Binary.BinaryPrimitives.ReadDoubleLittleEndian(s) : System.Buffers.Binary.BinaryPrimitives.ReadDoubleBigEndian(s);
    }

    // ---------------- 中身の要約（画面のファイルの中身） ----------------

    /// <summary>GeoPackage の中身を文字で返す（テーブル・空間参照系・列と、はじめの max 行）。</summary>
    public static string DumpText(string path, int max)
    {
        var sb = new StringBuilder();
        try
        {
            // Opens the given path directly, with no temporary copy.
            using var db = Open(path, SqliteOpenMode.ReadOnly);
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "PRAGMA application_id";
                var id = Convert.ToInt64(cmd.ExecuteScalar(), Inv);
                sb.AppendLine("application_id: 0x" + id.ToString("X8", Inv) + (id == 1196444487 ? "（GPKG）" : ""));
            }
            var contents = new List<(string Table, string Type, int? Srs)>();
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "SELECT table_name, data_type, srs_id FROM gpkg_contents ORDER BY table_name";
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) contents.Add((rd.GetString(0), rd.GetString(1), rd.IsDBNull(2) ? null : rd.GetInt32(2)));
            }
            // Only feature tables have their geometry cells decoded. Other content types show a
            // blob's byte count instead.
            var geomColumns = FeatureTables(db).ToDictionary(t => t.Table, t => t.Column);
            // The row limit counts across all tables. Once max rows are shown, the text ends with
            // a marker, and later tables are not listed; with max 0, it stops at the first row
            // found.
            var shown = 0;
            foreach (var (table, type, srs) in contents)
            {
                // A table without srs_id passes no system, so ParseGp guesses the axes from the
                // values.
                var crs = srs is int s ? SrsCoordRef(db, s) : null;
                using var cmd = db.CreateCommand();
                cmd.CommandText = $"SELECT COUNT(*) FROM {Q(table)}";
                var count = Convert.ToInt64(cmd.ExecuteScalar(), Inv);
                sb.AppendLine();
                sb.AppendLine($"■ {table}（{type}・{count} 行・srs_id {srs?.ToString(Inv) ?? "—"}{(crs is CoordRef c ? "＝" + c.DisplayName() : "")}）");
                cmd.CommandText = $"SELECT * FROM {Q(table)}";
                using var rd = cmd.ExecuteReader();
                sb.AppendLine("  列: " + string.Join(", ", Enumerable.Range(0, rd.FieldCount).Select(rd.GetName)));
                while (rd.Read())
                {
                    if (shown >= max) { sb.AppendLine($"  …（{max} 行まで）"); return sb.ToString(); }
                    shown++;
                    var cells = new List<string>();
                    for (var i = 0; i < rd.FieldCount; i++)
                    {
                        if (rd.IsDBNull(i)) { cells.Add(""); continue; }
                        if (geomColumns.TryGetValue(table, out var gc) && rd.GetName(i).Equals(gc, StringComparison.OrdinalIgnoreCase))
                        {
                            var g = ParseGp((byte[])rd.GetValue(i), crs);
                            var first = g?.AllVertices.FirstOrDefault();
                            cells.Add(g is null ? "（幾何なし）" : $"{g.KindName} {g.VertexCount}頂点" + (first is null ? "" : $" [{first.Lat ?? first.X:0.######}, {first.Lon ?? first.Y:0.######}{(first.Height is double h ? ", " + h.ToString("0.###", Inv) : "")}]"));
                            continue;
                        }
                        cells.Add(rd.GetValue(i) is byte[] blob ? $"（{blob.Length} バイト）" : Convert.ToString(rd.GetValue(i), Inv) ?? "");
                    }
                    sb.AppendLine("  " + string.Join(" | ", cells));
                }
            }
        }
        catch (SqliteException e)
        {
            // Text gathered before the error is kept, and the message is appended after it.
            sb.AppendLine("GeoPackage を読めません（" + e.Message + "）");
        }
        return sb.ToString();
    }

    // ---------------- 補助 ----------------

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        // プールしない（閉じたらすぐファイルを消す・読み直すため）
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());
        db.Open();
        return db;
    }

    /// <summary>
    /// Values are always bound as named parameters, never spliced into the SQL.
    /// </summary>
    private static void Exec(SqliteConnection db, string sql, params (string Name, object Value)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>テーブル・列の名前を SQL の識別子として引用する（" は "" に）。</summary>
    private static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    private static void TryDelete(string path)
    {
        // A file that cannot be deleted is left behind without an error.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
