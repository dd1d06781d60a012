/*
 * Reads and writes GeoFeatureSet JSON. Read parses bytes with System.Text.Json, checks the format
 * tag and copies crs, height, epoch, known points and note into a CrsSidecar. It then maps the crs
 * to a source reference and builds one GeoFeatureRecord per feature through MakeGeometry and its
 * vertex helpers, counting unusable features as skipped. Write takes the converted result for one
 * output reference and rejects an automatic zone that spreads over several zones. It turns each
 * geometry into GfsJsonObject trees through GeometryValue and serializes them with sorted keys and
 * CFormatG numbers. Side results go to the thread-static LastReadNote and LastWriteSummary, which
 * a caller reads on the same thread right after the call.
 */
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace GeoConverterJP.Formats;

public static class GfsFormat
{
    public const string FormatName = "GeoFeatureSet";
    public const int Version = 1;
    /// <summary>
    /// Carries no leading dot, so a caller adds one when building a file name.
    /// </summary>
    public const string FileExtension = "gfs.json";

    /// <summary>
    /// Each thread keeps its own note, so concurrent reads on other threads do not overwrite it;
    /// the getter turns the unset state into an empty string.
    /// </summary>
    [ThreadStatic] private static string? _lastReadNote;
    public static string LastReadNote
    { get => _lastReadNote ?? ""; set => _lastReadNote = value; }
    /// <summary>
    /// Assigned only just before Write returns, so a Write that throws leaves the previous summary
    /// of that thread in place.
    /// </summary>
    [ThreadStatic] public static GfsWriteSummary? LastWriteSummary;

    // MARK: - Reader

