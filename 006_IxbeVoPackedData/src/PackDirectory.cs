/*
 * Holds the JSON table of contents of a bundled pack. PackDirectory lists PackSection entries,
 * each describing one section by name, kind, column names, sizes, a 64-bit offset, a length and
 * two SHA-256 strings. ToJson writes the same property names that Parse reads, so a round trip
 * keeps every field except Index, which Parse assigns from array position. Parse turns a missing
 * property, a wrong JSON value type, an out-of-range number, a short tag pair or an unknown kind
 * into PackedDataException.
 */
namespace IxbeVo.PackedData;

using System.Text.Json;

/// <summary>同梱パックの 1 区画。</summary>
public sealed class PackSection
{
    /// <summary>目次の中の順番。</summary>
    public int Index { get; init; }

    /// <summary>区画の名。</summary>
    public string Name { get; init; } = "";

    /// <summary>中身（メッシュか格子か）。</summary>
    public PackedKind Kind { get; init; }

    /// <summary>データの版。</summary>
    public string DataVersion { get; init; } = "";

    /// <summary>列の名。</summary>
    public IReadOnlyList<string> Columns { get; init; } = [];

    /// <summary>列の数。</summary>
    public int ColumnCount { get; init; }

    /// <summary>倍率。</summary>
    public int Scale { get; init; }

    /// <summary>層の数。</summary>
    public int Layers { get; init; }

    /// <summary>記録の数。</summary>
    public long Records { get; init; }

    /// <summary>本体の長さ（圧縮の前）。</summary>
    public int BodyLength { get; init; }

    /// <summary>
    /// Offset is 64-bit while Length is 32-bit, so a section may start beyond the int range, but
    /// its own length is limited to it.
    /// </summary>
    public long Offset { get; init; }

    public int Length { get; init; }

    /// <summary>
    /// Both hash strings are kept exactly as found in the JSON, with a null value read as empty;
    /// nothing in this file computes or compares them.
    /// </summary>
    public string PlainSha256 { get; init; } = "";

    public string BodySha256 { get; init; } = "";

    /// <summary>
    /// Tags are an ordered list of pairs rather than a dictionary, so order and duplicate keys
    /// survive a round trip.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Tags { get; init; } = [];

    /// <summary>
    /// Returns the value of the first tag whose key matches exactly (ordinal, case-sensitive), or
    /// null if there is none.
    /// </summary>
    public string? Tag(string key)
    {
        foreach (var t in Tags)
        {
            if (t.Key == key)
            {
                return t.Value;
            }
        }

        return null;
    }
}

/// <summary>
/// 同梱パックの目次（JSON）。<para/>
/// 区画は <c>{名, 版, 中身, 列, 列の数, 倍率, 層, 数, 本体の長さ, 始め, 長さ, 本体の SHA-256, 暗号文の SHA-256, 札}</c> として並ぶ。
/// </summary>
public sealed class PackDirectory
{
    /// <summary>
    /// Format is written and read back as a plain number; Parse does not compare it with any
    /// expected value.
    /// </summary>
    public int Format { get; init; }

    public string PackId { get; init; } = "";

    public string Edition { get; init; } = "";

    public string Created { get; init; } = "";

    public IReadOnlyList<PackSection> Sections { get; init; } = [];

    /// <summary>
    /// Names are compared ordinally and ignoring case. If two sections differ only in case, the
    /// earlier one is always returned.
    /// </summary>
    public PackSection? Find(string name)
    {
        foreach (var s in Sections)
        {
            if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return s;
            }
        }

