/*
 * Handles the `measure` subcommand. It reads one or two points in a geographic or projected
 * system, turns them into latitude and longitude, then either solves between two points (distance
 * and bearing) or finds an end point from a start, a distance and a direction. Run checks the
 * operation and its allowed options, then hands off to TwoPoints or Destination. Both check the
 * quota before calculating and commit it only after the JSON result is built, so any
 * UsageException thrown in between commits nothing. Print and DmsOf read the results back from the
 * JsonObject by key, so the key names written by the calculators are shared state.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using GeoConverterJP.Survey;
using IxbeVo.Converter;

namespace GeoConverterJP.Ugc;

/// <summary>
/// 点と点の関係を計算する。GeoConverter.exe の「距離・方位角の計算」と
/// 「座標からの距離と方位角の計算」と同じ。
/// 高さは楕円体高として計算する（知っている高さの基準は --height で指定する）。
///   ugc measure distance|bearing <点1> <点2> --crs <座標系> [--crs2 …] [--axis] [--height] [--dms]
///   ugc measure destination <点> --distance <m> --azimuth <度> --crs <座標系> [--axis] [--grid] [--dms]
/// </summary>
public static class MeasureCommand
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator for parsing and formatting, which
    /// matters because ',' already separates point values.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// These are the result keys DmsOf converts. Keys missing from a given result are skipped, so
    /// one list serves both operations. A new angle key must be added here to appear under --dms.
    /// </summary>
    private static readonly string[] AngleKeys =
    [
        "azimuth12", "azimuth21", "directionAngle12", "directionAngle21",
        "geodesicDirectionAngle12", "geodesicDirectionAngle21",
        "meridianConvergence1", "meridianConvergence2", "azimuth", "directionAngle",
    ];

    public static UgcExit Run(UgcArgs a, List<string> rest)
    {
        if (rest.Count == 0)
        {
            throw new UsageException("ugc measure distance|bearing|destination …（ugc measure --help）");
        }
        string op = rest[0];
        // tail holds only the positional point arguments after the operation name.
        var tail = rest.Skip(1).ToList();
        switch (op)
        {
            // distance and bearing share one path. The op passed on decides whether distance
            // values are written.
            case "distance" or "bearing":
                a.Allow("measure " + op, "--crs", "--crs2", "--axis", "--height", "--dms");
                if (tail.Count != 2)
                {
                    throw new UsageException("ugc measure " + op + " <点1> <点2> --crs <座標系>（点は 値1,値2[,高さ]）");
                }
                return TwoPoints(a, op, tail[0], tail[1]);
            case "destination":
                a.Allow("measure destination", "--crs", "--axis", "--distance", "--azimuth", "--grid", "--dms");
                if (tail.Count != 1)
                {
                    throw new UsageException("ugc measure destination <点> --distance <m> --azimuth <度> --crs <座標系> [--grid]");
                }
                return Destination(a, tail[0]);
            default:
                throw new UsageException("知らない計算です: measure " + op + "（distance・bearing・destination）");
        }
    }

    // ---- 2 点（計算は GeoConverter「座標からの距離と方位角の計算」） ----

    private static UgcExit TwoPoints(UgcArgs a, string op, string t1, string t2)
    {
        CoordRef crs = CrsArg.Parse(a.Value("--crs") ?? throw new UsageException("座標系 --crs がありません（例 jgd2011:jp:9・jgd2011:jp9・jgd2024:geographic・tokyo:jp:auto・jgd2011:utm:54・epsg:6677）"));
        // When --crs2 is omitted, point 2 uses the same CoordRef as point 1, so the later crs2 !=
        // crs checks stay false.
        CoordRef crs2 = a.Value("--crs2") is { } c2 ? CrsArg.Parse(c2) : crs;
        bool swap = Axis(a);
        var p1 = ParsePoint(t1, crs, swap, "点1");
        var p2 = ParsePoint(t2, crs2, swap, "点2");
        // The value is lowercased, so "TP" and "tp" both match "tp".
        string? ht = a.Value("--height")?.ToLowerInvariant();
        if (ht != null && ht is not ("ellipsoidal" or "tp"))
        {
            throw new UsageException("--height は ellipsoidal（楕円体高）か TP（標高）です");
        }
        if (op == "distance" && ht != null)
        {
            if (p1.H is null || p2.H is null)
            {
                throw new UsageException("--height を付けたときは、2 点とも高さ（値1,値2,高さ）を書いてください");
            }
        }
        // If distance has heights but no --height, the run returns a missing-parameter status
        // instead of guessing the height datum. For bearing, heights are ignored.
        if (op == "distance" && ht is null && (p1.H is not null || p2.H is not null))
        {
            return Missing(a, op, ("height.datum", "高さの基準（ellipsoidal・TP）。--height で指定してください"));
        }
        Quota.Check(1);
        EngineService.Initialize();
        // Point 1's datum is the calculation datum, so only point 2 goes through ToDatum.
        Datum datum = crs.Datum;
        Ellipsoid ell = datum.Ellipsoid();
        var (lat2, lon2) = ToDatum(p2, datum);
        var warnings = new List<string>();
        if (crs2.Datum != datum)
        {
            warnings.Add("点2 を " + datum.DisplayName() + " に変換してから計算しました");
        }
        // The third item is stored as azimuth21, the azimuth from point 2 back to point 1.
        var (dist, fwd, back) = SurveyCalc.Inverse(ell, p1.Lat, p1.Lon, lat2, lon2);

        var r = new JsonObject
        {
            ["operation"] = op,
            ["crs"] = CrsArg.Id(crs),
        };
        if (crs2 != crs)
        {
            r["crs2"] = CrsArg.Id(crs2);
        }
        // Only the Tokyo datum gets the Bessel label; every other datum is reported as GRS80.
        r["ellipsoid"] = datum == Datum.Tokyo ? "Bessel" : "GRS80";
        r["point1"] = PointJson(p1, p1.Lat, p1.Lon);
        // values keeps point 2's input numbers, but lat and lon are the values converted into
        // point 1's datum.
        r["point2"] = PointJson(p2, lat2, lon2);
        if (op == "distance")
        {
            r["geodesicDistance"] = R(dist, 3);
        }
        r["azimuth12"] = R(fwd, 8);
        r["azimuth21"] = R(back, 8);
        // Plane values come only when point 1's zone is projected; a geographic --crs yields
        // azimuths alone.
        Zone zone = crs.Zone;
        if (zone.IsProjected)
        {
            if (crs2.Zone != zone)
            {
                warnings.Add("点2 を点1 の区分（" + crs.DisplayName() + "）に投影して平面の値を出しました");
            }
            var xy1 = (p1.V1, p1.V2);
            // When both points share one CRS, point 2's input values are used as they are.
            // Otherwise its converted lat/lon is projected into point 1's zone, and a null
            // projection ends the run.
            var xy2 = crs2 == crs ? (p2.V1, p2.V2) : SurveyCalc.Project(datum, zone, lat2, lon2)
                ?? throw new UsageException("点2 を投影できませんでした");
            // The first item is written as scaleFactor and the second as meridianConvergence, for
            // each point.
            var (m1, g1) = SurveyCalc.GridFactors(datum, zone, p1.Lat, p1.Lon)!.Value;
            var (m2, g2) = SurveyCalc.GridFactors(datum, zone, lat2, lon2)!.Value;
            r["zone"] = zone.Number;
            if (op == "distance")
            {
                // dx runs along value 1 (X) and dy along value 2 (Y). For example, (0,0) to (3,4)
                // gives a gridDistance of 5.
                double dx = xy2.Item1 - xy1.Item1, dy = xy2.Item2 - xy1.Item2;
                r["gridDistance"] = R(Math.Sqrt(dx * dx + dy * dy), 3);
            }
            double dir12 = SurveyCalc.DirectionAngle(xy1.Item1, xy1.Item2, xy2.Item1, xy2.Item2);
            r["directionAngle12"] = R(dir12, 8);
            // The reverse chord angle is the forward one plus 180, passed to Norm360. For example,
            // 350 becomes 530 before normalising.
            r["directionAngle21"] = R(SurveyCalc.Norm360(dir12 + 180.0), 8);
            // The geodesic direction angle at each end is that end's azimuth plus its meridian
            // convergence.
            r["geodesicDirectionAngle12"] = R(SurveyCalc.Norm360(fwd + g1), 8);
            r["geodesicDirectionAngle21"] = R(SurveyCalc.Norm360(back + g2), 8);
            r["scaleFactor1"] = R(m1, 9);
            r["scaleFactor2"] = R(m2, 9);
            r["meridianConvergence1"] = R(g1, 8);
            r["meridianConvergence2"] = R(g2, 8);
        }
        if (op == "distance" && ht != null)
        {
            if (datum == Datum.Tokyo)
            {
                throw new UsageException("東京測地系では 3 次元の距離（--height）は出せません");
            }
            // Both heights become ellipsoidal heights in point 1's datum. EllipsoidalHeight also
            // rejects a point whose own CRS is Tokyo, which covers a Tokyo --crs2.
            double hh1 = EllipsoidalHeight(p1, datum, ht);
            double hh2 = EllipsoidalHeight(p2, datum, ht);
            var e1 = SurveyCalc.Ecef(ell, p1.Lat, p1.Lon, hh1);
            var e2 = SurveyCalc.Ecef(ell, lat2, lon2, hh2);
            r["ellipsoidalHeight1"] = R(hh1, 4);
            r["ellipsoidalHeight2"] = R(hh2, 4);
            // Slope distance is the straight Euclidean distance between the two earth-centred
            // Cartesian positions, rounded to millimetres.
            r["slopeDistance"] = R(Math.Sqrt(Sq(e1.Item1 - e2.Item1) + Sq(e1.Item2 - e2.Item2) + Sq(e1.Item3 - e2.Item3)), 3);
        }
        if (a.Flag("--dms"))
        {
            // DmsOf works from the already rounded values stored in r.
            r["dms"] = DmsOf(r);
        }
        if (warnings.Count > 0)
        {
            // The warnings key is written only when there is at least one warning.
            r["warnings"] = new JsonArray(warnings.Select(w => (JsonNode?)JsonValue.Create(w)).ToArray());
        }
        // Commit's returned object is passed to Print for the remaining-count line.
        var q = Quota.Commit(1);
        Print(a, r, q);
        return UgcExit.Ok;
    }

    // ---- 起点・距離・方位角から終点 ----

    private static UgcExit Destination(UgcArgs a, string t1)
    {
        CoordRef crs = CrsArg.Parse(a.Value("--crs") ?? throw new UsageException("座標系 --crs がありません（例 jgd2011:jp:9・jgd2011:jp9・jgd2024:geographic・tokyo:jp:auto・jgd2011:utm:54・epsg:6677）"));
        bool swap = Axis(a);
        var pt = ParsePoint(t1, crs, swap, "点");
        // Both values are required. Num rejects non-finite input, and a distance of 0 passes the
        // check below.
        double dist = Num(a.Value("--distance") ?? throw new UsageException("--distance <m> がありません"), "--distance");
        double az = Num(a.Value("--azimuth") ?? throw new UsageException("--azimuth <度> がありません"), "--azimuth");
        if (dist < 0)
        {
            throw new UsageException("--distance は 0 以上です");
        }
        bool grid = a.Flag("--grid");
        // --grid works on plane coordinates, so it needs a projected zone.
        if (grid && !crs.Zone.IsProjected)
        {
            throw new UsageException("--grid は平面直角か UTM の座標系のときだけ使えます（方向角と平面距離で求めます）");
        }
        Quota.Check(1);
        EngineService.Initialize();
        Datum datum = crs.Datum;
        Ellipsoid ell = datum.Ellipsoid();
        // nx and ny stay null when no plane coordinates exist, either for a geographic CRS or when
        // projection returns null. The destination then has no x and y.
        double lat2, lon2; double? nx = null, ny = null;
        if (grid)
        {
            // In grid mode the angle is measured from the X axis: X grows by d·cos and Y by d·sin.
            // Start (100,200), 10 m at 90° gives about (100,210).
            double ang = az * Math.PI / 180.0;
            nx = pt.V1 + dist * Math.Cos(ang);
            ny = pt.V2 + dist * Math.Sin(ang);
            var ll = SurveyCalc.Unproject(datum, crs.Zone, nx.Value, ny.Value)
                ?? throw new UsageException("終点を緯度経度に直せませんでした");
            lat2 = ll.Item1; lon2 = ll.Item2;
        }
        else
        {
            (lat2, lon2) = SurveyCalc.Direct(ell, pt.Lat, pt.Lon, az, dist);
            if (crs.Zone.IsProjected && SurveyCalc.Project(datum, crs.Zone, lat2, lon2) is var xy && xy != null)
            {
                nx = xy.Value.Item1; ny = xy.Value.Item2;
            }
        }
        // The back azimuth is taken as the third item of the inverse solution from start to end,
        // the same value TwoPoints writes as azimuth21.
        double backAz = SurveyCalc.Inverse(ell, pt.Lat, pt.Lon, lat2, lon2).Item3;

        var r = new JsonObject
        {
            ["operation"] = "destination",
            ["crs"] = CrsArg.Id(crs),
            ["ellipsoid"] = datum == Datum.Tokyo ? "Bessel" : "GRS80",
            ["method"] = grid ? "grid" : "geodesic",
            ["point1"] = PointJson(pt, pt.Lat, pt.Lon),
            ["distance"] = dist,
            [grid ? "directionAngle" : "azimuth"] = az,
        };
        var dest = new JsonObject();
        if (nx.HasValue && ny.HasValue)
        {
            dest["x"] = R(nx.Value, 4);
            dest["y"] = R(ny.Value, 4);
            // The zone number is added only for UTM.
            if (crs.Zone.Kind == ZoneKind.Utm)
            {
                dest["zone"] = crs.Zone.Number;
            }
        }
        dest["lat"] = R(lat2, 10);
        dest["lon"] = R(lon2, 10);
        r["destination"] = dest;
        r["azimuth21"] = R(backAz, 8);
        if (a.Flag("--dms"))
        {
            r["dms"] = DmsOf(r);
        }
        var q = Quota.Commit(1);
        Print(a, r, q);
        return UgcExit.Ok;
    }

    // ---- 入力の読み取り ----

    private static bool Axis(UgcArgs a) => (a.Value("--axis") ?? "xy").ToLowerInvariant() switch
    {
        "xy" => false,
        "yx" => true,
        _ => throw new UsageException("--axis は xy（値1＝緯度・X・北）か yx（値1＝経度・Y・東）です"),
    };

    /// <summary>
    /// V1 and V2 hold the values after any axis swap, in the CRS's own units. Lat and Lon are in
    /// the CRS's datum, and H is null when no height was given.
    /// </summary>
    private sealed record Pt(CoordRef Crs, double V1, double V2, double? H, double Lat, double Lon);

    private static Pt ParsePoint(string text, CoordRef crs, bool swap, string what)
    {
        Zone zone = crs.Zone;
        // An auto zone is refused because unprojecting the input needs a fixed zone.
        if (zone.IsAuto)
        {
            throw new UsageException("入力の座標系に auto は使えません（系番号を指定してください）");
        }
        string[] parts = text.Split(',');
        // Exactly two or three comma-separated parts are accepted: value 1, value 2 and an
        // optional height.
        if (parts.Length is < 2 or > 3)
        {
            throw new UsageException(what + " は 値1,値2[,高さ] で書いてください（例 35.681236,139.767125 ／ -35363.2377,-5992.9196）: " + text);
        }
        double v1 = Num(parts[0], what + " の値1");
        double v2 = Num(parts[1], what + " の値2");
        double? h = parts.Length == 3 ? Num(parts[2], what + " の高さ") : null;
        // With --axis yx, "139.7,35.6" becomes value 1 = 35.6 and value 2 = 139.7, so later code
        // always sees latitude/X first.
        if (swap)
        {
            (v1, v2) = (v2, v1);
        }
        double lat, lon;
        // Plane and UTM zones are unprojected. Any other zone is treated as geographic and
        // range-checked as latitude, longitude.
        if (zone.Kind is ZoneKind.Jp or ZoneKind.Utm)
        {
            var ll = SurveyCalc.Unproject(crs.Datum, crs.Zone, v1, v2)
                ?? throw new UsageException(what + " を緯度経度に直せませんでした");
            (lat, lon) = ll;
        }
        else
        {
            if (v1 < -90 || v1 > 90 || v2 < -180 || v2 > 180)
            {
                throw new UsageException(what + " の地理座標は「緯度,経度」（十進の度）で書いてください");
            }
            (lat, lon) = (v1, v2);
        }
        return new Pt(crs, v1, v2, h, lat, lon);
    }

    /// <summary>入力の値をいったん測地系 d の緯度経度に直す。</summary>
    private static (double Lat, double Lon) ToDatum(Pt p, Datum d)
    {
        // The same datum needs no conversion. Otherwise ConvertAll's rows are searched for the
        // target datum, and an EditionException is thrown when no such row exists.
        if (p.Crs.Datum == d)
        {
            return (p.Lat, p.Lon);
        }
        var rows = PointConverter.ConvertAll(p.Crs.Datum, p.Lat, p.Lon, null, null, out _, null);
        var row = rows.FirstOrDefault(x => x.Datum == d)
            ?? throw new EditionException("この版では使えません: " + d.RawValue());
        return (row.Latitude, row.Longitude);
    }

    /// <summary>入力の高さを楕円体高にする（標高を渡したときはジオイドで戻す。GeoConverter と同じ）。</summary>
    private static double EllipsoidalHeight(Pt p, Datum d, string kind)
    {
        if (p.Crs.Datum == Datum.Tokyo)
        {
            throw new UsageException("東京測地系の点では 3 次元の距離（--height）は出せません");
        }
        // An ellipsoidal height that is already in the target datum is returned unchanged. Every
        // other case needs the geoid.
        if (kind == "ellipsoidal" && p.Crs.Datum == d)
        {
            return p.H!.Value;
        }
        if (!IxbeVo.Desktop.IxbeVoDesktop.Capabilities.Geoid)
        {
            throw new UsageException("この版はジオイドを含まないため、標高から楕円体高に直せません（--height ellipsoidal で楕円体高を渡してください）");
        }
        double h = p.H!.Value;
        // An ellipsoidal height in another datum is first turned into an orthometric height by
        // subtracting the source datum's geoid. UsesGeoid2011 chooses which model supplies it.
        if (kind == "ellipsoidal")
        {
            double geo = PointConverter.UsesGeoid2011(p.Crs.Datum)
                ? GeoidCorrection.CalculateGeoid2011(p.Lat, p.Lon)
                : GeoidCorrection.CalculateGeoid2024(p.Lat, p.Lon);
            if (!GeoidCorrection.IsValidGeoid(geo))
            {
                throw new UsageException("ジオイド・モデルの範囲外の点です");
            }
            h -= geo;
        }
        var back = PointConverter.ConvertAll(p.Crs.Datum, p.Lat, p.Lon, h, null, out _, null)
            .FirstOrDefault(x => x.Datum == d);
        // The result is the converted height plus the target geoid height, and both must be
        // finite.
        return back?.Height is { } h2 && back.GeoidHeight is { } g && double.IsFinite(h2) && double.IsFinite(g)
            ? h2 + g
            : throw new UsageException("ジオイド・モデルの範囲外の点なので、楕円体高に直せません");
    }

    // ---- 結果の出力 ----

    private static JsonObject PointJson(Pt p, double lat, double lon) => new()
    {
        ["values"] = new JsonArray(p.V1, p.V2),
        ["height"] = p.H,
        ["lat"] = R(lat, 10),
        ["lon"] = R(lon, 10),
    };

    private static JsonObject DmsOf(JsonObject r)
    {
        var o = new JsonObject();
        foreach (string key in AngleKeys)
        {
            // Only keys that are present and hold a number are converted.
            if (r[key] is JsonValue v && v.TryGetValue<double>(out double deg))
            {
                o[key] = SurveyCalc.Dms(deg);
            }
        }
        return o;
    }

    /// <summary>
    /// Returns the Missing exit before any quota check. JSON mode describes the one missing enum
    /// parameter with its two allowed values, and text mode writes to standard error.
    /// </summary>
    private static UgcExit Missing(UgcArgs a, string op, (string, string) m)
    {
        if (a.Json)
        {
            var env = JsonOut.Envelope("measure", UgcExit.Missing);
            env["status"] = "missing_parameters";
            env["operation"] = op;
            env["missing"] = new JsonArray(new JsonObject
            {
                ["id"] = m.Item1, ["label"] = m.Item2, ["type"] = "enum",
                ["values"] = new JsonArray("ellipsoidal", "TP"),
            });
            JsonOut.Print(env);
        }
        else
        {
            Console.Error.WriteLine("ugc: 足りない情報: " + m.Item2);
        }
        return UgcExit.Missing;
    }

    private static void Print(UgcArgs a, JsonObject r, JsonObject quota)
    {
        // Ang prints degrees to six places plus DMS, or a dash when the key is absent.
        string Ang(string k) => r[k] is JsonValue v && v.TryGetValue<double>(out double d)
            ? F(d, 6) + "°（" + SurveyCalc.Dms(d) + "）" : "—";
        // JSON mode prints the whole result and the quota in one envelope, with no text lines.
        if (a.Json)
        {
            var env = JsonOut.Envelope("measure", UgcExit.Ok);
            env["status"] = "ok";
            env["result"] = r;
            env["quota"] = quota;
            JsonOut.Print(env);
            return;
        }
        var o = UgcConsole.Out;
        if ((string)r["operation"]! == "destination")
        {
            var dest = (JsonObject)r["destination"]!;
            // X and Y are printed only when the destination has x, meaning plane coordinates
            // exist.
            o.WriteLine("終点（" + ((string)r["method"]! == "grid" ? "方向角と平面距離" : "測地線") + "）:"
                + (dest["x"] != null ? $" X {F((double)dest["x"]!, 4)}  Y {F((double)dest["y"]!, 4)} " : " ")
                + "緯度 " + F((double)dest["lat"]!, 9) + "  経度 " + F((double)dest["lon"]!, 9));
            o.WriteLine("終点から起点への方位角: " + Ang("azimuth21"));
        }
        else
        {
            // Each distance line depends on whether its key is present. That follows from the
            // operation, a projected zone and --height.
            if (r["geodesicDistance"] != null)
            {
                o.WriteLine("楕円体面上の距離（測地線長）: " + F((double)r["geodesicDistance"]!, 3) + " m");
            }
            if (r["gridDistance"] != null)
            {
                o.WriteLine($"平面距離（{(int)r["zone"]!}系等の平面上）: {F((double)r["gridDistance"]!, 3)} m");
            }
            if (r["slopeDistance"] != null)
            {
                o.WriteLine("3 次元の距離（斜距離）: " + F((double)r["slopeDistance"]!, 3) + " m");
            }
            o.WriteLine("方位角（真北から） 点1→点2: " + Ang("azimuth12") + "  点2→点1: " + Ang("azimuth21"));
            // The plane block shows only when directionAngle12 exists, that is, when point 1's
            // zone is projected.
            if (r["directionAngle12"] != null)
            {
                o.WriteLine("方向角（X 軸から・座標の弦） 点1→点2: " + Ang("directionAngle12") + "  点2→点1: " + Ang("directionAngle21"));
                o.WriteLine("方向角（測地線の向き） 点1: " + Ang("geodesicDirectionAngle12") + "  点2: " + Ang("geodesicDirectionAngle21"));
                o.WriteLine("縮尺係数 点1: " + F((double)r["scaleFactor1"]!, 9) + "  点2: " + F((double)r["scaleFactor2"]!, 9));
                o.WriteLine("子午線収差角 点1: " + Ang("meridianConvergence1") + "  点2: " + Ang("meridianConvergence2"));
            }
        }
        foreach (var w in (r["warnings"] as JsonArray) ?? [])
        {
            o.WriteLine("注意: " + w);
        }
        // The remaining-count line appears only when the quota object has a remaining key.
        if (quota["remaining"] is { } rem)
        {
            o.WriteLine($"今日の無料の残り: 1 点ずつの計算 {rem} 回");
        }
    }

    private static double Num(string s, string what)
    {
        // The value is trimmed and parsed in the invariant culture, and NaN or infinity is
        // rejected even if it parses.
        if (!double.TryParse(s.Trim(), NumberStyles.Float, Inv, out double v) || !double.IsFinite(v))
        {
            throw new UsageException(what + " が数値ではありません: " + s);
        }
        return v;
    }

    /// <summary>
    /// Rounds halves away from zero, so R(2.5, 0) gives 3 rather than banker's 2.
    /// </summary>
    private static double R(double v, int digits) => Math.Round(v, digits, MidpointRounding.AwayFromZero);
    private static double Sq(double v) => v * v;
    /// <summary>
    /// Fixed-point invariant formatting, for example F(1.5, 3) gives "1.500".
    /// </summary>
    private static string F(double v, int digits) => v.ToString("F" + digits, Inv);
}
