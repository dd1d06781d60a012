/*
 * Provides JSON value nodes that render themselves into a shared StringBuilder at a given nesting
 * depth. An object node sorts its keys and has each member write itself one level deeper, so
 * nested output indents by recursion. Both number nodes throw GeoFileException on NaN or infinity
 * rather than emit invalid JSON. A record carries the results of an export.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GeoConverterJP.Formats;

internal sealed class JsonDecimalNumber : SwiftJsonValue
{
    private readonly double value;

    private readonly int digits;

    public JsonDecimalNumber(double value, int digits)
    {
        this.value = value;
        this.digits = digits;
    }

    internal override void Write(StringBuilder sb, int indent)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "GeoJSON の生成に失敗しました: 有限でない数値は書けません");
        // Trailing zeros are trimmed only when a point exists, so "100" stays intact; with digits
        // 3, 1.5 gives "1.500" then "1.5", and 2 gives "2.000", "2." and then "2".
        string str = value.ToString($"F{digits}", CultureInfo.InvariantCulture);
        if (str.Contains('.'))
            str = str.TrimEnd(['0']).TrimEnd(['.']);
        // A tiny negative value such as -0.0001 with digits 2 formats as "-0.00" and trims to
        // "-0", which is written as "0".
        if (str == "-0")
            str = "0";
        sb.Append(str);
    }
}

internal sealed class JsonSerializationNumber : SwiftJsonValue
{
    public double Value { get; }

    public JsonSerializationNumber(double value)
    {
        Value = value;
    }

    internal override void Write(StringBuilder sb, int indent)
    {
        if (double.IsNaN(Value) || double.IsInfinity(Value))
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "GeoJSON の生成に失敗しました: 有限でない数値は書けません");
        sb.Append(GeoJsonFormat.CStyleG(Value, 17));
    }
}

internal sealed class JsonSerializationObject : SwiftJsonValue
{
    private static readonly CompareInfo Collator = CultureInfo.InvariantCulture.CompareInfo;

    public Dictionary<string, SwiftJsonValue> Members { get; } = [];

    public JsonSerializationObject Set(string key, SwiftJsonValue value)
    {
        // Null values are dropped, leaving the key absent; a repeated key overwrites the earlier
        // value.
        if (value != null)
            Members[key] = value;
        return this;
    }

    public static int CompareKeys(string a, string b)
    {
        // Digit runs compare as numbers, so "p2" sorts before "p10"; keys the collator finds equal
        // fall back to ordinal order, keeping the sort deterministic.
        int num = Collator.Compare(a, b, CompareOptions.NumericOrdering);
        if (num == 0)
            return string.CompareOrdinal(a, b);
        return num;
    }

    internal override void Write(StringBuilder sb, int indent)
    {
        sb.Append('{').Append('\n');
        var list = new List<string>(Members.Keys);
        list.Sort(CompareKeys);
        for (int i = 0; i < list.Count; i++)
        {
            Indent(sb, indent + 1);
            WriteString(sb, list[i]);
            sb.Append(" : ");
            Members[list[i]].Write(sb, indent + 1);
            if (i < list.Count - 1)
                sb.Append(',');
            sb.Append('\n');
        }
        // An empty object still gets a blank line between its braces.
        if (list.Count == 0)
            sb.Append('\n');
        Indent(sb, indent);
        sb.Append('}');
    }
}

public sealed record GfsWriteSummary
{
    public string CrsLabel { get; init; }

    public int NoHeightVertices { get; init; }

    public int Skipped { get; init; }

    public GfsWriteSummary(string CrsLabel, int NoHeightVertices, int Skipped)
    {
        this.CrsLabel = CrsLabel;
        this.NoHeightVertices = NoHeightVertices;
        this.Skipped = Skipped;
    }

    /// <summary>
    /// Lets callers deconstruct a summary into its label and two counts.
    /// </summary>
    public void Deconstruct(out string CrsLabel, out int NoHeightVertices, out int Skipped)
    {
        CrsLabel = this.CrsLabel;
        NoHeightVertices = this.NoHeightVertices;
        Skipped = this.Skipped;
    }
}
