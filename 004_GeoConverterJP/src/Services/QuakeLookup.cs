/*
 * Resolves crustal-movement correction events and reports, for a point, the interpolated shift and
 * any correction holes it hits. Events are built once from two year-number catalogues, and each
 * gets the id "dataset:yearNo". Holes are read lazily from the packed-data directory's event_holes
 * tags and keyed by event id, then mesh code. A route between two datums crosses a dataset's
 * correction stage when Crosses says so; GapsOnPath checks only those events. For a route in
 * WGS84, a bounding-box filter runs first so that mesh data is not read for points far from every
 * hole.
 */
using System.Text.Json;
using IxbeVo;
using IxbeVo.Converter;
using IxbeVo.Desktop;
using IxbeVo.PackedData;
using GeoConverterJP.Formats;

namespace GeoConverterJP.Services;

/// <summary>
/// 地震補正イベントの解決と、座標ごとの補正量・補正の孔の参照。
/// </summary>
public static class QuakeLookup
{
    private static readonly string[] Datasets = { "jgd2011", "jgd2024b" };
    /// <summary>
    /// Built during static initialisation; the hole loader reads this list, but only later, when a
    /// Lazy value is first needed.
    /// </summary>
    public static IReadOnlyList<QuakeEvent> Events { get; } = BuildEvents();

    /// <summary>
    /// 補正の孔の外周ボックス(緯度下限, 上限, 経度下限, 上限)。孔のメッシュコードをデコードして求める。
    /// ここに入らない座標は孔に依存しないため、メッシュを読まずに除外できる。
    /// </summary>
    private static readonly Lazy<Dictionary<string, (double, double, double, double)>> HoleBoxes = new(() =>
    {
        var r = new Dictionary<string, (double, double, double, double)>();
        foreach (var (eventId, holes) in Holes.Value)
        {
            // Start values are inverted extremes so the first mesh sets all four bounds; an event
            // with no mesh codes keeps them and is skipped below.
            double minLat = double.MaxValue, maxLat = double.MinValue, minLon = double.MaxValue, maxLon = double.MinValue;
            foreach (var code in holes.Keys)
            {
                // Decodes the southwest corner of an 8-digit grid square code, e.g. 53393599 gives
                // lat 53/1.5 + 3·5/60 + 9·30/3600 ≈ 35.658 and lon 100 + 39 + 5·7.5/60 + 9·45/3600
                // = 139.7375.
                var lat = code / 1000000 / 1.5 + (code / 1000 % 10) * 5 / 60.0 + (code / 10 % 10) * 30 / 3600.0;
                var lon = 100 + (code / 10000 % 100) + (code / 100 % 10) * 7.5 / 60.0 + (code % 10) * 45 / 3600.0;
                minLat = Math.Min(minLat, lat); maxLat = Math.Max(maxLat, lat); minLon = Math.Min(minLon, lon); maxLon = Math.Max(maxLon, lon);
            }
            // Keys here are event ids taken from Holes, not dataset names, so one box is stored
            // per event.
            if (holes.Count > 0) r[eventId] = (minLat, maxLat, minLon, maxLon);
        }
        return r;
    });

    /// <summary>
    /// Maps event id to a table from integer mesh code to the hole that covers it.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Dictionary<int, QuakeHole>>> Holes = new(LoadHoles);

