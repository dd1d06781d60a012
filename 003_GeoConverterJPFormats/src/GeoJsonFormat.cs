/*
 * Turns GeoJSON bytes into a GeoFeatureSet and turns a ConversionResultSet back into a GeoJSON
 * FeatureCollection. Reading first normalises byte-order marks to UTF-8. It then parses with
 * System.Text.Json and walks the root as a FeatureCollection, a single Feature or a bare geometry.
 * GeometryCollections are flattened, and each readable geometry becomes one record that carries a
 * copy of its feature's string attributes. Writing keeps only the features whose WGS84 positions
 * are all present, rounds longitude and latitude to 9 decimals and height to 3, and closes polygon
 * rings.
 */
#nullable enable

using System.Globalization;
using System.Text;
using System.Text.Json;

namespace GeoConverterJP.Formats;

/// <summary>
/// GeoJSON の読み込みと出力（仕様書 第5章 5.1）。
/// </summary>
/// <remarks>
/// 参考: RFC 7946（GeoJSON）— 主座標参照系は WGS84 で経度・緯度（高さは任意）。
/// JSON のパース・出力には System.Text.Json を用いている。
/// </remarks>
public static class GeoJsonFormat
{
    /// <summary>
    /// Throws GeoFileException with ParseFailed when the bytes are not JSON or the root is not an
    /// object, and with NoPoints when no geometry could be read. Everything else that cannot be
    /// read is counted in SkippedCount instead of failing.
    /// </summary>
    public static GeoFeatureSet Read(byte[] data)
    {
        JsonDocument document;
        try
        {
            // The depth limit is raised above the System.Text.Json default so that deeply nested
            // GeometryCollections still parse.
            document = JsonDocument.Parse(StripBom(data), new JsonDocumentOptions { MaxDepth = 512 });
        }
        catch (JsonException error)
        {
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, $"JSON として読み取れません（{error.Message}）");
        }
        // Disposes the parsed document when Read returns or throws, after all JsonElement values
        // have been consumed. Elements must not be kept beyond this scope.
        using var parsedDocument = document;
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "GeoJSON のルートがオブジェクトではありません");
        var set = new GeoFeatureSet { EncodingName = "UTF-8" };
        var notes = new List<string>();
        // A crs member is only noted in Info, never applied. Coordinates are always read as
        // longitude and latitude.
        if (Member(root, "crs") is { ValueKind: not JsonValueKind.Null })
            notes.Add("旧 crs メンバは無視（RFC 7946）");
        // A missing or non-string type becomes the empty string, so such a root falls to the
        // bare-geometry branch.
        var type = Member(root, "type") is { ValueKind: JsonValueKind.String } t ? t.GetString()! : "";
        switch (type)
        {
            case "FeatureCollection":
            {
                // If features is missing or holds any non-object item, ObjectArray gives null and
                // nothing is read, which ends in NoPoints below.
                var features = ObjectArray(Member(root, "features")) ?? new();
                foreach (var feature in features)
                    AppendFeatures(feature, set);
                break;
            }
            case "Feature":
                AppendFeatures(root, set);
                break;
            default:
                // The root is tried as a geometry with no attributes. An unknown type adds one to
                // SkippedCount.
                AppendGeometries(root, new Dictionary<string, string>(), set);
                break;
        }
        if (set.Features.Count == 0)
            throw new GeoFileException(GeoFileErrorKind.NoPoints);
        // Example: with a non-null crs, Info is the geometry summary followed by the note in
        // full-width parentheses. Several notes are joined with "・".
        set.Info = set.GeometrySummary + (notes.Count != 0 ? $"（{string.Join("・", notes)}）" : "");
        return set;
    }

    /// <summary>先頭の BOM を除去し、UTF-16/32 なら UTF-8 へ再符号化する。</summary>
    private static byte[] StripBom(byte[] data)
    {
        // Returns the input array itself when no mark is found. UTF-16 and UTF-32 input is decoded
        // after the mark and re-encoded so the parser always receives UTF-8.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            return data[3..];
        // 仕様書 第5章 5.1: UTF-16 / UTF-32 も読む（JSON パーサが受ける UTF-8 に直して渡す）
        if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xFE && data[2] == 0x00 && data[3] == 0x00)
            return Encoding.UTF8.GetBytes(Encoding.UTF32.GetString(data, 4, data.Length - 4));
        if (data.Length >= 4 && data[0] == 0x00 && data[1] == 0x00 && data[2] == 0xFE && data[3] == 0xFF)
            return Encoding.UTF8.GetBytes(new UTF32Encoding(true, false).GetString(data, 4, data.Length - 4));
        // This test comes after the four-byte FF FE 00 00 test, because that UTF-32 little-endian
        // mark begins with the same two bytes as UTF-16 little-endian.
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            return Encoding.UTF8.GetBytes(Encoding.Unicode.GetString(data, 2, data.Length - 2));
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            return Encoding.UTF8.GetBytes(Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2));
        return data;
    }

    // 同名のメンバが複数あるときは最後のものを採る。
    private static JsonElement? Member(JsonElement obj, string key)
    {
        // Scans every property instead of stopping at the first match, so for
        // {"type":"A","type":"B"} the result is "B". A non-object input yields null rather than
        // throwing.
        if (obj.ValueKind != JsonValueKind.Object)
            return null;
        JsonElement? found = null;
        foreach (var property in obj.EnumerateObject())
        {
            if (property.Name == key)
                found = property.Value;
        }
        return found;
    }

    private static JsonElement? ObjectMember(JsonElement obj, string key)
    {
        if (Member(obj, key) is { ValueKind: JsonValueKind.Object } value)
            return value;
        return null;
    }

    // 要素がすべてオブジェクトの配列のみ受け付ける。
    private static List<JsonElement>? ObjectArray(JsonElement? value)
    {
        // All or nothing: one non-object item makes the whole array null, not a filtered list.
        if (value is not { ValueKind: JsonValueKind.Array } array)
            return null;
        var items = new List<JsonElement>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                return null;
            items.Add(item);
        }
        return items;
    }

    // depth 段の入れ子配列であることを確かめ、最上段の要素を返す。
    private static List<JsonElement>? NestedArray(JsonElement? value, int depth)
    {
        // Example: depth 2 accepts [[1,2],[3,4]] but rejects [[1,2],5]. Depth 1 checks only that
        // the value itself is an array. Only the outermost items are returned, and the inner
        // arrays stay unconverted.
        if (value is not { ValueKind: JsonValueKind.Array } array)
            return null;
        var items = new List<JsonElement>();
        foreach (var item in array.EnumerateArray())
        {
            if (depth > 1 && NestedArray(item, depth - 1) is null)
                return null;
            items.Add(item);
        }
        return items;
    }

    private static void AppendFeatures(JsonElement feature, GeoFeatureSet set)
    {
        // A feature whose geometry is null, missing or not an object adds one to SkippedCount and
        // contributes nothing.
        if (ObjectMember(feature, "geometry") is not { } geometry)
        {
            set.SkippedCount += 1;
            return;
        }
        // Only an object-valued properties member is read. Any other value gives an empty
        // attribute table.
        var attributes = ObjectMember(feature, "properties") is { } properties
            ? StringAttributes(properties)
            : new Dictionary<string, string>();
        AppendGeometries(geometry, attributes, set);
    }

    private static void AppendGeometries(JsonElement geometry, Dictionary<string, string> attributes, GeoFeatureSet set)
    {
        // An empty GeometryCollection counts once as skipped. Each unreadable member geometry
        // counts separately below.
        var geometries = ExpandGeometryCollection(geometry);
        if (geometries.Count == 0)
            set.SkippedCount += 1;
        foreach (var element in geometries)
        {
            var shape = MakeGeometry(element);
            if (shape is null)
            {
                set.SkippedCount += 1;
                continue;
            }
            // The default index is the number of records already in the set, not a per-kind count.
            // Example: with two records already present, an unnamed line becomes "L3".
            var name = PickName(attributes) ?? DefaultName(shape, set.Features.Count);
            // Each record gets its own copy of the attributes, so records from one
            // GeometryCollection never share a dictionary.
            var record = new GeoFeatureRecord(shape, name, new Dictionary<string, string>(attributes), null, null);
            if (shape.IsPoint)
            {
                // For point geometry the vertex itself also carries the name and its own attribute
                // copy, so the record's geometry is rebuilt around that named point.
                var point = shape.Points[0] with { Name = name, Attributes = new Dictionary<string, string>(attributes) };
                record.Geometry = Geometry<GeoPointRecord>.Point(point);
            }
            set.Features.Add(record);
        }
    }

    // GeometryCollection は入れ子も含めて個々のジオメトリへ展開する。
    private static List<JsonElement> ExpandGeometryCollection(JsonElement geometry)
    {
        // Recurses into nested collections so the result holds only non-collection geometries, in
        // document order. A geometries array with a non-object item contributes nothing.
        if (Member(geometry, "type") is { ValueKind: JsonValueKind.String } type && type.GetString() == "GeometryCollection")
            return (ObjectArray(Member(geometry, "geometries")) ?? new List<JsonElement>())
                .SelectMany(ExpandGeometryCollection).ToList();
        return [geometry];
    }

    /// <summary>
    /// Returns null for an unknown or missing type, wrong coordinate nesting, or too few usable
    /// vertices. Invalid positions inside a valid array are dropped rather than failing the whole
    /// shape.
    /// </summary>
    private static Geometry<GeoPointRecord>? MakeGeometry(JsonElement geometry)
    {
        if (Member(geometry, "type") is not { ValueKind: JsonValueKind.String } type)
            return null;
        var coordinates = Member(geometry, "coordinates");
        switch (type.GetString())
        {
            case "Point":
                return coordinates is { ValueKind: JsonValueKind.Array } position && MakeVertex(position) is { } point
                    ? Geometry<GeoPointRecord>.Point(point) : null;
            case "MultiPoint":
            {
                // Positions that MakeVertex rejects are dropped. The shape fails only when none
                // survive.
                var points = (NestedArray(coordinates, 2) ?? new List<JsonElement>())
                    .Select(MakeVertex).Where(p => p is not null).Select(p => p!).ToList();
                return points.Count == 0 ? null : Geometry<GeoPointRecord>.MultiPoint(points);
            }
            case "LineString":
            {
                if (NestedArray(coordinates, 2) is not { } positions)
                    return null;
                var points = positions.Select(MakeVertex).Where(p => p is not null).Select(p => p!).ToList();
                // A line needs at least two usable vertices. For example,
                // [[139,35],["x",0],[140,36]] keeps two and succeeds.
                return points.Count < 2 ? null : Geometry<GeoPointRecord>.Line(points);
            }
            case "MultiLineString":
            {
                // Member lines with fewer than two usable vertices are dropped individually. The
                // shape fails only when none remain.
                var lines = (NestedArray(coordinates, 3) ?? new List<JsonElement>())
                    .Select(l => l.EnumerateArray().Select(MakeVertex).Where(p => p is not null).Select(p => p!).ToList())
                    .Where(l => l.Count >= 2).ToList();
                return lines.Count == 0 ? null : Geometry<GeoPointRecord>.MultiLine(lines);
            }
            case "Polygon":
                return NestedArray(coordinates, 3) is { } rings && MakePolygon(rings) is { } polygon
                    ? Geometry<GeoPointRecord>.Polygon(polygon.Outer, polygon.Holes) : null;
            case "MultiPolygon":
            {
                // Each polygon runs through MakePolygon, and polygons with no usable ring are
                // dropped.
                var polygons = (NestedArray(coordinates, 4) ?? new List<JsonElement>())
                    .Select(p => MakePolygon(p.EnumerateArray().ToList()))
                    .Where(p => p is not null).Select(p => p!).ToList();
                return polygons.Count == 0 ? null : Geometry<GeoPointRecord>.MultiPolygon(polygons);
            }
            default:
                return null;
        }
    }

    // 頂点が 3 未満のリングは捨て、残りの先頭を外周、以降を穴とする。
    private static PolygonRings<GeoPointRecord>? MakePolygon(List<JsonElement> rings)
    {
        // Rings are counted as read, so a closing vertex that repeats the first one counts toward
        // the three. If the first ring is dropped, the next surviving ring becomes the outer ring.
        var vertexRings = rings
            .Select(r => r.EnumerateArray().Select(MakeVertex).Where(p => p is not null).Select(p => p!).ToList())
            .Where(r => r.Count >= 3).ToList();
        if (vertexRings.Count == 0)
            return null;
        return new PolygonRings<GeoPointRecord> { Outer = vertexRings[0], Holes = vertexRings.Skip(1).ToList() };
    }

    // 座標は [経度, 緯度, 高さ（任意）]。
    private static GeoPointRecord? MakeVertex(JsonElement coords)
    {
        if (coords.ValueKind != JsonValueKind.Array)
            return null;
        // Members beyond the third are ignored. A non-numeric third member leaves Height null
        // without rejecting the vertex.
        var values = coords.EnumerateArray().ToList();
        // GeoJSON order is longitude first, so values[0] goes to Lon and values[1] to Lat.
        if (values.Count < 2 || NumberValue(values[0]) is not { } lon || NumberValue(values[1]) is not { } lat)
            return null;
        double? height = values.Count >= 3 ? NumberValue(values[2]) : null;
        return new GeoPointRecord { Lat = lat, Lon = lon, Height = height };
    }

    // 真偽値は 1/0 として数値扱いする。
    private static double? NumberValue(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Number:
                // Returns null when the number cannot be read as a double, which makes the vertex
                // unusable.
                return value.TryGetDouble(out var number) ? number : null;
            case JsonValueKind.True:
                return 1;
            case JsonValueKind.False:
                return 0;
            default:
                return null;
        }
    }

    // properties を文字列属性にする。数値は NsNumberStringValue で整形し、真偽は 1/0。
    private static Dictionary<string, string> StringAttributes(JsonElement properties)
    {
        // Null, object and array values are left out of the table. A repeated property name keeps
        // its last value.
        var attributes = new Dictionary<string, string>();
        foreach (var member in properties.EnumerateObject())
        {
            switch (member.Value.ValueKind)
            {
                case JsonValueKind.String:
                    attributes[member.Name] = member.Value.GetString()!;
                    break;
                case JsonValueKind.Number:
                    // The raw literal text is used, so precision that a double would lose can be
                    // kept.
                    attributes[member.Name] = NsNumberStringValue(member.Value.GetRawText());
                    break;
                case JsonValueKind.True:
                    attributes[member.Name] = "1";
                    break;
                case JsonValueKind.False:
                    attributes[member.Name] = "0";
                    break;
            }
        }
        return attributes;
    }

    /// <summary>JSON の数値リテラルから属性文字列を作る。</summary>
    /// <remarks>
    /// - 小数点・指数のない整数: long に収まれば long の描画、収まらなければ先頭の + を除いたリテラル。
    /// - 指数のない小数で有効桁が 17 を超える: 符号・先頭ゼロ・末尾ゼロを整えたリテラル。
    /// - それ以外: double として 16 桁の %g 相当で描画する。
    /// </remarks>
    private static string NsNumberStringValue(string raw)
    {
        var invariant = CultureInfo.InvariantCulture;
        // A literal with an exponent is treated as fractional even without a decimal point, so
        // "1e3" takes the double path.
        var hasExponent = raw.Contains('e') || raw.Contains('E');
        var hasFraction = raw.Contains('.') || hasExponent;
        // 符号と先頭ゼロを除いた数字の桁数
        var effectiveDigitStart = raw
            .TrimStart('+', '-')
            .TrimStart('0')
            .Count(char.IsAsciiDigit);
        if (!hasFraction)
        {
            // Example: "+42" gives "42" and "-0" gives "0". "12345678901234567890" overflows long
            // and is returned as written.
            if (long.TryParse(raw, NumberStyles.AllowLeadingSign, invariant, out long longValue))
                return longValue.ToString(invariant);
            return raw.TrimStart('+');
        }
        // Example: "-000.123456789012345678900" has 21 digits after the leading zeros are removed.
        // It becomes "-0.1234567890123456789": the sign is set aside, trailing zeros are trimmed,
        // leading zeros are trimmed, and a "0" is restored before the point.
        if (effectiveDigitStart > 17 && !hasExponent)
        {
            // double に丸めると桁が落ちるため、リテラルのまま整える。
            var text = raw.TrimStart('+');
            var negative = text.StartsWith('-');
            if (negative)
                text = text[1..];
            if (text.Contains('.'))
            {
                text = text.TrimEnd('0');
                if (text.EndsWith('.'))
                    text = text[..^1];
            }
            text = text.TrimStart('0');
            if (text.Length == 0 || text.StartsWith('.'))
                text = "0" + text;
            // Prevents "-0" when the digits reduce to zero.
            return (negative && text != "0" ? "-" : "") + text;
        }
        // If double parsing fails, the literal text is kept unchanged.
        if (!double.TryParse(raw, NumberStyles.Float, invariant, out double doubleValue))
            return raw;
        return CStyleG(doubleValue, 16);
    }

    // C の %g に近い書式（指数部は e±dd）。
    internal static string CStyleG(double d, int precision)
    {
        var invariant = CultureInfo.InvariantCulture;
        // The "G" format with the given precision picks fixed or exponent notation. Only the
        // exponent part is rewritten below.
        var formatted = d.ToString("G" + precision.ToString(invariant), invariant);
        var e = formatted.IndexOf('E');
        if (e < 0)
            return formatted;
        var mantissa = formatted[..e];
        var exponent = formatted[(e + 1)..];
        var sign = exponent[0] == '-' ? '-' : '+';
        // Example: 1e21 formats as "1E+21" and becomes "1e+21". An exponent whose digits trim to
        // nothing is padded to "00", and a single digit gets one leading zero.
        var digits = exponent.TrimStart('+', '-').TrimStart('0');
        if (digits.Length < 2)
            digits = digits.PadLeft(2, '0');
        return $"{mantissa}e{sign}{digits}";
    }

    private static string? PickName(Dictionary<string, string> attributes)
    {
        // The keys are tried in this fixed order and matched case-sensitively. An empty value
        // falls through to the next key.
        foreach (var key in new[] { "name", "Name", "NAME", "点名", "名称", "title", "id", "ID" })
        {
            if (attributes.TryGetValue(key, out var value) && value.Length > 0)
                return value;
        }
        return null;
    }

    private static string DefaultName(Geometry<GeoPointRecord> geometry, int index) =>
        geometry.Kind switch
        {
            GeometryKind.Point or GeometryKind.MultiPoint => $"P{index + 1}",
            GeometryKind.Line or GeometryKind.MultiLine => $"L{index + 1}",
            _ => $"A{index + 1}",
        };

    /// <summary>
    /// Features whose geometry cannot be written are skipped. If none remain, GeoFileException with
    /// NoFeatures is thrown. The output is UTF-8 without a byte-order mark.
    /// </summary>
    public static byte[] Write(ConversionResultSet result, FileWriteOptions options)
    {
        var features = new SwiftJsonArray();
        foreach (var feature in result.CompleteFeatures)
        {
            var geometry = MakeGeometryJson(feature.Geometry);
            if (geometry is null)
                continue;
            var properties = new JsonSerializationObject()
                .Set("name", SwiftJsonValue.Str(feature.Source.Name));
            if (feature.Source.Layer is { } layer)
                properties.Set("layer", SwiftJsonValue.Str(layer));
            // 変換を経たフィールド（Annotations）を所定名で出す。
            foreach (var annotation in result.Annotations(feature))
                properties.Set(ConversionResultSet.GisFieldName(annotation.Key), SwiftJsonValue.Str(annotation.Value));
            features.Add(new JsonSerializationObject()
                .Set("type", SwiftJsonValue.Str("Feature"))
                .Set("geometry", geometry)
                .Set("properties", properties));
        }
        if (features.Items.Count == 0)
            throw new GeoFileException(GeoFileErrorKind.NoFeatures);
        var collection = new JsonSerializationObject()
            .Set("type", SwiftJsonValue.Str("FeatureCollection"))
            .Set("features", features);
        return Encoding.UTF8.GetBytes(collection.Serialize());
    }

    // 直列化で "F9"/"F3" に整形するため、保持値は小数第 digits 位で丸めておく。
    private static double Round(double v, int digits) =>
        double.Parse(v.ToString("F" + digits, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    /// <summary>
    /// Point and Polygon use only the first point or polygon of the geometry. Line and MultiPoint
    /// fail as a whole if any point lacks WGS84 values. MultiLine and MultiPolygon drop the failing
    /// members instead.
    /// </summary>
    private static SwiftJsonValue? MakeGeometryJson(Geometry<ConvertedPoint> geometry) =>
        geometry.Kind switch
        {
            GeometryKind.Point => ToPosition(geometry.Points[0]) is { } p0
                ? Geo("Point", Pos(p0)) : null,
            GeometryKind.MultiPoint => ToPositions(geometry.Points) is { } pm
                ? Geo("MultiPoint", PosList(pm)) : null,
            GeometryKind.Line => ToPositions(geometry.Points) is { Count: >= 2 } l0
                ? Geo("LineString", PosList(l0)) : null,
            GeometryKind.MultiLine =>
                MultiLines(geometry.Lines.Select(ToPositions).Where(l => l is not null && l.Count >= 2)
                    .Select(l => l!).ToList()),
            GeometryKind.Polygon => ToPolygonPositions(geometry.Polygons[0]) is { } rings0
                ? Geo("Polygon", RingList(rings0)) : null,
            GeometryKind.MultiPolygon => MultiPolygons(geometry.Polygons
                .Select(ToPolygonPositions).Where(p => p is not null).Select(p => p!).ToList()),
            _ => null,
        };

    private static SwiftJsonValue? MultiLines(List<List<List<double>>> lines) =>
        lines.Count == 0 ? null : Geo("MultiLineString", new SwiftJsonArray(lines.Select(PosList)));

    private static SwiftJsonValue? MultiPolygons(List<List<List<List<double>>>> polygons) =>
        polygons.Count == 0 ? null : Geo("MultiPolygon", new SwiftJsonArray(polygons.Select(RingList)));

    private static SwiftJsonValue Geo(string type, SwiftJsonValue coordinates) =>
        new JsonSerializationObject()
            .Set("type", SwiftJsonValue.Str(type))
            .Set("coordinates", coordinates);

    private static SwiftJsonValue Pos(List<double> position) =>
        new SwiftJsonArray(position.Select((value, index) => (SwiftJsonValue)new JsonDecimalNumber(value, index < 2 ? 9 : 3)));

    private static SwiftJsonValue PosList(List<List<double>> v) => new SwiftJsonArray(v.Select(Pos));

    private static SwiftJsonValue RingList(List<List<List<double>>> rings) => new SwiftJsonArray(rings.Select(PosList));

    internal static List<double>? ToPosition(ConvertedPoint v)
    {
        // Without both WGS84 latitude and longitude the point has no position. A missing height
        // only omits the third member.
        if (v.Wgs84Lat is not { } lat || v.Wgs84Lon is not { } lon)
            return null;
        var c = new List<double> { Round(lon, 9), Round(lat, 9) }; // longitude, latitude
        if (v.Wgs84Height is { } h)
            c.Add(Round(h, 3));
        return c;
    }

    internal static List<List<double>>? ToPositions(List<ConvertedPoint> vs)
    {
        var result = vs.Select(ToPosition).Where(p => p is not null).Select(p => p!).ToList();
        // All or nothing: with five points and one unconvertible, the result is null rather than
        // four positions.
        return result.Count == vs.Count ? result : null;
    }

    // GeoJSON の Polygon は終端の最初の点への再掲で閉じる（RFC 7946）。
    internal static List<List<double>>? ToClosedRing(List<ConvertedPoint> vs)
    {
        var list = ToPositions(vs);
        // At least three positions are required before closing. Example: [a,b,c] becomes
        // [a,b,c,a], while [a,b,c,a] is left as it is.
        if (list is not { Count: >= 3 })
            return null;
        // The comparison uses the rounded values, so endpoints that differ only beyond the ninth
        // decimal count as already closed.
        if (!list[0].SequenceEqual(list[^1]))
            list.Add(list[0]);
        return list;
    }

    internal static List<List<List<double>>>? ToPolygonPositions(PolygonRings<ConvertedPoint> p)
    {
        var outerRing = ToClosedRing(p.Outer);
        // An unusable outer ring drops the whole polygon. Unusable holes below are only left out.
        if (outerRing is null)
            return null;
        var rings = new List<List<List<double>>> { outerRing };
        rings.AddRange(p.Holes.Select(ToClosedRing).Where(r => r is not null).Select(r => r!));
        return rings;
    }

    // 座標値の JSON 配列（経度・緯度は小数 9 桁、高さは 3 桁）。
    internal static SwiftJsonValue PositionJson(List<double> c) =>
        new SwiftJsonArray(c.Select((d, i) => (SwiftJsonValue)new JsonDecimalNumber(d, i < 2 ? 9 : 3)));
}