        return null;
    }

    /// <summary>
    /// The writer sits in an inner using block so it is disposed, and its buffered output flushed
    /// into the stream, before ToArray copies the bytes.
    /// </summary>
    internal byte[] ToJson()
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteNumber("format", Format);
            w.WriteString("packId", PackId);
            w.WriteString("edition", Edition);
            w.WriteString("created", Created);
            w.WriteStartArray("sections");
            foreach (var s in Sections)
            {
                w.WriteStartObject();
                w.WriteString("name", s.Name);
                w.WriteString("dataVersion", s.DataVersion);
                // Any kind other than Mesh is written as "grid", which Parse maps back to Grid.
                w.WriteString("kind", s.Kind == PackedKind.Mesh ? "mesh" : "grid");
                w.WriteStartArray("columns");
                foreach (var c in s.Columns)
                {
                    w.WriteStringValue(c);
                }

                w.WriteEndArray();
                w.WriteNumber("columnCount", s.ColumnCount);
                w.WriteNumber("scale", s.Scale);
                w.WriteNumber("layers", s.Layers);
                w.WriteNumber("records", s.Records);
                w.WriteNumber("bodyLength", s.BodyLength);
                w.WriteNumber("offset", s.Offset);
                w.WriteNumber("length", s.Length);
                w.WriteString("plainSha256", s.PlainSha256);
                w.WriteString("bodySha256", s.BodySha256);
                w.WriteStartArray("tags");
                // Each tag is written as a two-element array, not as an object member, so
                // duplicate keys and order are preserved.
                foreach (var (key, value) in s.Tags)
                {
                    w.WriteStartArray();
                    w.WriteStringValue(key);
                    w.WriteStringValue(value);
                    w.WriteEndArray();
                }

                w.WriteEndArray();
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        return stream.ToArray();
    }

    internal static PackDirectory Parse(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var sections = new List<PackSection>();
            var index = 0;
            // Index is set from the position in the sections array, not read from the JSON.
            foreach (var s in root.GetProperty("sections").EnumerateArray())
            {
                var kindName = s.GetProperty("kind").GetString();
                // An unknown kind throws PackedDataException directly. That type is not in the
                // catch filter below, so it propagates unchanged.
                var kind = kindName switch
                {
                    "mesh" => PackedKind.Mesh,
                    "grid" => PackedKind.Grid,
                    _ => throw new PackedDataException("目次の値が不正です"),
                };
                var tags = new List<KeyValuePair<string, string>>();
                // Each tag must be an array of at least two elements. A shorter one makes the
                // indexer throw IndexOutOfRangeException, which the filter below rewraps, and null
                // strings become empty.
                foreach (var pair in s.GetProperty("tags").EnumerateArray())
                {
                    tags.Add(new KeyValuePair<string, string>(
                        pair[0].GetString() ?? "", pair[1].GetString() ?? ""));
                }

                sections.Add(new PackSection
                {
                    Index = index++,
                    Name = s.GetProperty("name").GetString() ?? "",
                    DataVersion = s.GetProperty("dataVersion").GetString() ?? "",
                    Kind = kind,
                    Columns = s.GetProperty("columns").EnumerateArray()
                        .Select(c => c.GetString() ?? "").ToArray(),
                    ColumnCount = s.GetProperty("columnCount").GetInt32(),
                    Scale = s.GetProperty("scale").GetInt32(),
                    Layers = s.GetProperty("layers").GetInt32(),
                    Records = s.GetProperty("records").GetInt64(),
                    BodyLength = s.GetProperty("bodyLength").GetInt32(),
                    Offset = s.GetProperty("offset").GetInt64(),
                    Length = s.GetProperty("length").GetInt32(),
                    PlainSha256 = s.GetProperty("plainSha256").GetString() ?? "",
                    BodySha256 = s.GetProperty("bodySha256").GetString() ?? "",
                    Tags = tags,
                });
            }

            return new PackDirectory
            {
                Format = root.GetProperty("format").GetInt32(),
                PackId = root.GetProperty("packId").GetString() ?? "",
                Edition = root.GetProperty("edition").GetString() ?? "",
                Created = root.GetProperty("created").GetString() ?? "",
                Sections = sections,
            };
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException
                                    or FormatException or IndexOutOfRangeException)
        {
            // The filter covers what JsonDocument and JsonElement raise: JsonException for
            // malformed text, KeyNotFoundException for a missing property,
            // InvalidOperationException for a wrong value kind, FormatException for a number
            // outside the target range, and IndexOutOfRangeException for short tag pairs.
            throw new PackedDataException("同梱データを開けません（目次）", e);
        }
    }
}