    /// <summary>WGS84座標について、変換ルートが跨ぐ地震補正の孔を返す</summary>
    public static List<QuakeGap> GapsOnPathWgs84(GeoConverterJP.Formats.Datum from, GeoConverterJP.Formats.Datum to, double wgs84Lat, double wgs84Lon)
    {
        // Quick rejection; returns an empty list without converting coordinates when no crossed
        // event's box is near the point.
        if (!NearAnyHole(from, to, wgs84Lat, wgs84Lon)) return new List<QuakeGap>();
        var jgd2000 = IxbeVo.Converter.CoordinateConverter.WGS84ToJGD2000(wgs84Lat, wgs84Lon, -9999, -9999);
        var jgd2024 = IxbeVo.Converter.CoordinateConverter.WGS84ToJGD2024(wgs84Lat, wgs84Lon, -9999, -9999);
        return GapsOnPath(from, to, (jgd2000.Item1, jgd2000.Item2), (jgd2024.Item1, jgd2024.Item2));
    }
    /// <summary>
    /// ルートが跨ぐ地震の孔の外周ボックス(±0.05度)に座標が入るか。メッシュを読む前の足切り。
    /// </summary>
    private static bool NearAnyHole(GeoConverterJP.Formats.Datum from, GeoConverterJP.Formats.Datum to, double lat, double lon)
    {
        foreach (var (eventId, b) in HoleBoxes.Value)
        {
            // The event id begins with its dataset name, so the prefix picks the stage test; any
            // id not starting with jgd2011 is treated as jgd2024b.
            if (!Crosses(eventId.StartsWith("jgd2011", StringComparison.Ordinal) ? "jgd2011" : "jgd2024b", from, to)) continue;
            // The 0.05-degree margin is larger than one grid cell (30" by 45"), so a whole cell
            // whose corner lies on the box edge is still covered.
            if (lat >= b.Item1 - 0.05 && lat <= b.Item2 + 0.05 && lon >= b.Item3 - 0.05 && lon <= b.Item4 + 0.05) return true;
        }
        return false;
    }

    /// <summary>
    /// Counts how many of the four neighbouring mesh codes belong to a hole of this event and
    /// returns the first hole met; codes that do not parse as integers are ignored, and an event
    /// with no holes gives (null, 0).
    /// </summary>
    private static (QuakeHole? hole, int corners) HoleCorners(QuakeEvent ev, (string, string, string, string) adj)
    {
        if (!Holes.Value.TryGetValue(ev.Id, out var byMesh)) return (null, 0);
        QuakeHole? first = null;
        var n = 0;
        foreach (var m in new[] { adj.Item1, adj.Item2, adj.Item3, adj.Item4 })
        {
            if (int.TryParse(m, out var code) && byMesh.TryGetValue(code, out var h)) { first ??= h; n++; }
        }
        return (first, n);
    }

    /// <summary>パックディレクトリの event_holes タグから地震ごとの補正の孔を読む</summary>
    private static Dictionary<string, Dictionary<int, QuakeHole>> LoadHoles()
    {
        var result = new Dictionary<string, Dictionary<int, QuakeHole>>();
        EngineService.Initialize();
        var dir = PackedDataSource.ReadDirectory();
        foreach (var ds in Datasets)
        {
            var dbName = Path.GetFileNameWithoutExtension(DbFile(ds));
            // Expects a JSON array of {yearNo, areas:[{meshes, reason?, source?}]}; a dataset with
            // no tag is skipped, and a missing required property throws.
            var json = dir.Find(dbName)?.Tag("event_holes");
            if (json is null) continue;
            using var doc = JsonDocument.Parse(json);
            foreach (var it in doc.RootElement.EnumerateArray())
            {
                var yearNo = it.GetProperty("yearNo").GetInt32();
                var ev = Events.FirstOrDefault(e => e.Dataset == ds && e.YearNo == yearNo);
                // Entries whose year number matches no catalogued event are dropped.
                if (ev is null) continue;
                var byMesh = new Dictionary<int, QuakeHole>();
                foreach (var area in it.GetProperty("areas").EnumerateArray())
                {
                    var mesh = area.GetProperty("meshes");
                    // One hole object is shared by every mesh in its area, and its size is the
                    // number of listed meshes; a mesh listed in two areas keeps the later area.
                    var h = new QuakeHole(ev,
                        area.TryGetProperty("reason", out var rs) ? rs.GetString() : null,
                        area.TryGetProperty("source", out var src) ? src.GetString() : null, mesh.GetArrayLength());
                    foreach (var m in mesh.EnumerateArray())
                        byMesh[m.GetInt32()] = h;
                }
                // If the same year number appears twice, the later entry replaces the earlier one.
                result[ev.Id] = byMesh;
            }
        }
        return result;
    }

    /// <summary>データセットに対応する補正DBのファイル名</summary>
    public static string DbFile(string dataset) => dataset == "jgd2011" ? "jgdMerge2011.db" : "jgdMerge2024.db";

