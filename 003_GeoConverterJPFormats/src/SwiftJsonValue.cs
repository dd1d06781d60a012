/*
 * Builds JSON as a tree of value nodes made through the static factories or the array and object
 * builders, and serializes it in one recursive Write pass into a single StringBuilder. Each
 * container writes its opening bracket, then each child on its own line one indentation level
 * deeper, then its closing bracket at its own level; an empty container still gets a blank line
 * between its brackets. Strings go through WriteString and doubles through FormatDouble. Object
 * keys are sorted at write time, so the order of Set calls never changes the output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GeoConverterJP.Formats;

/// <summary>
/// A JSON value model with pretty-printed, key-sorted serialization: two-space indentation, " : " between key and
/// value, insertion order for arrays and ordinal order for object keys. \b \f \n \r \t are written as \b \f \n \r \t,
/// other control characters as \uXXXX, and forward slashes and non-ASCII characters are written unescaped.
/// </summary>
public abstract class SwiftJsonValue
{
    /// <summary>
    /// indent is the nesting level of this value; a value writes no leading indentation itself,
    /// because its container has already indented the line.
    /// </summary>
    internal abstract void Write(StringBuilder sb, int indent);

    public static SwiftJsonValue Str(string s) => new SwiftJsonString(s);
    public static SwiftJsonValue Num(double d) => new SwiftJsonNumber(d);
    public static SwiftJsonValue Int(long i) => new SwiftJsonInteger(i);
    public static SwiftJsonValue Bool(bool b) => new SwiftJsonBool(b);
    /// <summary>
    /// Every access creates a new node.
    /// </summary>
    public static SwiftJsonValue Null => new SwiftJsonNull();

    public string Serialize()
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }

    internal static void Indent(StringBuilder sb, int indent) => sb.Append(' ', 2 * indent);

    internal static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>
    /// Integral values below 1e15 in magnitude are written without a fraction; all others use the shortest
    /// round-trip form, with a lowercase "e", a sign and at least two exponent digits.
    /// </summary>
    public static string FormatDouble(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d))
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "JSON に有限でない数値は書けません");
        // Example: 42.0 prints as 42 and -3.0 as -3; 1e15 fails the magnitude check and takes the
        // round-trip path, coming out as 1e+15.
        if (d == Math.Floor(d) && Math.Abs(d) < 1e15)
            return ((long)d).ToString(CultureInfo.InvariantCulture);
        var shortest = d.ToString("R", CultureInfo.InvariantCulture);
        var e = shortest.IndexOf('E');
        if (e < 0) return shortest;
        var mantissa = shortest[..e];
        var exp = shortest[(e + 1)..];
        var sign = exp[0] == '-' ? '-' : '+';
        // Example: "1.5E-07" splits into mantissa 1.5, sign '-' and digits "7", padded to "07",
        // giving 1.5e-07.
        var digits = exp.TrimStart('+', '-').TrimStart('0');
        if (digits.Length < 2) digits = digits.PadLeft(2, '0');
        return mantissa + "e" + sign + digits;
    }
}

public sealed class SwiftJsonString(string value) : SwiftJsonValue
{
    public string Value { get; } = value;
    internal override void Write(StringBuilder sb, int indent) => WriteString(sb, Value);
}

public sealed class SwiftJsonNumber(double value) : SwiftJsonValue
{
    public double Value { get; } = value;
    internal override void Write(StringBuilder sb, int indent) => sb.Append(FormatDouble(Value));
}

public sealed class SwiftJsonInteger(long value) : SwiftJsonValue
{
    public long Value { get; } = value;
    internal override void Write(StringBuilder sb, int indent) =>
        sb.Append(Value.ToString(CultureInfo.InvariantCulture));
}

public sealed class SwiftJsonBool(bool value) : SwiftJsonValue
{
    public bool Value { get; } = value;
    internal override void Write(StringBuilder sb, int indent) => sb.Append(Value ? "true" : "false");
}

public sealed class SwiftJsonNull : SwiftJsonValue
{
    internal override void Write(StringBuilder sb, int indent) => sb.Append("null");
}

public sealed class SwiftJsonArray : SwiftJsonValue
{
    public List<SwiftJsonValue> Items { get; } = [];

    public SwiftJsonArray() { }
    public SwiftJsonArray(IEnumerable<SwiftJsonValue> items) => Items.AddRange(items);

    public SwiftJsonArray Add(SwiftJsonValue v)
    {
        Items.Add(v);
        return this;
    }

    internal override void Write(StringBuilder sb, int indent)
    {
        sb.Append('[').Append('\n');
        for (var i = 0; i < Items.Count; i++)
        {
            Indent(sb, indent + 1);
            Items[i].Write(sb, indent + 1);
            // Every item except the last gets a comma, so the output never has a trailing comma.
            if (i < Items.Count - 1) sb.Append(',');
            sb.Append('\n');
        }
        if (Items.Count == 0) sb.Append('\n');
        Indent(sb, indent);
        sb.Append(']');
    }
}

public sealed class SwiftJsonObject : SwiftJsonValue
{
    /// <summary>
    /// Keys are unique; setting an existing key replaces its value.
    /// </summary>
    public Dictionary<string, SwiftJsonValue> Members { get; } = [];

    /// <summary>
    /// A null value leaves the key absent, or keeps any earlier value for it, rather than writing
    /// JSON null; pass SwiftJsonValue.Null to write null.
    /// </summary>
    public SwiftJsonObject Set(string key, SwiftJsonValue? value)
    {
        if (value is not null) Members[key] = value;
        return this;
    }

    public SwiftJsonObject Set(string key, string? value) => Set(key, value is null ? null : Str(value));
    public SwiftJsonObject Set(string key, double? value) => Set(key, value is {} v ? Num(v) : null);
    /// <summary>
    /// The int is widened to long, so it is written as an integer with no fraction.
    /// </summary>
    public SwiftJsonObject Set(string key, int? value) => Set(key, value is {} v ? Int(v) : null);
    public SwiftJsonObject Set(string key, bool? value) => Set(key, value is {} v ? Bool(v) : null);

    internal override void Write(StringBuilder sb, int indent)
    {
        sb.Append('{').Append('\n');
        // Ordinal order compares UTF-16 code units, so uppercase keys come before lowercase ones:
        // "Z" precedes "a".
        var keys = Members.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        for (var i = 0; i < keys.Count; i++)
        {
            Indent(sb, indent + 1);
            WriteString(sb, keys[i]);
            sb.Append(" : ");
            Members[keys[i]].Write(sb, indent + 1);
            if (i < keys.Count - 1) sb.Append(',');
            sb.Append('\n');
        }
        if (keys.Count == 0) sb.Append('\n');
        Indent(sb, indent);
        sb.Append('}');
    }
}
