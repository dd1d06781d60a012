/*
 * Core of the spot commands. It parses a point, turns it into a Spot holding JGD2011, JGD2024,
 * WGS84 and every converted result, and builds the JSON fragments the commands share. GeoidJson,
 * PlaceJson and QuakesJson each read only the Spot. QuakesJson uses the JGD2000 position for
 * jgd2011-dataset events and the JGD2024 position for all others, then appends the current-epoch
 * shifts taken from the Spot's converted results. Numbers are rounded with R before they go into
 * JSON.
 */
namespace GeoConverterJP.Ugc;

using System.Text.Json.Nodes;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using static IxbeVo.Desktop.IxbeVoDesktop;
using GsiAttribution = IxbeVo.Desktop.GsiAttribution;

/// <summary>ugc の地点単位の変換・照会（座標系変換・ジオイド高の差・地震時の補正）。</summary>
public static partial class SpotCommands
{
    /// <summary>
    /// Invariant culture keeps "." as the decimal point in parsing and output, whatever the system
    /// locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>ジオイド高の出典（国土地理院加工。解説の表記）。</summary>
    public static string GeoidAttribution => GsiAttribution.WithApproval(
        "出典: 国土地理院のジオイド・モデル（日本のジオイド2011・ジオイド2024日本とその周辺）を加工して作成");

    /// <summary>「値1 値2」と入力系を取り出す。</summary>
    public static (CoordRef from, double v1, double v2) ParsePoint(UgcArgs a, List<string> rest, string usage)
    {
        // Exactly two positional values are needed. --from takes precedence over --crs.
        if (rest.Count != 2) throw new UsageException(usage);
        var text = a.Value("--from") ?? a.Value("--crs")
            ?? throw new UsageException("座標系 --from がありません（例 jgd2011:jp:9・jgd2011:jp9・jgd2024:geographic・tokyo:jp:auto・jgd2011:utm:54・epsg:6677）");
        var from = CrsArg.Parse(text);
        // Auto zones are rejected because the values must be read in one known zone.
        if (from.Zone.IsAuto) throw new UsageException("入力の座標系に auto は使えません（系番号を指定してください）");
        return (from, Num(rest[0], "値1"), Num(rest[1], "値2"));
    }

    /// <summary>地点 1 つの換算（2011/2024 の緯度経度と JGD2000）。</summary>
    public sealed record Spot(
        string Name,
        CoordRef From,
        double V1,
        double V2,
        double Lat11,
        double Lon11,
        double Lat24,
        double Lon24,
        double LatW,
        double LonW,
        IReadOnlyList<PointResult> All)
    {
        /// <summary>JGD2000 の緯度経度（換算結果に無ければ JGD2011 の値）。</summary>
        public (double Lat, double Lon) Jgd2000 =>
            All.FirstOrDefault(r => r.Datum == Datum.Jgd2000) is { } j
                ? (j.Latitude, j.Longitude)
                : (Lat11, Lon11);

        /// <summary>地震補正に使う座標（dataset で 2011／2024 を選ぶ）。</summary>
        public (double Lat, double Lon) Pos(QuakeEvent e) =>
            e.Dataset == "jgd2011" ? Jgd2000 : (Lat24, Lon24);
    }

    /// <summary>入力を系→緯度経度に直し、全座標系へ換算する。</summary>
    public static Spot Locate(CoordRef from, double v1, double v2, string name = "")
    {
        double lat, lon;
        // Projected input is unprojected to latitude and longitude. Geographic input is taken as
        // latitude then longitude and range-checked, so "35.68 139.76" passes while the swapped
        // "139.76 35.68" fails because 139.76 exceeds 90.
        if (from.Zone.Kind is ZoneKind.Jp or ZoneKind.Utm)
        {
            var ll = Survey.SurveyCalc.Unproject(from.Datum, from.Zone, v1, v2)
                     ?? throw new UsageException("平面直角座標・UTM から緯度経度に直せませんでした");
            (lat, lon) = ll;
        }
        else
        {
            lat = v1;
            lon = v2;
            if (lat is < -90 or > 90 || lon is < -180 or > 180)
                throw new UsageException("地理座標は「緯度 経度」（十進の度）で指定してください");
        }

        EngineService.Initialize();
        var all = PointConverter.ConvertAll(from.Datum, lat, lon, null, null, out _);
        // A JGD2011 result and a WGS84 result are required, because First throws without them. A
        // missing JGD2024 result falls back to the JGD2011 one.
        var p1 = all.First(r => r.Datum == Datum.Jgd2011);
        var p24 = all.FirstOrDefault(r => r.Datum == Datum.Jgd2024) ?? p1;
        var pw = all.First(r => r.Datum == Datum.Wgs84);
        return new Spot(name, from, v1, v2, p1.Latitude, p1.Longitude, p24.Latitude, p24.Longitude,
            pw.Latitude, pw.Longitude, all);
    }