    #region 解決
    private static List<QuakeEvent> BuildEvents()
    {
        var list = new List<QuakeEvent>();
        foreach (var (store, ds) in new[] { (YearNoEventCatalogStore.Jgd2011, "jgd2011"), (YearNoEventCatalogStore.Jgd2024B, "jgd2024b") })
        {
            foreach (var e in store.Entries)
            {
                // An event counts as estimated unless its name contains 改測.
                var estimated = !e.EventName.Contains("改測", StringComparison.Ordinal);
                // A missing short label falls back to the full name, and a missing record count
                // becomes 0.
                list.Add(new QuakeEvent($"{ds}:{e.YearNo}", ds, e.YearNo, e.EventName, e.ShortLabel ?? e.EventName,
                    e.EventPeriodText ?? "", e.EventDateText, estimated, e.SourceNote, e.RecordCount ?? 0));
            }
        }
        return list;
    }

    /// <summary>ID一致 → 正規化一致(name/shortLabel) → 部分一致で1件だけなら自動解決、複数件は候補返却</summary>
    public static QuakeEvent? Resolve(string text, out List<QuakeEvent> candidates)
    {
        candidates = new List<QuakeEvent>();
        var t = Normalize(text);
        // Blank or whitespace-only input returns null with an empty candidate list; no match at
        // all also gives an empty list.
        if (t.Length == 0) return null;
        // Hyphens are turned into colons, so "jgd2011-5" finds the id "jgd2011:5".
        var byId = Events.FirstOrDefault(e => Normalize(e.Id) == t.Replace('-', ':'));
        if (byId != null) return byId;
        var exact = Events.Where(e => Normalize(e.Name) == t || Normalize(e.ShortLabel) == t).ToList();
        // Substring matching runs only when no exact name or label match exists, so an exact hit
        // is never crowded out by longer names.
        var pool = exact.Count > 0 ? exact : Events.Where(e => Normalize(e.Name).Contains(t, StringComparison.Ordinal) || Normalize(e.ShortLabel).Contains(t, StringComparison.Ordinal)).ToList();
        if (pool.Count == 1) return pool[0];
        candidates = pool;
        return null;
    }

