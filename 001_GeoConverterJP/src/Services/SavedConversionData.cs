/*
 * Defines the JSON shape of one saved conversion: a timestamp, the input coordinate and the
 * converted coordinates. Their fields are nullable, so an entry fills only the values its
 * coordinate kind has.
 */
using System.Text.Json.Serialization;
using SolneRel.Core;

namespace GeoConverterJP.Services;

/// <summary>
/// 変換結果ファイル（conversion_yyyyMMdd.json）の 1 件分のスキーマ
/// </summary>
public sealed class SavedConversionData
{
    /// <summary>
    /// Non-null defaults mean a property missing from the file reads as empty rather than null.
    /// </summary>
    [JsonPropertyName("timestamp")] public string Timestamp { get; set; } = "";
    [JsonPropertyName("inputCoordinate")] public SavedCoordinateData InputCoordinate { get; set; } = new();
    [JsonPropertyName("convertedCoordinates")] public List<SavedCoordinateData> ConvertedCoordinates { get; set; } = [];
}

public sealed class SavedCoordinateData
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("datum")] public string? Datum { get; set; }
    [JsonPropertyName("zone")] public string? Zone { get; set; }
    [JsonPropertyName("zoneNumber")] public int? ZoneNumber { get; set; }
    [JsonPropertyName("latitude")] public double? Latitude { get; set; }
    [JsonPropertyName("longitude")] public double? Longitude { get; set; }
    [JsonPropertyName("x")] public double? X { get; set; }
    [JsonPropertyName("y")] public double? Y { get; set; }
    [JsonPropertyName("altitude")] public double? Altitude { get; set; }
    [JsonPropertyName("geoidHeight")] public double? GeoidHeight { get; set; }

    /// <summary>
    /// 小数 digits 桁に丸める（数値型のまま）。値が無いか有限でなければ null を返す
    /// </summary>
    public static double? Round(double? v, int digits)
    {
        // Null, NaN and infinities all become null. Finite values use Math.Round's default to-even
        // midpoint rule, so Round(0.125, 2) gives 0.12, and 35.123456789 rounded to 8 digits gives
        // 35.12345679.
        if (v is not { } x || !double.IsFinite(x)) return null;
        return Math.Round(x, digits);
    }
}