    public static GeoFeatureSet Read(byte[] data)
    {
        // Cleared first so that the note always describes the latest Read on this thread, even
        // when that Read throws.
        LastReadNote = "";
        JsonDocument doc;
        // Malformed JSON raises JsonException, which is rethrown as ParseFailed with the parser's
        // message appended.
        try { doc = JsonDocument.Parse(data); }
        catch (JsonException e)
        { throw new GeoFileException(GeoFileErrorKind.ParseFailed, $"JSON として読み取れません（{e.Message}）"); }

        // JsonElement values from Dict and Get point into this document, so everything kept must
        // be copied out as strings or numbers before the block ends and the document is disposed.
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new GeoFileException(GeoFileErrorKind.ParseFailed, "GeoFeatureSet のルートがオブジェクトではありません");
            var root = Dict(doc.RootElement);

            // Str yields null for a missing or non-string value, so an absent or numeric format
            // also fails; Describe shows what was actually found.
            if (Str(Get(root, "format")) != FormatName)
                throw new GeoFileException(GeoFileErrorKind.ParseFailed,
                    $"format が {FormatName} ではありません（{Describe(Get(root, "format"))}）");
            // A newer version is not an error: reading goes on and only a note is left. A missing,
            // older or equal version passes silently, e.g. version 2 against Version 1 sets the
            // note, version 1 does not.
            if (Num(Get(root, "version")) is { } ver && ver.IntValue > Version)
                LastReadNote = $"GeoFeatureSet の version {ver.IntValue} はこのアプリ（{Version}）より新しいので、読める範囲で読みます";

            var gfs = new GeoFeatureSet { EncodingName = "UTF-8" };
            var sidecar = new CrsSidecar();
            // Decides for every vertex below whether lat/lon or x/y keys are read.
            var geographic = true;

            // The crs block is mandatory and must hold a string datum; a missing system falls back
            // to geographic.
            if (Get(root, "crs") is { ValueKind: JsonValueKind.Object } crsEl
                && Str(Get(Dict(crsEl), "datum")) is { } datum)
            {
                var cd = Dict(crsEl);
                var system = Str(Get(cd, "system")) ?? "geographic";
                sidecar.Crs = new CrsSidecar.CRS
                {
                    Datum = datum, System = system,
                    Zone = Num(Get(cd, "zone"))?.IntValue,
                    Epsg = Num(Get(cd, "epsg"))?.IntValue,
                };
                // Compared case-insensitively; any other system value, including unknown ones,
                // makes the vertices read as x/y.
                geographic = system.ToLowerInvariant() == "geographic";
            }
            else throw new GeoFileException(GeoFileErrorKind.ParseFailed, "crs（座標参照系）がありません");
            if (Get(root, "height") is { ValueKind: JsonValueKind.Object } heightEl)
            {
                var hd = Dict(heightEl);
                sidecar.HeightInfo = new CrsSidecar.Height
                {
                    Datum = Str(Get(hd, "datum")),
                    Geoid = StringValue(Get(hd, "geoid")),
                };
            }
            if (Get(root, "epoch") is { ValueKind: JsonValueKind.Object } epochEl)
            {
                var ed = Dict(epochEl);
                sidecar.EpochInfo = new CrsSidecar.Epoch
                {
                    GeodeticResults = StringValue(Get(ed, "geodetic_results")),
                    SurveyDate = Str(Get(ed, "survey_date")),
                    HeightRev = Str(Get(ed, "height_rev")),
                };
            }
            // DecodeKnownPoints returns null when any entry has a wrong type, and then no known
            // points are kept at all rather than a partial list.
            if (Get(root, "known_points") is { ValueKind: JsonValueKind.Array } kpEl && kpEl.GetArrayLength() > 0)
            {
                var points = DecodeKnownPoints(kpEl);
                if (points != null) sidecar.KnownPoints = points;
            }
            // An empty note is treated like a missing one.
            if (Str(Get(root, "note")) is { Length: > 0 } note)
                sidecar.Note = note;

            gfs.Sidecar = sidecar;

            if (sidecar.CoordRef is { } inputRef)
            {
                // 基準の版まで受け継ぐ（クレスタ系は 2011 基準/2024 基準の 2 種ある）。
                var origin = inputRef;
                // The variant is taken only when it forms a valid combination with the zone;
                // otherwise the reference read from crs is kept unchanged.
                if (origin.Datum == Datum.Jgd2024 &&
                    CrsSidecar.VariantFromNote(sidecar.Note) is { } variant &&
                    new CoordRef(variant, origin.Zone).IsValidCombination)
                    origin = new CoordRef(variant, origin.Zone);
                gfs.SourceCRS = origin;
                gfs.SourceCRSOrigin = "GeoFeatureSet の crs";
            }
            else if (sidecar.IsLocalCRS)
            {
                LastReadNote = "座標参照系が任意座標（local）です。公共座標に合わせるには既知点が必要です";
            }
            else
            {
                var zone = sidecar.Crs?.Zone;
                var zoneText = zone?.ToString(CultureInfo.InvariantCulture) ?? "-";
                LastReadNote = $"crs（{sidecar.Crs?.Datum ?? ""}/{sidecar.Crs?.System ?? ""}/{zoneText}）を座標参照系に写せません。画面で選んでください";
            }

            // StringArray is all-or-nothing, so one non-string element in fields leaves Headers
            // empty.
            gfs.Headers = StringArray(Get(root, "fields")) ?? [];
            // The file's own skipped count is the starting value; features dropped below are added
            // to it.
            gfs.SkippedCount = Num(Get(root, "skipped"))?.IntValue ?? 0;

            // If any element of features is not an object, ObjectArray returns null and every
            // feature is ignored, which ends in the NoPoints error below.
            var featuresEl = ObjectArray(Get(root, "features")) ?? [];
            for (int i = 0; i < featuresEl.Count; i++)
            {
                var f = featuresEl[i];
                var name = Str(Get(f, "name")) ?? "";
                var layer = Str(Get(f, "layer"));
                // A missing or non-object attributes value gives an empty dictionary; nested
                // arrays and objects inside it are dropped by StringAttributes.
                var attributes = Get(f, "attributes") is { ValueKind: JsonValueKind.Object } attEl
                    ? StringAttributes(attEl) : new();
                // Skipped features still advance i, so default names keep their position: an
                // unnamed third feature becomes P3 even if the first two were skipped.
                if (Get(f, "geometry") is not { ValueKind: JsonValueKind.Object } gEl)
                { gfs.SkippedCount++; continue; }

                var geometry = MakeGeometry(Dict(gEl), geographic);
                if (geometry == null) { gfs.SkippedCount++; continue; }

                var resolvedName = name.Length == 0 ? DefaultName(geometry, i) : name;
                // Headers.ToList gives every record its own copy of the field list.
                var rec = new GeoFeatureRecord(geometry, resolvedName, attributes, layer, gfs.Headers.ToList());
                if (geometry.IsPoint)   // 名・属性を反映済みの頂点に付け替え
                {
                    // The with expression builds a new vertex from the first one; only single
                    // points get the name and attributes, multipoint vertices keep none.
                    var vertex = geometry.Points[0] with
                    { Name = rec.Name, Attributes = attributes, SourceFields = gfs.Headers.ToList() };
                    rec.Geometry = Geometry<GeoPointRecord>.Point(vertex);
                }
                gfs.Features.Add(rec);
            }
            // No surviving feature is an error with an empty message, even when the file itself
            // parsed.
            if (gfs.Features.Count == 0) throw new GeoFileException(GeoFileErrorKind.NoPoints, "");

            var bits = new List<string>();
            if (Get(root, "source") is { ValueKind: JsonValueKind.Object } srcEl
                && Dict(srcEl) is var sd && Str(Get(sd, "format")) is { Length: > 0 } sfmt)
                bits.Add($"元: {sfmt}{(Str(Get(sd, "file")) is { } file ? $" {file}" : "")}");
            if (sidecar.HeightInfo?.Datum is { } hdatum) bits.Add($"高さ {hdatum}");
            // Info is the geometry summary, followed by the source and height parts in parentheses
            // only when at least one part exists.
            gfs.Info = gfs.GeometrySummary + (bits.Count > 0 ? $"（{string.Join("・", bits)}）" : "");
            return gfs;
        }
    }

    /// <summary>
    /// Later duplicate keys overwrite earlier ones, so the last occurrence of a key in the JSON
    /// wins.
    /// </summary>
    private static Dictionary<string, JsonElement> Dict(JsonElement obj)
    {
        var d = new Dictionary<string, JsonElement>();
        foreach (var p in obj.EnumerateObject()) d[p.Name] = p.Value;
        return d;
    }

    /// <summary>
    /// JSON null is treated exactly like a missing key, so callers cannot tell the two apart.
    /// </summary>
    private static JsonElement? Get(Dictionary<string, JsonElement> d, string key)
        => d.TryGetValue(key, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;

    private static string? Str(JsonElement? v) => v is { ValueKind: JsonValueKind.String } e ? e.GetString() : null;

    /// <summary>
    /// Booleans count as numbers here, so true in a coordinate field reads as 1.
    /// </summary>
    private static NsNumber? Num(JsonElement? v) =>
        v is { ValueKind: JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False } e
            ? new NsNumber(e) : null;

    private static string? StringValue(JsonElement? v) => Str(v) ?? Num(v)?.StringValue;

    /// <summary>
    /// Used only in error text: a missing value becomes a fixed placeholder, a string shows its
    /// content, anything else its raw JSON.
    /// </summary>
    private static string Describe(JsonElement? v) => v switch
    {
        null => "無し",
        { ValueKind: JsonValueKind.String } e => e.GetString() ?? "",
        var e => e!.Value.GetRawText(),
    };

    /// <summary>
    /// Either every element is a string or the whole result is null; an empty array gives an empty
    /// list.
    /// </summary>
    private static List<string>? StringArray(JsonElement? v)
    {
        if (v is not { ValueKind: JsonValueKind.Array } e) return null;
        var result = new List<string>();
        foreach (var el in e.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.String) return null;
            result.Add(el.GetString() ?? "");
        }
        return result;
    }

    /// <summary>
    /// Same all-or-nothing rule as StringArray, for arrays of objects.
    /// </summary>
    private static List<Dictionary<string, JsonElement>>? ObjectArray(JsonElement? v)
    {
        if (v is not { ValueKind: JsonValueKind.Array } e) return null;
        var result = new List<Dictionary<string, JsonElement>>();
        foreach (var el in e.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) return null;
            result.Add(Dict(el));
        }
        return result;
    }

    /// <summary>
    /// Values become text: 3 stays "3", true becomes "1", null becomes an empty string, and arrays
    /// or objects are left out without error.
    /// </summary>
    private static Dictionary<string, string> StringAttributes(JsonElement obj)
    {
        var result = new Dictionary<string, string>();
        foreach (var p in obj.EnumerateObject())
        {
            switch (p.Value.ValueKind)
            {
                case JsonValueKind.String:
                    result[p.Name] = p.Value.GetString() ?? "";
                    break;
                case JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False:
                    result[p.Name] = new NsNumber(p.Value).StringValue;
                    break;
                case JsonValueKind.Null:
                    result[p.Name] = "";
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Keys absent from an entry leave that field null; a present key of the wrong type clears ok,
    /// and the whole list is then rejected.
    /// </summary>
    private static List<CrsSidecar.KnownPoint>? DecodeKnownPoints(JsonElement arr)
    {
        var points = new List<CrsSidecar.KnownPoint>();
        foreach (var el in arr.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) return null;
            // The state is passed by ref so each field reader can clear ok; the initializer runs
            // its readers in order, and ok is checked only once all have run.
            var state = new KnownPointState { fields = Dict(el), ok = true };
            var point = new CrsSidecar.KnownPoint
            {
                Name = jsonString("name", ref state), X = jsonDouble("x", ref state), Y = jsonDouble("y", ref state),
                Lat = jsonDouble("lat", ref state), Lon = jsonDouble("lon", ref state),
                XPublic = jsonDouble("X_public", ref state), YPublic = jsonDouble("Y_public", ref state),
            };
            if (!state.ok) return null;
            points.Add(point);
        }
        return points;
    }

    /// <summary>
    /// Both coordinates of the pair must be present and numeric, otherwise the vertex is null; h is
    /// optional and, when present, stored as Height.
    /// </summary>
    private static GeoPointRecord? MakeVertex(Dictionary<string, JsonElement> d, bool geographic)
    {
        GeoPointRecord v;
        if (geographic)
        {
            if (Num(Get(d, "lat")) is not { } lat || Num(Get(d, "lon")) is not { } lon) return null;
            v = new GeoPointRecord { Lat = lat.DoubleValue, Lon = lon.DoubleValue };
        }
        else
        {
            if (Num(Get(d, "x")) is not { } x || Num(Get(d, "y")) is not { } y) return null;
            v = new GeoPointRecord { X = x.DoubleValue, Y = y.DoubleValue };
        }
        if (Num(Get(d, "h")) is { } h) v = v with { Height = h.DoubleValue };
        return v;
    }

    /// <summary>
    /// One bad vertex rejects the whole list; an empty array yields an empty list, and callers
    /// enforce the minimum counts.
    /// </summary>
    private static List<GeoPointRecord>? MakeVertices(JsonElement? list, bool geographic)
    {
        if (ObjectArray(list) is not { } points) return null;
        var vs = new List<GeoPointRecord>();
        foreach (var p in points) if (MakeVertex(p, geographic) is { } v) vs.Add(v);
        return vs.Count == points.Count ? vs : null;
    }

    /// <summary>
    /// The outer ring needs at least 3 vertices, but a hole that is malformed or shorter than 3 is
    /// dropped silently while the polygon is kept.
    /// </summary>
    private static PolygonRings<GeoPointRecord>? MakeRings(JsonElement? d, bool geographic)
    {
        if (d is not { ValueKind: JsonValueKind.Object } e) return null;
        var ed = Dict(e);
        if (MakeVertices(Get(ed, "outer"), geographic) is not { Count: >= 3 } outer) return null;
        var holes = new List<List<GeoPointRecord>>();
        if (Get(ed, "holes") is { ValueKind: JsonValueKind.Array } h)
            foreach (var p in h.EnumerateArray())
                if (MakeVertices(p, geographic) is { Count: >= 3 } ring) holes.Add(ring);
        return new PolygonRings<GeoPointRecord> { Outer = outer, Holes = holes };
    }

    /// <summary>
    /// A case whose when guard fails falls to default and returns null. Minimums are one vertex for
    /// multipoint, two for a line and three for an outer ring, while multiline and multipolygon
    /// keep their valid parts and return null only when none remain.
    /// </summary>
    private static Geometry<GeoPointRecord>? MakeGeometry(Dictionary<string, JsonElement> gd, bool geographic)
    {
        if (Str(Get(gd, "kind")) is not { } kind) return null;
        var coords = Get(gd, "coords");
        switch (kind)
        {
            case "point" when coords is { ValueKind: JsonValueKind.Object } oe
                && MakeVertex(Dict(oe), geographic) is { } v:
                return Geometry<GeoPointRecord>.Point(v);
            case "multipoint" when MakeVertices(coords, geographic) is { Count: > 0 } vs:
                return Geometry<GeoPointRecord>.MultiPoint(vs);
            case "line" when MakeVertices(coords, geographic) is { Count: >= 2 } vs:
                return Geometry<GeoPointRecord>.Line(vs);
            case "multiline":
                var lines = new List<List<GeoPointRecord>>();
                if (coords is { ValueKind: JsonValueKind.Array } lineList)
                    foreach (var p in lineList.EnumerateArray())
                        if (MakeVertices(p, geographic) is { Count: >= 2 } vs) lines.Add(vs);
                return lines.Count > 0 ? Geometry<GeoPointRecord>.MultiLine(lines) : null;
            case "polygon" when MakeRings(coords, geographic) is { } r:
                return Geometry<GeoPointRecord>.Polygon(r.Outer, r.Holes);
            case "multipolygon":
                var polys = new List<PolygonRings<GeoPointRecord>>();
                if (coords is { ValueKind: JsonValueKind.Array } polyList)
                    foreach (var p in polyList.EnumerateArray())
                        if (MakeRings(p, geographic) is { } r) polys.Add(r);
                return polys.Count > 0 ? Geometry<GeoPointRecord>.MultiPolygon(polys) : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Numbers come from the 1-based position in the features array: index 0 as a point gives P1,
    /// index 4 as a polygon gives A5.
    /// </summary>
    private static string DefaultName(Geometry<GeoPointRecord> geometry, int index) => geometry.Kind switch
    {
        GeometryKind.Point or GeometryKind.MultiPoint => $"P{index + 1}",
        GeometryKind.Line or GeometryKind.MultiLine => $"L{index + 1}",
        _ => $"A{index + 1}",
    };

    // MARK: - Writer

    public static byte[] Write(ConversionResultSet result, FileWriteOptions options)
    {
        var state = new WriteState();
        // Clamps the requested index into the list: with 2 references, -3 becomes 0 and 5 becomes
        // 1. With no references the upper bound is still 0, so the check below throws.
        state.refIndex = Math.Min(Math.Max(options.TargetRefIndex, 0), Math.Max(result.OutputRefs.Count - 1, 0));
        if (state.refIndex >= result.OutputRefs.Count)
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "出力座標系が指定されていません");
        var targetRef = result.OutputRefs[state.refIndex];
        // Projected targets write x/y, all others lat/lon; jsonVertex reads this flag.
        state.projected = targetRef.Zone.IsProjected;

        // Only CompleteFeatures are written; i below indexes this list, so ids follow its order.
        List<ConvertedFeature> features = result.CompleteFeatures;
        // 系を自動にした場合は、全部の成功点が同じ系のときだけ書く。
        // 1 点ごとに系を変えて、それをひとまとめの GeoFeatureSet に書くのは禁じている。
        int? fixedZone = null;
        // Zones are gathered from every vertex result at the target index, ignoring
        // non-CoordinateValue results and zone numbers of 0 or less. Exactly one distinct zone is
        // required: {9} passes and fixes zone 9, while {9, 10} or an empty set throws with the
        // list.
        if (targetRef.Zone.IsAuto)
        {
            var used = new SortedSet<int>();
            foreach (var f in features)
                foreach (var p in f.Geometry.AllVertices)
                    if (state.refIndex < p.Results.Count && p.Results[state.refIndex] is CoordinateValue cv
                        && cv.ZoneNumber is > 0 and var zn) used.Add(zn);
            if (used.Count != 1)
            {
                var list = "[" + string.Join(", ", used.Select(z => z.ToString(CultureInfo.InvariantCulture))) + "]";
                throw new GeoFileException(GeoFileErrorKind.ParseFailed,
                    $"GeoFeatureSet は 1 ファイル 1 座標参照系です。系を自動にすると頂点ごとに系が変わる（{list}）ので、系を固定してください");
            }
            fixedZone = used.Min;
        }
        // CrsFields supplies the crs members and an optional note, which is added to the file note
        // further down.
        var (crs, crsNote) = CrsSidecar.CrsFields(targetRef, fixedZone);
        var crsText = targetRef.DisplayName(fixedZone);
        // 省いた地物の分も id の番号を進める。入力の並びと付き合わせられるように。
        int skipped = 0;
        // Reset before walking the geometries, since jsonVertex increments it through the ref
        // state.
        state.noHeightVertices = 0;

        // 属性の列: 入力どおり（UTF-8 ・日本語名のまま）。conversion 列は固定の追記。
        var headers = result.SourceHeaders.ToList();
        // New attribute names are appended in first-seen order after the source headers; the set
        // prevents a name from appearing twice in fields.
        var seenHeaders = new HashSet<string>(headers);

        var featureArray = new SwiftJsonArray();
        for (int i = 0; i < features.Count; i++)
        {
            var rec = features[i];
            if (GeometryValue(rec.Geometry, ref state) is not { } geometry) { skipped++; continue; } // 座標の無い頂点を含む地物

            var attributes = new GfsJsonObject();
            // Keys are taken in code point order so that new names enter headers in a fixed order;
            // annotations come afterwards, so an annotation with the same name overwrites the
            // source value.
            foreach (var src in rec.Source.Attributes.Keys.OrderBy(x => x, UnicodeScalarComparer.Instance))
            {
                attributes.Set(src, rec.Source.Attributes[src]);
                if (seenHeaders.Add(src)) headers.Add(src);
            }
            foreach (var (name, value) in result.Annotations(rec))
            {
                attributes.Set(name, value);
                if (seenHeaders.Add(name)) headers.Add(name);
            }

            featureArray.Add(new GfsJsonObject()
                .Set("id", (i + 1).ToString(CultureInfo.InvariantCulture))
                .Set("name", rec.Source.Name)
                .Set("geometry", geometry)
                .Set("attributes", attributes)
                .Set("layer", rec.Source.Layer)); // null は省く
        }
        // All features dropped for missing coordinates ends in NoFeatures rather than an empty
        // file.
        if (featureArray.Items.Count == 0) throw new GeoFileException(GeoFileErrorKind.NoFeatures, "");

        // Set omits null values, so a crs without zone or EPSG simply lacks those keys.
        var crsObj = new GfsJsonObject()
            .Set("datum", crs.Datum)
            .Set("system", crs.System ?? "geographic")
            .Set("zone", crs.Zone)
            .Set("epsg", crs.Epsg);

        // Jgd2011 maps to "2011", Jgd2000 and Tokyo to "2000", and every other datum to "2024".
        string epochYear = targetRef.Datum switch
        {
            Datum.Jgd2011 => "2011",
            Datum.Jgd2000 or Datum.Tokyo => "2000",
            _ => "2024",
        };
        var epoch = new GfsJsonObject().Set("geodetic_results", epochYear);
        // The survey date is only carried over from the input sidecar; it is never derived here.
        if (result.InputSidecar?.EpochInfo?.SurveyDate is { Length: > 0 } d) epoch.Set("survey_date", d);
        // The parts are joined with a full stop into the single note string at the end.
        var noteParts = new List<string> { "UwGCnv で書き出し" };
        if (targetRef.Datum == Datum.Tokyo) noteParts.Add("旧日本測地系（Tokyo）の成果。epoch.geodetic_results は便宜上 2000");
        if (crsNote != null) noteParts.Add(crsNote);
        noteParts.Add($"入力座標系: {result.InputRef.DisplayName(null)}");
        if (result.InputSidecar?.Note is { Length: > 0 } inNote) noteParts.Add($"入力の補足ファイル note: {inNote}");

        // Known points are copied field by field and null fields are omitted; when there are none
        // an empty array is still written, which Read then ignores.
        var knownPoints = new SwiftJsonArray();
        if (result.InputSidecar?.KnownPoints is { } kps && kps.Count > 0)
            foreach (var p in kps)
                knownPoints.Add(new GfsJsonObject()
                    .Set("name", p.Name).Set("x", p.X).Set("y", p.Y).Set("lat", p.Lat).Set("lon", p.Lon)
                    .Set("X_public", p.XPublic).Set("Y_public", p.YPublic));

        // Always written, even when empty.
        var log = new SwiftJsonArray();
        if (state.noHeightVertices > 0)
            log.Add(SwiftJsonValue.Str($"標高に換算できず h を省いた頂点: {state.noHeightVertices}"));

        // Members are sorted by key when serialized, so the order of these Set calls does not
        // affect the output.
        var root = new GfsJsonObject()
            .Set("format", FormatName)
            .Set("version", Version)
            .Set("crs", crsObj)
            .Set("height", new GfsJsonObject()
                .Set("datum", "TP")
                .Set("geoid", CrsSidecar.OutputGeoidLabel(targetRef, result.GeoidModel)))
            .Set("epoch", epoch)
            .Set("source", new GfsJsonObject().Set("format", "UwGCnv").Set("file", options.SourceFileName))
            .Set("fields", new SwiftJsonArray(headers.Select(SwiftJsonValue.Str).ToList()))
            .Set("features", featureArray)
            .Set("known_points", knownPoints)
            .Set("skipped", skipped)
            .Set("log", log)
            .Set("note", string.Join("。", noteParts));

        LastWriteSummary = new GfsWriteSummary(crsText, state.noHeightVertices, skipped);
        // Serialization happens here, so a non-finite coordinate makes CFormatG throw at this
        // point rather than earlier.
        return TextEncodings.Utf8NoBom.GetBytes(root.Serialize());
    }

    // 数値は C の %.17g 相当（Swift は文字列化してから JSON 化する）。
    internal static string CFormatG(double v, int precision)
    {
        // JSON has no spelling for NaN or infinities, so these stop the write with an error.
        if (double.IsNaN(v) || double.IsInfinity(v))
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "GeoFeatureSet の生成に失敗しました: 有限でない数値は JSON に書けません");
        // Zero gets its own branch so that negative zero keeps its sign as "-0".
        if (v == 0) return double.IsNegative(v) ? "-0" : "0";
        var s = v.ToString("G" + precision.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        // Swift の "%.17g" 相当に正規化: 指数の符号 + を付け、指数は 2 桁ゼロパディングする（C の printf と同じ）。通常表記（0.1 など）はそのまま。
        int ei = s.IndexOf('E');
        // Plain notation such as 0.1 is returned unchanged; only exponent forms are rewritten
        // below.
        if (ei < 0) return s;
        var mantissa = s[..ei];
        var exp = s[(ei + 1)..];
        char sign = exp[0] == '-' ? '-' : '+';
        // "+"/"-" 符号は strip してからパディング判定（先頭の '+' が 2 桁とみなされてゼロパディング抜けになるのを防ぐ）。
        var digits = exp.TrimStart('+', '-').TrimStart('0');
        // Exponent digits are stripped of sign and leading zeros and padded to two: an exponent
        // "-5" or "-05" becomes "e-05", while "+300" stays "e+300".
        if (digits.Length < 2) digits = digits.PadLeft(2, '0');
        return mantissa + "e" + sign + digits;
    }

    // 既知点（入力のをそのまま移す。点数が検算でき、公開成果と差を測れる拠り所）。
    static string? jsonString(string k, ref KnownPointState a)
    {
        // A missing or null key leaves ok untouched; only a present value of another type clears
        // it.
        if (Get(a.fields, k) is not { } v) return null;
        if (v.ValueKind != JsonValueKind.String) { a.ok = false; return null; }
        return v.GetString();
    }

    static double? jsonDouble(string k, ref KnownPointState a)
    {
        if (Get(a.fields, k) is not { } v) return null;
        // Unlike Num, only true JSON numbers are accepted here; a boolean clears ok.
        if (v.ValueKind != JsonValueKind.Number) { a.ok = false; return null; }
        return v.GetDouble();
    }
    static GfsJsonObject? jsonVertex(ConvertedPoint v, ref WriteState a)
    {
        // A vertex with no result at the target index, or with a null result, cannot be written
        // and returns null.
        if (a.refIndex >= v.Results.Count || v.Results[a.refIndex] is not { } r) return null;
        var o = new GfsJsonObject();
        if (a.projected)
        {
            if (r.X is not { } x || r.Y is not { } y) return null;
            o.Set("x", x); o.Set("y", y);
        }
        else
        {
            if (r.Latitude is not { } lat || r.Longitude is not { } lon) return null;
            o.Set("lat", lat); o.Set("lon", lon);
        }
        // The vertex still counts as written when only its height is missing; it is tallied as
        // lacking height only if the source vertex had one.
        if (r.OrthometricHeight is { } h) o.Set("h", h);
        else if (v.Source.Height is not null) a.noHeightVertices++;
        return o;
    }

    static SwiftJsonArray? jsonVertices(List<ConvertedPoint> vs, ref WriteState a)
    {
        var arr = new SwiftJsonArray();
        foreach (var v in vs) if (jsonVertex(v, ref a) is { } o) arr.Add(o);
        // All-or-nothing: one unwritable vertex makes the whole list null.
        return arr.Items.Count == vs.Count ? arr : null;
    }

    static GfsJsonObject? jsonRings(List<ConvertedPoint> outer, List<List<ConvertedPoint>> holes, ref WriteState a)
    {
        if (jsonVertices(outer, ref a) is not { } o) return null;
        var hs = new SwiftJsonArray();
        foreach (var h in holes) if (jsonVertices(h, ref a) is { } arr) hs.Add(arr);
        // Unlike MakeRings on the reading side, a single unwritable hole rejects the whole
        // polygon.
        return hs.Items.Count != holes.Count ? null : new GfsJsonObject().Set("outer", o).Set("holes", hs);
    }

    /// <summary>
    /// Point reads only Points[0] and Polygon only Polygons[0]. The multi kinds need every part to
    /// succeed, so a failing part drops the whole feature, whereas Read keeps the valid parts.
    /// </summary>
    static GfsJsonObject? GeometryValue(Geometry<ConvertedPoint> g, ref WriteState a)
    {
        switch (g.Kind)
        {
            case GeometryKind.Point:
                if (jsonVertex(g.Points[0], ref a) is not { } pv) return null;
                return new GfsJsonObject().Set("kind", "point").Set("coords", pv);
            case GeometryKind.MultiPoint:
                if (jsonVertices(g.Points, ref a) is not { } mpv) return null;
                return new GfsJsonObject().Set("kind", "multipoint").Set("coords", mpv);
            case GeometryKind.Line:
                if (jsonVertices(g.Points, ref a) is not { } lv) return null;
                return new GfsJsonObject().Set("kind", "line").Set("coords", lv);
            case GeometryKind.MultiLine:
                var lines = new SwiftJsonArray();
                foreach (var l in g.Lines) if (jsonVertices(l, ref a) is { } arr) lines.Add(arr);
                return lines.Items.Count != g.Lines.Count ? null
                    : new GfsJsonObject().Set("kind", "multiline").Set("coords", lines);
            case GeometryKind.Polygon:
                var pr = g.Polygons[0];
                if (jsonRings(pr.Outer, pr.Holes, ref a) is not { } pg) return null;
                return new GfsJsonObject().Set("kind", "polygon").Set("coords", pg);
            case GeometryKind.MultiPolygon:
                var polys = new SwiftJsonArray();
                foreach (var p in g.Polygons) if (jsonRings(p.Outer, p.Holes, ref a) is { } arr) polys.Add(arr);
                return polys.Items.Count != g.Polygons.Count ? null
                    : new GfsJsonObject().Set("kind", "multipolygon").Set("coords", polys);
            default: return null;
        }
    }

    // MARK: - Document オブジェクト（キーはソートして書く）

    // 属性キーを Unicode スカラー値（コードポイント）の順で比べる。
    private sealed class UnicodeScalarComparer : IComparer<string>
    {
        public static readonly UnicodeScalarComparer Instance = new();

        /// <summary>
        /// Null sorts first and a prefix before the longer string. Comparing code points differs
        /// from UTF-16 ordinal for characters above U+FFFF: U+FF21 sorts before U+1F600 here, but
        /// after it ordinally, since the surrogate 0xD83D is smaller than 0xFF21.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;
            // EnumerateRunes は、無効な UTF-16（孤立サロゲート）を replacement 文字（U+FFFD）に解釈して列挙する
            var enumX = x.EnumerateRunes().GetEnumerator();
            var enumY = y.EnumerateRunes().GetEnumerator();

            while (true)
            {
                bool xHas = enumX.MoveNext();
                bool yHas = enumY.MoveNext();
                if (!xHas && !yHas) return 0;
                if (!xHas) return -1;   // x は y の接頭辞（x が短い）
                if (!yHas) return 1;    // y は x の接頭辞（y が短い）
                int result = enumX.Current.Value.CompareTo(enumY.Current.Value);
                if (result != 0) return result;
            }
        }
    }

    // 既知点 1 件を読む間の状態。型の合わない値があれば ok を落とす
    [StructLayout(LayoutKind.Auto)]
    private struct KnownPointState
    {
        /// <summary>
        /// Copied from one known point object; jsonString and jsonDouble look keys up here.
        /// </summary>
        public Dictionary<string, JsonElement> fields;
        /// <summary>
        /// Starts true and is only ever cleared, so a single wrong type anywhere fails the entry.
        /// </summary>
        public bool ok;
    }

    // 書き出しの状態（出力座標系の番号・投影座標か・標高を省いた頂点の数）
    [StructLayout(LayoutKind.Auto)]
    private struct WriteState
    {
        /// <summary>
        /// Already clamped to the output reference list before any vertex is written.
        /// </summary>
        public int refIndex;
        public bool projected;
        public int noHeightVertices;
    }

    internal sealed class GfsJsonObject : SwiftJsonValue
    {
        /// <summary>
        /// A repeated key replaces the earlier value; keys are sorted only when written.
        /// </summary>
        public Dictionary<string, SwiftJsonValue> Members { get; } = new();

        // キーは InvariantCulture の照合で並べ、同順位のときだけ序数で比べる。
        private static readonly CompareInfo Collation = CultureInfo.InvariantCulture.CompareInfo;

        /// <summary>
        /// A null value is ignored rather than removing the key, and this returns the object itself
        /// so calls can be chained.
        /// </summary>
        public GfsJsonObject Set(string key, SwiftJsonValue? value)
        {
            if (value != null) Members[key] = value;
            return this;
        }
        public GfsJsonObject Set(string key, string? value) => Set(key, value == null ? null : Str(value));
        /// <summary>
        /// Doubles are wrapped in GfsJsonNumber so that they are written through CFormatG with 17
        /// significant digits.
        /// </summary>
        public GfsJsonObject Set(string key, double? value) => Set(key, value.HasValue ? new GfsJsonNumber(value.Value) : null);
        public GfsJsonObject Set(string key, int? value) => Set(key, value.HasValue ? Int(value.Value) : null);

        /// <summary>
        /// Culture comparison can report 0 for strings that differ, so the ordinal tie-break keeps
        /// the order total and the same on every run.
        /// </summary>
        internal static int CompareKeys(string a, string b)
        {
            int r = Collation.Compare(a, b, CompareOptions.None);
            return r == 0 ? string.CompareOrdinal(a, b) : r;
        }

        /// <summary>
        /// Each member goes on its own line one level deeper, with " : " between key and value and
        /// commas between members.
        /// </summary>
        internal override void Write(StringBuilder sb, int indent)
        {
            sb.Append('{').Append('\n');
            var keys = Members.Keys.ToList();
            keys.Sort(CompareKeys);
            for (int i = 0; i < keys.Count; i++)
            {
                Indent(sb, indent + 1);
                WriteString(sb, keys[i]);
                sb.Append(" : ");
                Members[keys[i]].Write(sb, indent + 1);
                if (i < keys.Count - 1) sb.Append(',');
                sb.Append('\n');
            }
            // An empty object is written as an opening brace, an empty line and a closing brace.
            if (keys.Count == 0) sb.Append('\n');
            Indent(sb, indent);
            sb.Append('}');
        }
    }

    internal sealed class GfsJsonNumber(double value) : SwiftJsonValue
    {
        public double Value { get; } = value;
        /// <summary>
        /// 17 significant digits are enough to restore every finite double exactly when the text is
        /// read back.
        /// </summary>
        internal override void Write(StringBuilder sb, int indent) => sb.Append(CFormatG(Value, 17));
    }

    /// <summary>JSON の数値・真偽値を数として読む。真は 1、偽は 0。</summary>
    private readonly struct NsNumber
    {
        private readonly JsonElement _el;

        public NsNumber(JsonElement el)
        {
            _el = el;
        }

        public double DoubleValue => _el.ValueKind switch
        {
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => _el.GetDouble(),
        };

        /// <summary>
        /// Booleans give 1 and 0. A fractional number such as 2.5 fails both integer tries and is
        /// truncated toward zero through long, so 2.5 gives 2 and -2.5 gives -2.
        /// </summary>
        public int IntValue
        {
            get
            {
                if (_el.ValueKind == JsonValueKind.True) return 1;
                if (_el.ValueKind == JsonValueKind.False) return 0;
                if (_el.TryGetInt64(out var i)) return (int)i;
                if (_el.TryGetUInt64(out var u)) return (int)u;
                // 64 ビットに収まらない値: 正は -1、負は 0。
                double d = _el.GetDouble();
                if (double.IsNaN(d)) return 0;
                // The negated long.MinValue is 2^63, the first value a long can no longer hold.
                if (d >= -(double)long.MinValue) return -1;   // >= 2^63
                if (d <= (double)long.MinValue) return 0;
                return (int)(long)d;
            }
        }

        // JSON 上の数値の文字列表現（整数はそのまま、それ以外は %.16g 相当）
        public string StringValue
        {
            // Integers are written exactly, e.g. 12 as "12", while other values use 16 significant
            // digits, so 0.1 comes out as "0.1" rather than its 17-digit form.
            get
            {
                if (_el.ValueKind == JsonValueKind.True) return "1";
                if (_el.ValueKind == JsonValueKind.False) return "0";
                if (_el.TryGetInt64(out var i)) return i.ToString(CultureInfo.InvariantCulture);
                if (_el.TryGetUInt64(out var u)) return u.ToString(CultureInfo.InvariantCulture);
                return GfsFormat.CFormatG(_el.GetDouble(), 16);
            }
        }
    }
}
