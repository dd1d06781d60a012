/*
 * Computes total and per-feature area, perimeter or line length for one or more input files, and
 * reports them as text or JSON, optionally writing a CSV or JSON file. Run checks the options,
 * expands the inputs and checks the license. It then hands each file to One, which reads the file
 * through ConvertCommand.CheckFile. One turns every usable feature into Part objects whose Rings
 * hold both plane-rectangular metres and geodetic degrees, checks the rings and sums the
 * per-feature values. Run folds the per-file reports into a summary and an exit code. The complete
 * report goes to --out unchanged, while stdout gets a copy trimmed by --per-feature, --offset and
 * --limit.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using GeoConverterJP.Survey;

namespace GeoConverterJP.Ugc;

/// <summary>
/// ugc geometry area | perimeter | length. Area and perimeter are planar
/// (after the zone projection) or on the ellipsoid; the input CRS comes from
/// the file, --from or --in-acrs.
/// </summary>
public static class GeometryCommand
{
    /// <summary>
    /// Cap on per-feature lines in human output, and the value handed to Paging.Limit for JSON
    /// paging.
    /// </summary>
    private const int StdoutLimit = 20;

    public static UgcExit Run(UgcArgs a, List<string> rest, LicenseManager license)
    {
        a.Allow("geometry", "--method", "--out", "--per-feature", "--from", "--in-acrs", "--offset", "--limit");
        var offset = Paging.Offset(a);
        var limit = Paging.Limit(a, StdoutLimit);
        // rest[0] is the operation and everything after it is an input path, so at least one file
        // is required.
        if (rest.Count < 2)
            throw new UsageException("ugc geometry area|perimeter|length \"<ファイル>\"… [--method plane|geodesic] [--per-feature] [--out <file.csv|json>]");
        var op = rest[0];
        if (op is not ("area" or "perimeter" or "length"))
            throw new UsageException($"知らない計算です: geometry {op}（area・perimeter・length）");
        var files = rest.Skip(1).ToList();
        var method = (a.Value("--method") ?? "plane").ToLowerInvariant();
        if (method is not ("plane" or "geodesic"))
            throw new UsageException("--method は plane（座標面積）か geodesic（楕円体面上）です");
        var outPath = a.Value("--out");
        // The extension decides the export format later in WriteOut. The checks run before any
        // file is read, so a bad target fails fast.
        if (outPath is not null)
        {
            if (Path.GetExtension(outPath).ToLowerInvariant() is not (".csv" or ".json"))
                throw new UsageException("--out は .csv か .json のファイルです");
            UgcSandbox.Check(outPath, "出力");
            // An existing target is refused rather than overwritten.
            if (File.Exists(outPath))
                throw new UsageException($"出力のファイルが既にあります（上書きしません）: {outPath}");
        }
        // --from and --in-acrs are parsed once and applied to every input file.
        CoordRef? from = a.Value("--from") is { } fs ? CrsArg.Parse(fs) : null;
        CrsSidecar? inAcrs = a.Value("--in-acrs") is { } acrsPath ? ConvertCommand.ReadAcrs(acrsPath, "--in-acrs") : null;
        var expanded = ConvertCommand.ExpandInputs(files, a.Json, "geometry");
        // A null expansion ends the command with the usage exit code before any license check or
        // computation.
        if (expanded is null)
            return UgcExit.Usage;
        // The license gate comes after argument validation, so usage errors are still reported
        // when the tool is locked. In JSON mode the refusal is an envelope with status
        // license_required instead of a stderr line.
        if (!license.IsUnlocked)
        {
            if (a.Json)
            {
                var env = JsonOut.Envelope("geometry", UgcExit.License);
                env["status"] = "license_required";
                env["error"] = "面積・周長・長さはファイルを扱う計算のため UwGCnv のライセンス（試用を含む）が要ります。";
                JsonOut.Print(env);
            }
            else
            {
                System.Console.Error.WriteLine("ugc: 🔒 面積・周長・長さはファイルを扱う計算のため UwGCnv のライセンス（試用を含む）が要ります。");
            }
            return UgcExit.License;
        }
        EngineService.Initialize();

        // Each input gets one report object. One returns a report rather than throwing for bad
        // input, so a broken file does not stop the others.
        var reports = expanded.Select(input => One(input, op, method, from, inAcrs)).ToList();

        int ok = reports.Count(x => Status(x) == "ok");
        int missing = reports.Count(x => Status(x) == "missing_parameters");
        // Any invalid_input or failed report moves the exit off Ok/Missing. For example, 2 ok + 1
        // failed gives Partial; 0 ok + 0 missing + 2 failed gives Failed; all files
        // missing_parameters gives Missing.
        var exit = reports.Count - ok - missing == 0
            ? missing > 0 ? UgcExit.Missing : UgcExit.Ok
            : ok + missing > 0 ? UgcExit.Partial : UgcExit.Failed;
        var summary = new JsonObject
        {
            ["files"] = reports.Count,
            ["ok"] = ok,
            ["missing"] = missing,
            ["invalid"] = reports.Count(x => Status(x) == "invalid_input"),
            ["failed"] = reports.Count(x => Status(x) == "failed"),
        };
        var good = reports.Where(x => Status(x) == "ok").ToList();
        // Only ok reports feed the summary, so features and the total ignore files that were
        // invalid, missing or failed.
        summary["features"] = good.Sum(x => x["count"]?.GetValue<int>() ?? 0);
        // The total is read from the key named after the operation, such as "area". One writes
        // that same key in each ok report.
        double total = good.Sum(x => x[op]?.GetValue<double>() ?? 0d);
        summary[op] = R(total, 3);
        // Hectares are m² / 10000. For example, 12345.678 m² gives 1.2345678 ha, rounded to 7
        // digits.
        if (op == "area")
            summary["areaHa"] = R(total / 10000d, 7);

        var full = JsonOut.Envelope("geometry", exit);
        // With several files that disagree, the top status is "partial". With a single file it is
        // that file's own status, such as invalid_input or failed.
        full["status"] = exit == UgcExit.Ok ? "ok" : exit == UgcExit.Missing ? "missing_parameters"
            : reports.Count == 1 ? Status(reports[0]) : "partial";
        full["operation"] = op;
        full["method"] = method;
        full["summary"] = summary;
        // Each report is deep-cloned because a JsonNode can have only one parent. The originals
        // are still used by WriteOut and PrintHuman.
        full["files"] = new JsonArray(reports.Select(x => (JsonNode?)x.DeepClone()).ToArray());
        // The export is written from the untrimmed report, so --out always holds every feature
        // regardless of paging.
        if (outPath is not null)
            WriteOut(outPath, full, reports);

        if (a.Json)
        {
            // Trimming works on a clone, so the already-written export and the reports keep every
            // feature.
            var shown = (JsonObject)full.DeepClone();
            foreach (var node in shown["files"] as JsonArray ?? [])
            {
                // When UgcOpen.FullOutput is set, every file's features are printed untrimmed.
                if (node is not JsonObject f || UgcOpen.FullOutput)
                    continue;
                // Without --per-feature, stdout JSON carries only per-file totals.
                if (!a.Flag("--per-feature"))
                {
                    f.Remove("features");
                    continue;
                }
                // A page is cut only when there are more features than the limit or an offset was
                // given. For example, 50 features with offset 0 and limit 20 give 20 shown,
                // featuresTruncated 30 and nextOffset 20.
                if (f["features"] is JsonArray fs2 && (fs2.Count > limit || offset > 0))
                {
                    var page = fs2.Skip(offset).Take(limit).Select(n => n!.DeepClone()).ToArray();
                    var left = Math.Max(0, fs2.Count - offset - page.Length);
                    f["featuresTotal"] = fs2.Count;
                    f["featuresOffset"] = offset;
                    f["features"] = new JsonArray(page);
                    if (left > 0)
                    {
                        f["featuresTruncated"] = left;
                        f["nextOffset"] = offset + page.Length;
                    }
                }
            }
            if (outPath is not null)
                shown["out"] = Path.GetFullPath(outPath);
            JsonOut.Print(shown);
        }
        else
        {
            PrintHuman(op, reports, summary, a.Flag("--per-feature"), outPath);
        }
        return exit;
    }

    /// <summary>
    /// An absent status reads as an empty string, which none of the status comparisons match.
    /// </summary>
    private static string Status(JsonObject f) => f["status"]?.GetValue<string>() ?? "";

    /// <summary>One file. Every report carries the shared vocabulary
    /// (missing_parameters, invalid_input) beside the command's own counters.</summary>
    private static JsonObject One(string input, string op, string method, CoordRef? from, CrsSidecar? inAcrs)
    {
        FileConversionSession? session = null;
        // CheckFile hands back the opened session through the callback; session stays null when
        // the file could not be opened that far.
        var check = ConvertCommand.CheckFile(input, s => session = s, from, inAcrs);
        var rep = new JsonObject { ["file"] = input, ["status"] = check["status"]?.DeepClone() };
        // Only these diagnostic fields are carried from the check into the report, and only when
        // present.
        foreach (var k in new[] { "format", "inputCrs", "missing", "hint", "error" })
        {
            if (check[k] is { } v)
                rep[k] = v.DeepClone();
        }
        // Anything but a readable ok file returns here with the check's status and fields
        // unchanged.
        if (Status(rep) != "ok" || session is null)
            return rep; // missing_parameters / failed pass through as-is

        var crs = session.EffectiveInputRef;
        // isSima is true only for SIMA input. It turns on hole-row merging, and it lets parcels count
        // as lines for the length operation.
        bool isSima = session.InputFormat == GeoFileFormat.Sima;
        var notes = new List<string>();
        var invalid = new JsonArray();
        var features = session.InputFeatureSetForMap().Features;

        // Representative coordinate for the zone estimate (only when not told).
        var probe = features
            .Where(x => x.Geometry.Kind is not (GeometryKind.Point or GeometryKind.MultiPoint))
            .SelectMany(x => x.Geometry.AllVertices)
            .Select(v => v.InputPair(crs))
            .FirstOrDefault(p => p is not null);
        // A file with no readable line or polygon vertex becomes missing_parameters, not invalid.
        if (probe is null)
            return Missing(rep, op == "length" ? "線がありません（点だけのデータからは長さを出しません）"
                : "面の並びがありません（点だけのデータからは面積を出しません。点の並びを推測しません）");

        var datum = crs.Datum;
        // If the probe cannot be turned into latitude and longitude, zone detection falls back to
        // (0, 0).
        var (lat0, lon0) = ToGeo(crs, probe.Value) ?? (0, 0);
        // planeZone is the input's own zone when it is already plane rectangular. Otherwise it is
        // estimated from the probe, and every vertex is projected into it by MakeRing.
        Zone planeZone = crs.Zone.Kind == ZoneKind.Jp
            ? crs.Zone
            : Zone.Jp(GaussKrugerProjection.AutoDetectZone(lat0, lon0));
        if (method == "plane" && crs.Zone.Kind != ZoneKind.Jp)
            notes.Add($"入力が平面直角座標でないため、{planeZone.Number}系（{datum.DisplayName()}）に変換して座標面積・距離を出しました");

        var parts = new List<Part>();
        var partsByName = new Dictionary<string, Part>(StringComparer.Ordinal);
        var holes = new List<(string Base, int Index, Ring Hole)>();
        for (int i = 0; i < features.Count; i++)
        {
            var f = features[i];
            var geo = f.Geometry;
            if (geo.Kind is GeometryKind.Point or GeometryKind.MultiPoint)
                continue; // points don't carry areas
            // Unnamed features get a 1-based positional name; the third feature becomes "#3".
            string name = f.Name.Length > 0 ? f.Name : $"#{i + 1}";
            // A SIMA polygon named like "X(穴1)" is kept aside as a hole of X. If its ring does not
            // read, it drops through and is handled as an ordinary feature, where it is then
            // reported as invalid.
            if (isSima && geo.Kind == GeometryKind.Polygon && HoleName.Match(name) is { Success: true } m)
            {
                var hole = MakeRing(geo.Polygons[0].Outer, crs, datum, planeZone);
                if (hole is not null)
                {
                    holes.Add((m.Groups["base"].Value, i, hole));
                    continue;
                }
            }
            var p = new Part { Index = i + 1, Name = name, Layer = f.Layer, Kind = geo.KindName, Attributes = f.Attributes };
            bool bad = false;
            switch (geo.Kind)
            {
                case GeometryKind.Polygon:
                case GeometryKind.MultiPolygon:
                    foreach (var poly in geo.Polygons)
                    {
                        var outer = MakeRing(poly.Outer, crs, datum, planeZone);
                        var holeRings = poly.Holes.Select(h => MakeRing(h, crs, datum, planeZone)).ToList();
                        // One unreadable ring marks the whole feature invalid; the break leaves
                        // the remaining polygons unread.
                        if (outer is null || holeRings.Any(h => h is null))
                        {
                            bad = true;
                            break;
                        }
                        p.Polys.Add((outer, holeRings.Select(h => h!).ToList()));
                    }
                    break;
                case GeometryKind.Line:
                    // A line goes through MakeRing too, so a line whose last point equals its
                    // first loses that repeated point.
                    if (MakeRing(geo.Points, crs, datum, planeZone) is { } ring) p.Lines.Add(ring); else bad = true;
                    break;
                case GeometryKind.MultiLine:
                    foreach (var l in geo.Lines)
                    {
                        if (MakeRing(l, crs, datum, planeZone) is { } r) p.Lines.Add(r); else bad = true;
                    }
                    break;
            }
            if (bad)
                invalid.Add(new JsonObject { ["feature"] = name, ["index"] = i + 1, ["reason"] = "座標を読めない頂点があります" });
            else
            {
                parts.Add(p);
                // TryAdd keeps the first feature seen under a name, so a hole row with a
                // duplicated parcel name attaches to the earliest one.
                partsByName.TryAdd(name, p);
            }
        }
        // SIMA: holes written as their own polygon rows go back to their
        // parcel; a floating hole becomes a parcel of its own.
        foreach (var (theBase, fi, hole) in holes)
        {
            // A hole is attached only when its parcel exists and has exactly one polygon.
            // Otherwise it is added as a separate parcel with its own index and a warning.
            if (partsByName.TryGetValue(theBase, out var owner) && owner.Polys.Count == 1)
                owner.Polys[0].Holes.Add(hole);
            else
            {
                var loose = new Part { Index = fi + 1, Name = features[fi].Name, Layer = features[fi].Layer, Kind = "面", Attributes = features[fi].Attributes };
                loose.Polys.Add((hole, new()));
                parts.Add(loose);
                notes.Add($"「{features[fi].Name}」の持ち主の区画「{theBase}」が無いので、ふつうの区画として扱いました");
            }
        }
        if (holes.Count > 0 && op != "length")
            notes.Add("SIMA の「名前(穴n)」の区画は、同じ名前の区画の穴として引きました");
        if (isSima && op != "length" && parts.Any(p => p.Polys.Count > 0))
            notes.Add("SIMA の区画（3 点以上）はすべて面として扱いました（線として書かれた区画も面積・周長に入ります）");

        // Loose holes are appended after the loop, so sorting by the 1-based feature index
        // restores file order.
        parts.Sort((x, y) => x.Index.CompareTo(y.Index));
        var values = new JsonArray();
        double sum = 0;
        int counted = 0;
        bool simaParcelsAsLength = false;
        // The ellipsoid follows the input datum and is used only by the geodesic method.
        var ell = datum.Ellipsoid();
        foreach (var p in parts)
        {
            var o = new JsonObject { ["index"] = p.Index, ["name"] = p.Name, ["kind"] = p.Kind };
            if (p.Layer is { Length: > 0 } l0)
                o["layer"] = l0;
            string? reason = null;
            double value = 0;
            switch (op)
            {
                case "area":
                case "perimeter":
                {
                    // Features without polygons are skipped entirely for area and perimeter, so
                    // they add neither to count nor to invalid.
                    if (p.Polys.Count == 0)
                        continue; // lines / points carry no area or perimeter
                    double areaSum = 0, periSum = 0;
                    foreach (var (outer, outerHoles) in p.Polys)
                    {
                        // ??= keeps the first problem found. Each hole must be a proper ring with
                        // every vertex inside or on the outer ring; only vertices are tested, not
                        // edges.
                        reason ??= CheckRing(outer.Plane, "外周");
                        for (int j = 0; j < outerHoles.Count && reason is null; j++)
                        {
                            reason = CheckRing(outerHoles[j].Plane, $"穴{j + 1}");
                            if (reason is null && !outerHoles[j].Plane.All(v => Inside(outer.Plane, v) || OnBoundary(outer.Plane, v)))
                                reason = $"穴{j + 1} が外周の外にあります";
                        }
                        // After a problem the remaining polygons are not summed, and the feature
                        // is later listed as invalid instead of counted.
                        if (reason is not null) break;
                        // Each polygon adds outer area minus its holes, while its perimeter adds
                        // outer and hole lengths. For example, an outer ring of 100 m² and 40 m
                        // with a hole of 20 m² and 18 m gives 80 m² and 58 m.
                        areaSum += RingArea(outer, method, ell) - outerHoles.Sum(h => RingArea(h, method, ell));
                        periSum += RingPerimeter(outer, method, ell, closed: true) + outerHoles.Sum(h => RingPerimeter(h, method, ell, closed: true));
                    }
                    // Holes that cancel the whole outer area make the feature invalid rather than
                    // a zero or negative value.
                    if (reason is null && areaSum <= 0)
                        reason = "穴を引いた面積が 0 以下です（外周と穴の関係が矛盾しています）";
                    value = op == "area" ? areaSum : periSum;
                    if (op == "area")
                    {
                        o["area"] = R(areaSum, 3);
                        o["areaHa"] = R(areaSum / 10000d, 7);
                    }
                    // The perimeter is written for both the area and perimeter operations, and the
                    // area fields only for area.
                    o["perimeter"] = R(periSum, 3);
                    o["holes"] = p.Polys.Sum(x => x.Holes.Count);
                    break;
                }
                case "length":
                {
                    if (p.Lines.Count > 0)
                    {
                        double len = 0;
                        foreach (var ring in p.Lines)
                        {
                            // A line with fewer than two points is flagged, but its length is
                            // still summed so the loop finishes.
                            if (ring.Plane.Count < 2)
                                reason ??= "線の点が 2 つ未満です";
                            len += RingPerimeter(ring, method, ell, closed: false);
                        }
                        value = len;
                    }
                    else if (isSima && p.Polys.Count > 0)
                    {
                        simaParcelsAsLength = true; // SIMA parcels are treated as areas here too
                        double len = 0;
                        foreach (var (outer, outerHoles) in p.Polys)
                        {
                            reason ??= CheckRing(outer.Plane, "外周");
                            len += RingPerimeter(outer, method, ell, closed: true) + outerHoles.Sum(h => RingPerimeter(h, method, ell, closed: true));
                        }
                        value = len;
                    }
                    else continue; // planar features carry no length
                    o["length"] = R(value, 3);
                    break;
                }
            }
            if (reason is not null)
                invalid.Add(new JsonObject { ["feature"] = p.Name, ["index"] = p.Index, ["reason"] = reason });
            else
            {
                sum += value;
                counted++;
                // Attributes are copied only for counted features, each value stored as a JSON
                // string.
                o["attributes"] = new JsonObject(p.Attributes.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)JsonValue.Create(kv.Value))));
                values.Add(o);
            }
        }
        if (simaParcelsAsLength)
            notes.Add("SIMA の区画は面として扱いました（length には区画の周長を返しています）");
        if (op == "length" && !isSima && parts.Any(p => p.Polys.Count > 0))
            notes.Add("面は length に入れていません（面の周りの長さは perimeter で）");
        // Any invalid feature makes the whole file invalid_input. No count or total is emitted,
        // and warnings gathered so far are kept.
        if (invalid.Count > 0)
        {
            // A self-intersecting or torn ring is a bad file, and a total
            // must not hide it.
            rep["status"] = "invalid_input";
            rep["invalid"] = invalid;
            if (notes.Count > 0)
                rep["warnings"] = Arr(notes);
            return rep;
        }
        // Counted stays 0 when every feature was skipped for the operation, for example a file of
        // lines asked for area.
        if (counted == 0)
            return Missing(rep, op == "length" ? "線がありません（面の周りの長さは perimeter で）"
                : "面の並びがありません（点・線だけのデータからは面積を出しません。点の並びを推測しません）");

        rep["method"] = method;
        if (method == "plane")
            rep["zone"] = planeZone.Number;
        else
            rep["ellipsoid"] = datum == Datum.Tokyo ? "Bessel" : "GRS80";
        rep["count"] = counted;
        rep[op] = R(sum, 3);
        if (op == "area")
            rep["areaHa"] = R(sum / 10000d, 7);
        if (notes.Count > 0)
            rep["warnings"] = Arr(notes);
        rep["features"] = values;
        return rep;
    }

    private static JsonObject Missing(JsonObject f, string label)
    {
        // Status and missing are overwritten on the report, and fields copied earlier from the
        // check, such as file and format, stay.
        f["status"] = "missing_parameters";
        f["missing"] = new JsonArray(new JsonObject
        {
            ["id"] = "geometry", ["label"] = label, ["type"] = "string", ["required"] = true,
        });
        return f;
    }

    /// <summary>Planar ring (plane rectangular meters) + geodetic ring
    /// (degrees) from same-Datum CRS pairs; null when a vertex did not read.</summary>
    private static Ring? MakeRing(List<GeoPointRecord> pts, CoordRef crs, Datum datum, Zone planeZone)
    {
        // Plane and geo gain one entry per vertex in the same order, so both lists of the Ring
        // describe the same points.
        var plane = new List<(double E, double N)>();
        var geo = new List<(double Lat, double Lon)>();
        foreach (var v in pts)
        {
            if (v.InputPair(crs) is not { } pair)
                return null;
            if (ToGeo(crs, pair) is not { } g)
                return null;
            geo.Add(g);
            // Plane-rectangular input keeps its own coordinates; any other input is projected into
            // planeZone from the geodetic point.
            if (crs.Zone.Kind == ZoneKind.Jp)
                plane.Add(pair);
            else if (SurveyCalc.Project(datum, planeZone, g.Lat, g.Lon) is { } p)
                plane.Add(p);
            else
                return null;
        }
        // GIS exports repeat the first vertex at the end; cadastral rings do
        // not — drop the closing duplicate so area and perimeter agree.
        if (plane.Count > 1 && plane[0] == plane[^1])
        {
            plane.RemoveAt(plane.Count - 1);
            geo.RemoveAt(geo.Count - 1);
        }
        return new Ring(plane, geo);
    }

    /// <summary>
    /// Projected input (plane rectangular or UTM) is unprojected with its own datum and zone. Any
    /// other pair is returned as it stands, its first member as latitude and its second as
    /// longitude.
    /// </summary>
    private static (double Lat, double Lon)? ToGeo(CoordRef crs, (double E, double N) pair) => crs.Zone.Kind switch
    {
        ZoneKind.Jp or ZoneKind.Utm => SurveyCalc.Unproject(crs.Datum, crs.Zone, pair.E, pair.N),
        _ => (pair.E, pair.N),
    };

    /// <summary>A ring with fewer than three distinct points or a
    /// self-intersection is not a shape.</summary>
    private static string? CheckRing(List<(double X, double Y)> ring, string what)
    {
        // Distinct compares exact coordinate values, so A,B,A,B counts as two points and is
        // rejected.
        if (ring.Distinct().Count() < 3)
            return $"{what}の点が 3 つ未満です";
        if (SurveyCalc.SelfIntersects(ring))
            return $"{what}が自己交差しています";
        return null;
    }

    /// <summary>Absolute area of one ring (planar or on the ellipsoid).</summary>
    private static double RingArea(Ring r, string method, Ellipsoid e) => method == "plane"
        ? Math.Abs(SurveyCalc.PlaneSignedArea(r.Plane))
        : SurveyCalc.GeodesicPolygon(e, r.Geo).Area;

    private static double RingPerimeter(Ring r, string method, Ellipsoid e, bool closed)
    {
        if (method == "plane")
            return SurveyCalc.PlanePerimeter(r.Plane, closed);
        double total = 0;
        // Geodesic length sums inverse distances between consecutive vertices. A closed ring adds
        // the last-to-first leg only when it has more than two vertices; for a triangle A,B,C that
        // gives AB+BC+CA.
        for (int i = 1; i < r.Geo.Count; i++)
            total += SurveyCalc.Inverse(e, r.Geo[i - 1].Lat, r.Geo[i - 1].Lon, r.Geo[i].Lat, r.Geo[i].Lon).Distance;
        if (closed && r.Geo.Count > 2)
            total += SurveyCalc.Inverse(e, r.Geo[^1].Lat, r.Geo[^1].Lon, r.Geo[0].Lat, r.Geo[0].Lon).Distance;
        return total;
    }

    /// <summary>Even-odd point-in-ring test (same plane is expected).</summary>
    private static bool Inside(List<(double X, double Y)> poly, (double X, double Y) p)
    {
        bool inside = false;
        // Casts a ray toward +X and flips on each crossed leg. For the square
        // (0,0),(10,0),(10,10),(0,10) and point (5,5), only the leg at x=10 lies to the right, so
        // one flip gives inside.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var (xi, yi) = poly[i];
            var (xj, yj) = poly[j];
            // The division is reached only when the two y values are on opposite sides of p.Y, so
            // yj − yi is never zero there.
            if ((yi > p.Y) != (yj > p.Y)
                && p.X < (xj - xi) * (p.Y - yi) / (yj - yi) + xi)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>Within rounding distance of a ring leg (a parcel corner may
    /// sit exactly on the outer ring in cadastral survey data).</summary>
    private static bool OnBoundary(List<(double X, double Y)> poly, (double X, double Y) p)
    {
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var (ax, ay) = poly[j];
            var (bx, by) = poly[i];
            // cross / len is the point's perpendicular distance from the leg's line, in planar
            // metres. The bounding-box check with the same 1e-6 slack keeps points on the line's
            // extension from counting.
            double cross = (bx - ax) * (p.Y - ay) - (by - ay) * (p.X - ax);
            double len = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            // Zero-length legs from repeated vertices are skipped. For the leg (0,0)-(10,0) and p
            // = (4,0), cross is 0 and the box holds, so the point counts as on the boundary.
            if (len > 0 && Math.Abs(cross) / len < 1e-6
                && p.X >= Math.Min(ax, bx) - 1e-6 && p.X <= Math.Max(ax, bx) + 1e-6
                && p.Y >= Math.Min(ay, by) - 1e-6 && p.Y <= Math.Max(ay, by) + 1e-6)
                return true;
        }
        return false;
    }

    private static void PrintHuman(string op, List<JsonObject> files, JsonObject summary, bool perFeature, string? outPath)
    {
        // Area prints as m² with hectares to 4 digits; perimeter and length print as metres.
        string Unit(double v) => op == "area" ? $"{F(v, 3)} m²（{F(v / 10000d, 4)} ha）" : $"{F(v, 3)} m";
        var o = UgcConsole.Out;
        foreach (var f in files)
        {
            string file = f["file"]!.GetValue<string>();
            switch (Status(f))
            {
                case "ok":
                {
                    string system = f["method"]!.GetValue<string>() == "plane"
                        ? $"座標面積・{f["zone"]}系" : $"楕円体面上・{f["ellipsoid"]}";
                    // For perimeter and length the system label uses 平面 instead of the
                    // area-specific 座標面積.
                    if (op != "area")
                        system = system.Replace("座標面積", "平面");
                    o.WriteLine($"✓ {file}: {(op == "area" ? "面積" : op == "perimeter" ? "周長" : "長さ")} {Unit(f[op]!.GetValue<double>())}（{f["count"]} 図形・{system}）");
                    if (perFeature)
                    {
                        var features = f["features"] as JsonArray ?? [];
                        // Human output always caps the list at StdoutLimit and ignores --offset
                        // and --limit; the full list is in the export.
                        foreach (var n in features.Take(StdoutLimit))
                            o.WriteLine($"    {n!["index"]} {n["name"]}: {Unit(n[op]!.GetValue<double>())}{(n["holes"] is { } h && h.GetValue<int>() > 0 ? $"（穴 {h}）" : "")}");
                        if (features.Count > StdoutLimit)
                            o.WriteLine($"    …ほか {features.Count - StdoutLimit} 図形（全件は --out <file>）");
                    }
                    break;
                }
                case "missing_parameters":
                    // Labels are de-duplicated before joining, so repeated missing items print
                    // once.
                    o.WriteLine("△ " + file + " 足りない情報: " + string.Join("・", (f["missing"] as JsonArray ?? []).Select(m => m?["label"]?.GetValue<string>()).Distinct()));
                    if (f["hint"] is { } hint)
                        o.WriteLine($"    → {hint}");
                    break;
                case "invalid_input":
                    foreach (var x in f["invalid"] as JsonArray ?? [])
                        o.WriteLine($"✕ {file} 図形 {x!["index"]}「{x["feature"]}」: {x["reason"]}");
                    break;
                default:
                    o.WriteLine($"✕ {file} {f["error"]}");
                    break;
            }
            foreach (var w in f["warnings"] as JsonArray ?? [])
                o.WriteLine($"    注意: {w}");
        }
        // The total line appears only for more than one file and sums ok files only.
        if (files.Count > 1)
            o.WriteLine($"合計: {Unit(summary[op]!.GetValue<double>())}（{summary["ok"]} ファイル・{summary["features"]} 図形）");
        if (outPath is not null)
            o.WriteLine($"全件: {Path.GetFullPath(outPath)}");
    }

    private static void WriteOut(string path, JsonObject full, List<JsonObject> files)
    {
        string fullPath = Path.GetFullPath(path);
        // The full path always has a directory part here, so the parent folders can be created
        // before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        if (fullPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            // JSON is written as UTF-8 without a byte order mark.
            File.WriteAllText(fullPath, JsonOut.Serialize(full), new UTF8Encoding(false));
            return;
        }
        var sb = new StringBuilder("ファイル,番号,名前,種類,レイヤ,面積(m2),面積(ha),周長(m),長さ(m),穴\n");
        foreach (var f in files)
        {
            // Only reports with a features array, which means ok files, contribute CSV rows.
            foreach (var x in f["features"] as JsonArray ?? [])
            {
                // A field the feature lacks becomes an empty cell. For example, area and areaHa
                // are empty for perimeter and length runs.
                static string V(JsonNode x, string k) => x[k] is JsonValue v ? v.ToString() : "";
                sb.Append(string.Join(",", new[] { f["file"]!.GetValue<string>(), V(x!, "index"), V(x!, "name"), V(x!, "kind"), V(x!, "layer"), V(x!, "area"), V(x!, "areaHa"), V(x!, "perimeter"), V(x!, "length"), V(x!, "holes") }.Select(Csv)));
                sb.Append('\n');
            }
        }
        // The CSV gets a UTF-8 byte order mark, unlike the JSON export.
        File.WriteAllText(fullPath, sb.ToString(), new UTF8Encoding(true));
    }

    private static JsonArray Arr(IEnumerable<string> xs) => new(xs.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());
    /// <summary>
    /// Rounds half away from zero; for example, 1.23456 to 3 digits gives 1.235.
    /// </summary>
    private static double R(double v, int digits) => Math.Round(v, digits, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Invariant culture keeps "." as the decimal separator whatever the system locale.
    /// </summary>
    private static string F(double v, int digits) => v.ToString("F" + digits, Inv);
    /// <summary>
    /// A field holding a comma, quote or newline is wrapped in quotes with inner quotes doubled, so
    /// a"b,c becomes "a""b,c".
    /// </summary>
    private static string Csv(string s) => s.IndexOfAny([',', '"', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>SIMA writes a parcel's holes as their own polygon rows named
    /// "（名前）(穴1)".</summary>
    private static readonly Regex HoleName = new(@"^(?<base>.+)\(穴\d+\)$", RegexOptions.CultureInvariant);

    /// <summary>One feature's rings: polygons with their holes, and lines.</summary>
    private sealed class Part
    {
        /// <summary>
        /// 1-based position of the source feature; it is also the sort key that restores file
        /// order.
        /// </summary>
        public required int Index { get; init; }
        public required string Name { get; init; }
        public string? Layer { get; init; }
        public required string Kind { get; init; }
        /// <summary>
        /// The hole lists are mutable so SIMA hole rows can be appended after the parcel is built.
        /// </summary>
        public List<(Ring Outer, List<Ring> Holes)> Polys { get; } = [];
        public List<Ring> Lines { get; } = [];
        public Dictionary<string, string> Attributes { get; init; } = new();
    }
    /// <summary>A ring as planar meters (for area/length) and as geodetic
    /// vertices (degrees, for the ellipsoid method).</summary>
    private sealed record Ring(List<(double X, double Y)> Plane, List<(double Lat, double Lon)> Geo);
}