    private static double Num(string s, string what)
    {
        // The Float style accepts a sign, a decimal point and an exponent but not thousands
        // separators. NaN and infinities are rejected even when they parse.
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out var v) || !double.IsFinite(v))
            throw new UsageException(what + "が数値ではありません: " + s);
        return v;
    }

    public static JsonObject PointJson(Spot s) => new()
    {
        ["input"] = new JsonObject { ["crs"] = CrsArg.Id(s.From), ["values"] = new JsonArray(s.V1, s.V2) },
        ["jgd2011"] = new JsonObject { ["lat"] = R(s.Lat11, 9), ["lon"] = R(s.Lon11, 9) },
        ["jgd2024"] = new JsonObject { ["lat"] = R(s.Lat24, 9), ["lon"] = R(s.Lon24, 9) },
    };

    // ------------------- ジオイド高 -------------------

    public static JsonObject GeoidJson(Spot s)
    {
        if (!Capabilities.Geoid) throw new EditionException("この版（限定版）はジオイド・モデルを含みません");
        // Each model is evaluated in its own frame: the 2011 model at the JGD2011 position and the
        // 2024 model at the JGD2024 position.
        var g11 = IxbeVo.Converter.GeoidCorrection.CalculateGeoid2011(s.Lat11, s.Lon11);
        var g24 = IxbeVo.Converter.GeoidCorrection.CalculateGeoid2024(s.Lat24, s.Lon24);
        // A height that IsValidGeoid rejects becomes null, meaning the point is outside that
        // model.
        double? d11 = IxbeVo.Converter.GeoidCorrection.IsValidGeoid(g11) ? R(g11, 4) : null;
        double? d24 = IxbeVo.Converter.GeoidCorrection.IsValidGeoid(g24) ? R(g24, 4) : null;
        var data = new JsonObject
        {
            ["geoid2011"] = d11,
            ["geoid2024"] = d24,
            ["diff"] = d11 is { } a && d24 is { } b ? R(b - a, 4) : null,
        };
        if (d11 == null && d24 == null) data["note"] = "この地点はジオイド・モデルの範囲外です";
        else if (d11 == null || d24 == null) data["note"] = "片方のジオイド・モデルの範囲外です（範囲外は null）";
        return data;
    }

    /// <summary>WGS84・平面直角座標系（jp:auto）・UTM の値。</summary>
    public static JsonObject PlaceJson(Spot s)
    {
        var d = new JsonObject
        {
            ["wgs84"] = new JsonObject { ["lat"] = R(s.LatW, 9), ["lon"] = R(s.LonW, 9) },
        };
        // The zone is chosen from the JGD2011 position. x and y in that zone are computed from
        // JGD2024, and the JGD2011 plane values are added alongside.
        var zone = Zone.JpAuto.Resolved(s.Lat11, s.Lon11);
        if (zone.Kind == ZoneKind.Jp)
        {
            var plane = new JsonObject { ["zone"] = zone.Number, ["crs"] = $"jgd2024:jp:{zone.Number}" };
            if (PointConverter.ToPlane(Datum.Jgd2024, s.Lat24, s.Lon24, zone.Number) is { } xy)
            {
                plane["x"] = R(xy.Item1, 4);
                plane["y"] = R(xy.Item2, 4);
            }
            if (PointConverter.ToPlane(Datum.Jgd2011, s.Lat11, s.Lon11, zone.Number) is { } xy11)
                plane["jgd2011"] = new JsonObject { ["x"] = R(xy11.Item1, 4), ["y"] = R(xy11.Item2, 4) };
            plane["note"] = "系は jp:auto（市区町村による割り当て）で決めました";
            d["planeRectangular"] = plane;
        }

        var utm = Zone.UtmAuto.Resolved(s.Lat24, s.Lon24);
        // When UtmAuto does not give a UTM zone, the standard 6-degree formula is used. For
        // longitude 139.76, floor(319.76 / 6) + 1 = 54.
        var utmZone = utm.Kind == ZoneKind.Utm ? utm.Number : (int)Math.Floor((s.Lon24 + 180) / 6) + 1;
        var u = new JsonObject { ["zone"] = utmZone, ["crs"] = $"jgd2024:utm:{utmZone}" };
        // Northing and easting are left out when ToUtm returns null, but the zone is still
        // reported.
        if (UtmProjection.ToUtm(s.Lat24, s.Lon24, utmZone, Datum.Jgd2024.Ellipsoid()) is { } ne)
        {
            u["northing"] = R(ne.Item1, 4);
            u["easting"] = R(ne.Item2, 4);
        }
        d["utm"] = u;
        return d;
    }

    // ------------------- 地震時の補正 -------------------

    /// <summary>地震時補正の 1 地震ぶんの JSON（補正量）。</summary>
    public static JsonObject ShiftJson(QuakeShift sh)
    {
        var d = EventJson(sh.Event);
        d["dLatSec"] = R(sh.DLatSec, 6);
        d["dLonSec"] = R(sh.DLonSec, 6);
        d["north"] = R(sh.North, 4);
        d["east"] = R(sh.East, 4);
        d["horizontal"] = R(sh.Horizontal, 4);
        d["azimuth"] = R(sh.Azimuth, 1);
        d["direction"] = QuakeLookup.Direction16(sh.Azimuth);
        d["corners"] = sh.Corners;
        // Fewer than four corners with values means the point is at the edge of the grid, and the
        // missing corners were taken as 0.
        if (sh.Corners < 4)
        {
            d["edge"] = true;
            d["note"] = $"範囲の端の地点です。4 隅のうち {sh.Corners} 隅だけに値があり、残りを 0 として補間しました。実際の地殻変動より小さめの値のことがあります（座標の変換もこの値で補正します）";
        }
        // The hole note is written after the edge note and replaces it. Both are kept apart by the
        // edge and holeCorners fields.
        if (sh.Hole is { } h)
        {
            d["holeCorners"] = sh.HoleCorners;
            d["hole"] = HoleJson(h);
            d["note"] = $"4 隅のうち {sh.HoleCorners} 隅が「{h.Label}」にかかり、その隅を 0 として補間しました。参考の値です";
        }
        return d;
    }

    /// <summary>対象外の区域の印。</summary>
    public static JsonObject HoleJson(QuakeHole h)
    {
        var d = new JsonObject
        {
            ["reason"] = h.Label,
            ["meshes"] = h.Meshes,
            ["confirmed"] = h.Reason != null,
        };
        if (h.Source != null) d["source"] = h.Source;
        return d;
    }

    /// <summary>補正パラメータの無い区域にかかった地震。</summary>
    public static JsonObject ExcludedJson(QuakeHole h)
    {
        var d = EventJson(h.Event);
        d["excluded"] = true;
        d["hole"] = HoleJson(h);
        d["message"] = ExcludedMessage(h);
        return d;
    }

    /// <summary>対象外の区域の注意書き。</summary>
    public static string ExcludedMessage(QuakeHole h) =>
        $"この地点は「{h.Event.Name}」の補正の対象外です（{h.Label}）。{HoleMessageTail}";

    /// <summary>対象外にかかった地震の注意書きの締め。</summary>
    public const string HoleMessageTail = "補正量 0 ではありません。地震後の座標は、改定された基準点からの測量で求めます";

    /// <summary>地震の一覧の 1 件。</summary>
    public static JsonObject EventJson(QuakeEvent e)
    {
        var d = new JsonObject
        {
            ["id"] = e.Id,
            ["name"] = e.Name,
            ["dataset"] = e.Dataset,
            ["kind"] = e.Kind,
            ["period"] = e.Period,
            ["earthquake"] = e.IsEarthquake,
        };
        if (e.Date != null) d["date"] = e.Date;
        if (e.Note != null) d["note"] = e.Note;
        return d;
    }

    /// <summary>only があればその地震。無ければ影響のある地震の一覧。</summary>
    public static JsonObject QuakesJson(Spot s, QuakeEvent? only, out bool inRange)
    {
        // With one event, this returns that event's coverage. Without one, it returns every
        // affecting event, any excluded events, per-dataset totals and the current-epoch shifts.
        var d = new JsonObject();
        if (only != null)
        {
            var (lat, lon) = s.Pos(only);
            // A null shift leads to the excluded check. The event node is then a ShiftJson, an
            // ExcludedJson, or a bare EventJson when the point is simply outside the grid.
            var sh = QuakeLookup.At(only, lat, lon);
            inRange = sh != null;
            var excl = sh == null ? QuakeLookup.Excluded(only, lat, lon) : null;
            d["event"] = sh != null ? ShiftJson(sh) : excl != null ? ExcludedJson(excl) : EventJson(only);
            d["inRange"] = inRange;
            // 対象外の区域は「補正なし（影響なし）」ではない。判定を分けて返す（補正量 0 を値にしない）
            d["coverage"] = inRange ? "in" : excl != null ? "excluded" : "outside";
            if (excl != null)
            {
                d["excluded"] = true;
                d["message"] = ExcludedMessage(excl);
            }
            else if (!inRange) d["message"] = "この地点は「" + only.Name + "」の補正の範囲外です（補正量 0）";
            return d;
        }

        // Both positions are passed, so the lookup can use the right frame for each event's
        // dataset.
        var all = QuakeLookup.AtAll(s.Jgd2000, (s.Lat24, s.Lon24));
        inRange = all.Count > 0;
        d["count"] = all.Count;
        d["events"] = new JsonArray(all.Select(x => (JsonNode)ShiftJson(x)).ToArray());
        // 対象外の区域にかかる地震（補正量 0 は値ではない）
        var excluded = QuakeLookup.ExcludedAll(s.Jgd2000, (s.Lat24, s.Lon24));
        if (excluded.Count > 0)
            d["excluded"] = new JsonArray(excluded.Select(x => (JsonNode)ExcludedJson(x)).ToArray());
        // Totals add the north and east vectors per dataset and then take the length, not the sum
        // of horizontals. For north 0.3 and -0.1 with east 0.4 and 0, the totals are n 0.2 and e
        // 0.4, giving horizontal 0.4472.
        foreach (var ds in new[] { "jgd2011", "jgd2024b" })
        {
            var group = all.Where(x => x.Event.Dataset == ds).ToList();
            if (group.Count == 0) continue;
            var n = group.Sum(x => x.North);
            var e = group.Sum(x => x.East);
            d[ds + "Total"] = new JsonObject
            {
                ["count"] = group.Count,
                ["north"] = R(n, 4),
                ["east"] = R(e, 4),
                ["horizontal"] = R(Math.Sqrt(n * n + e * e), 4),
            };
        }
        d["current"] = CurrentJson(s);
        return d;
    }

    /// <summary>今期座標の補正（jgd2024c／jgd2024d）。格子点を直に引くので値は常に求まる。</summary>
    private static JsonObject CurrentJson(Spot s)
    {
        var d = new JsonObject();
        // このメッシュは陸ではない。値は求まるが、近くの陸と同じ大きさになることがある
        var offLand = !NationalMax.OnLand(s.Lat11, s.Lon11);
        foreach (var (dt, id, label) in new[]
        {
            (Datum.Jgd2024C, "jgd2024c", "セミ・ダイナミック補正（毎年更新）"),
            (Datum.Jgd2024D, "jgd2024d", "定常時地殻変動補正（2 か月ごと更新）"),
        })
        {
            var r = s.All.FirstOrDefault(x => x.Datum == dt);
            // A missing result or a non-finite latitude marks that dataset as unavailable instead
            // of failing the whole point.
            if (r == null || !double.IsFinite(r.Latitude))
            {
                d[id] = new JsonObject { ["label"] = label, ["available"] = false };
                continue;
            }

            // The shift is the converted position minus the JGD2024 position, changed from degrees
            // to seconds by multiplying by 3600 and then to metres north and east at that
            // latitude.
            var (n, e) = QuakeLookup.Meters(s.Lat24, (r.Latitude - s.Lat24) * 3600, (r.Longitude - s.Lon24) * 3600);
            var horizontal = Math.Sqrt(n * n + e * e);
            var azimuth = horizontal == 0 ? 0 : (Math.Atan2(e, n) * 180 / Math.PI + 360) % 360;
            var node = new JsonObject
            {
                ["label"] = label,
                ["available"] = true,
                ["north"] = R(n, 4),
                ["east"] = R(e, 4),
                ["horizontal"] = R(horizontal, 4),
                ["inRange"] = n != 0 || e != 0,
            };
            // Azimuth and direction are added only for a nonzero shift, since a zero vector has no
            // direction.
            if (horizontal > 0)
            {
                node["azimuth"] = R(azimuth, 1);
                node["direction"] = QuakeLookup.Direction16(azimuth);
            }
            if (NationalMax.VersionOf(id) is { } v) node["dataVersion"] = VersionJson(v);
            if (offLand)
                node["edgeNote"] = "この地点は陸のメッシュ（TKY2JGD の 3 次メッシュ）の外（海上など）で、補正パラメータの範囲の端です。値は誤りではありませんが、近くの陸の点と同じ大きさになることがあります";
            d[id] = node;
        }
        return d;
    }
}