    /// <summary>
    /// NFKC folds full-width and half-width forms together before whitespace is removed and case is
    /// lowered.
    /// </summary>
    private static string Normalize(string s) => new string(s.Normalize(System.Text.NormalizationForm.FormKC).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
    #endregion

    #region 参照
    private static IMeshCorrectionData Mesh(string dataset)
    {
        EngineService.Initialize();
        // Throws when no provider is registered or when the opened data is not mesh correction
        // data.
        return (IxbeVoContext.CorrectionDataProvider?.Invoke(DbFile(dataset))) as IMeshCorrectionData
            ?? throw new InvalidOperationException("地震補正のデータを開けません");
    }

    /// <summary>指定地震の、その座標での補正量(秒とメートル)と孔情報。補正データが無ければ null</summary>
    public static QuakeShift? At(QuakeEvent ev, double lat, double lon)
    {
        var view = Mesh(ev.Dataset);
        var mesh = MeshCodeUtility.LatLonToMeshCode(lat, lon);
        var adj = MeshCodeUtility.GetAdjacentMeshCodes(mesh);
        var corners = 0;
        var has = false;
        foreach (var m in new[] { adj.Item1, adj.Item2, adj.Item3, adj.Item4 })
            if (view.TryGet(m, ev.YearNo, out _, out _, out _)) has = true;
        // Null means none of the four corners has a record for this year number, so no shift is
        // given.
        if (!has) return null;
        // CornerShift increments the captured corners count, so these four calls must run before the
        // result is built. Absent corners contribute zero shift.
        var s1 = CornerShift(adj.Item1);
        var s2 = CornerShift(adj.Item2);
        var s3 = CornerShift(adj.Item3);
        var s4 = CornerShift(adj.Item4);
        var (hole, holeCorners) = HoleCorners(ev, adj);
        var (relLat, relLon) = MeshCodeUtility.GetRelativePosition(lat, lon, mesh);
        var dbSec = MeshCodeUtility.BilinearInterpolation(s1.db, s3.db, s2.db, s4.db, relLat, relLon);
        var dlSec = MeshCodeUtility.BilinearInterpolation(s1.dl, s3.dl, s2.dl, s4.dl, relLat, relLon);
        // Converts the interpolated arcsecond shifts to north and east metres at this latitude.
        var (n, east) = Meters(lat, dbSec, dlSec);
        return new QuakeShift(ev, dbSec, dlSec, n, east, corners, hole, holeCorners);
        (double db, double dl) CornerShift(string m)
        {
            if (view.TryGet(m, ev.YearNo, out var db, out var dl, out _))
            {
                // Only corners with a non-zero shift are counted, so a stored zero record still
                // yields a shift but adds nothing to corners.
                if (db != 0 || dl != 0) corners++;
                return (db, dl);
            }
            return (0, 0);
        }
    }

    /// <summary>補正が得られない座標で、その地震の孔に当たっていればその孔</summary>
    public static QuakeHole? Excluded(QuakeEvent ev, double lat, double lon)
    {
        // A point only counts as excluded when At finds no data; it is then matched against this
        // event's hole meshes.
        if (At(ev, lat, lon) != null) return null;
        var mesh = MeshCodeUtility.LatLonToMeshCode(lat, lon);
        var adj = MeshCodeUtility.GetAdjacentMeshCodes(mesh);
        return HoleCorners(ev, adj).hole;
    }

    /// <summary>全地震について、その座標で補正から除外された孔</summary>
    public static List<QuakeHole> ExcludedAll((double, double) jgd2000, (double, double) jgd2024)
    {
        var results = new List<QuakeHole>();
        foreach (var ev in Events)
        {
            // Events of the jgd2011 dataset are looked up at the first coordinate pair, and all
            // others at the second.
            var (lat, lon) = ev.Dataset == "jgd2011" ? jgd2000 : jgd2024;
            var hole = Excluded(ev, lat, lon);
            if (hole != null) results.Add(hole);
        }
        return results;
    }

    /// <summary>変換ルートがそのデータセットの地震補正の段階を跨ぐか</summary>
    public static bool Crosses(string dataset, GeoConverterJP.Formats.Datum from, GeoConverterJP.Formats.Datum to)
    {
        // Stages: Tokyo and JGD2000 are 0, the JGD2024 forms are 2, and every other datum is 1.
        int Stage(GeoConverterJP.Formats.Datum d) => d switch
        {
            GeoConverterJP.Formats.Datum.Tokyo or GeoConverterJP.Formats.Datum.Jgd2000 => 0,
            GeoConverterJP.Formats.Datum.Jgd2024 or GeoConverterJP.Formats.Datum.Jgd2024B or GeoConverterJP.Formats.Datum.Jgd2024C
                or GeoConverterJP.Formats.Datum.Jgd2024D or GeoConverterJP.Formats.Datum.Jgd2024BC or GeoConverterJP.Formats.Datum.Jgd2024BD => 2,
            _ => 1
        };
        var lo = Math.Min(Stage(from), Stage(to));
        var hi = Math.Max(Stage(from), Stage(to));
        // E.g. Tokyo→JGD2024 gives lo 0 and hi 2, which crosses both datasets, while
        // JGD2000→JGD2000 crosses neither.
        return dataset == "jgd2011" ? lo == 0 && hi >= 1 : lo <= 1 && hi == 2;
    }

    /// <summary>ルートが跨ぐ地震ごとに、その座標で当たった補正の孔を返す。補正が得られず孔に当たった場合は除外として返す</summary>
    public static List<QuakeGap> GapsOnPath(GeoConverterJP.Formats.Datum from, GeoConverterJP.Formats.Datum to, (double, double) jgd2000, (double, double) jgd2024)
    {
        var results = new List<QuakeGap>();
        if (Holes.Value.Count == 0) return results;
        foreach (var ev in Events)
        {
            if (!Holes.Value.ContainsKey(ev.Id)) continue;
            if (!Crosses(ev.Dataset, from, to)) continue;
            var (lat, lon) = ev.Dataset == "jgd2011" ? jgd2000 : jgd2024;
            var sh = At(ev, lat, lon);
            if (sh != null)
            {
                // When correction data exists, the gap is partial: it carries how many corners lie
                // in a hole and is flagged as not excluded.
                if (sh.Hole != null) results.Add(new QuakeGap(sh.Hole, sh.HoleCorners, false));
                continue;
            }
            var hole = Excluded(ev, lat, lon);
            // With no data at any corner, the hole counts as fully excluded and is reported with
            // all four corners.
            if (hole != null) results.Add(new QuakeGap(hole, 4, true));
        }
        return results;
    }

    public static List<QuakeShift> AtAll(( double, double) jgd2000, (double, double) jgd2024)
    {
        var results = new List<QuakeShift>();
        foreach (var ds in Datasets)
        {
            var (lat, lon) = ds == "jgd2011" ? jgd2000 : jgd2024;
            var view = Mesh(ds);
            var mesh = MeshCodeUtility.LatLonToMeshCode(lat, lon);
            var adj = MeshCodeUtility.GetAdjacentMeshCodes(mesh);
            // The year numbers that have a record at any of the four corners; At then checks again
            // and interpolates each one.
            foreach (var yearNo in view.YearNosForMesh(adj.Item1, adj.Item2, adj.Item3, adj.Item4))
            {
                var ev = Events.FirstOrDefault(e => e.Dataset == ds && e.YearNo == yearNo);
                if (ev is null) continue;
                var s = At(ev, lat, lon);
                if (s != null) results.Add(s);
            }
        }
        return results;
    }

    /// <summary>補正DBに同梱の event_max タグから、その地震の最大補正量を読む</summary>
    public static QuakeMax? Max(QuakeEvent ev)
    {
        EngineService.Initialize();
        var dir = PackedDataSource.ReadDirectory();
        var dbName = Path.GetFileNameWithoutExtension(DbFile(ev.Dataset));
        var json = dir.Find(dbName)?.Tag("event_max");
        if (json is null) return null;
        using var doc = JsonDocument.Parse(json);
        foreach (var it in doc.RootElement.EnumerateArray())
        {
            // Returns the first entry for this year number; a null mesh string becomes empty, and
            // null means no tag or no matching entry.
            if (it.GetProperty("yearNo").GetInt32() != ev.YearNo) continue;
            return new QuakeMax(ev, it.GetProperty("mesh").GetString() ?? "",
                it.GetProperty("lat").GetDouble(), it.GetProperty("lon").GetDouble(),
                it.GetProperty("north").GetDouble(), it.GetProperty("east").GetDouble(),
                it.GetProperty("horizontal").GetDouble(), it.GetProperty("points").GetInt32());
        }
        return null;
    }

    public static (double n, double east) Meters(double latDeg, double dbSec, double dlSec)
    {
        // The GRS80 ellipsoid's squared eccentricity; Ellipsoid.Grs80.A below is its semi-major axis.
        const double e2 = 0.006694380022900787;
        var latRad = latDeg * Math.PI / 180.0;
        var w = Math.Sqrt(1 - e2 * Math.Sin(latRad) * Math.Sin(latRad));
        // m is the meridian radius of curvature a(1−e²)/W³ and nVal the prime-vertical radius a/W;
        // at 35° they are about 6356434 m and 6385173 m.
        var m = Ellipsoid.Grs80.A * (1 - e2) / (w * w * w);
        var nVal = Ellipsoid.Grs80.A / w;
        // Radians per arcsecond, π/648000; at 35°, one second is about 30.8 m north and 25.4 m
        // east.
        const double sec = 4.84813681109536e-06;
        return (dbSec * sec * m, dlSec * sec * nVal * Math.Cos(latRad));
    }
    public static string Direction16(double az)
    {
        string[] dirs = { "北", "北北東", "北東", "東北東", "東", "東南東", "南東", "南南東", "南", "南南西", "南西", "西南西", "西", "西北西", "北西", "北北西" };
        // Sectors are 22.5° wide and centred on each direction, and the modulo wraps values near
        // 360, e.g. 350 rounds to 16, giving 0, 北; az is expected to be non-negative.
        return dirs[(int)Math.Round(az / 22.5) % 16];
    }
    #endregion
}

/// <summary>
/// 1点の補正サマリ(JGD2011系の座標、表示行、当たった地震の補正、除外された孔)。
/// </summary>
public sealed record SpotSummary(
    double Lat11, double Lon11,
    IReadOnlyList<string> Lines,
    IReadOnlyList<QuakeShift> Quakes,
    IReadOnlyList<QuakeHole> Excluded);
