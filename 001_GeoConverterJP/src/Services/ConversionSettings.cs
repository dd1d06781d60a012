/*
 * Converts one settings row to and from a CoordRef for conversion.json. From writes the raw datum
 * to both SystemType and Datum and stores the zone as its storage string. ToCoordRef prefers Datum
 * and Zone, and parses SystemType only when Datum is missing or unknown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GeoConverterJP.Formats;
using IxbeVo.Logging;

namespace GeoConverterJP.Services;

/// <summary>
/// 1行分の座標系設定
/// </summary>
public sealed class ConversionSystemConfig
{
    [JsonPropertyName("row")] public int Row { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; } = "conversion";
    [JsonPropertyName("systemType")] public string SystemType { get; set; } = "";
    [JsonPropertyName("zoneNumber")] public int ZoneNumber { get; set; }
    [JsonPropertyName("datum")] public string? Datum { get; set; }
    [JsonPropertyName("zone")] public string? Zone { get; set; }

    /// <summary>
    /// A zone with no fixed number is stored as ZoneNumber 0.
    /// </summary>
    public static ConversionSystemConfig From(string type, int row, CoordRef r) => new()
    {
        Type = type, Row = row,
        SystemType = r.Datum.RawValue(),
        ZoneNumber = r.Zone.FixedNumber ?? 0,
        Datum = r.Datum.RawValue(),
        Zone = r.Zone.StorageString,
    };

    /// <summary>設定行 → 系。datum が無いか読めないときは systemType から逆算する</summary>
    public CoordRef? ToCoordRef()
    {
        if (Datum is { } d && DatumExtensions.FromRawValue(d) is { } datum)
        {
            // A missing or unreadable Zone string falls back to Geographic.
            Zone? zone = Zone is { } z ? Formats.Zone.FromStorageString(z) : null;
            return new CoordRef(datum, zone ?? Formats.Zone.Geographic);
        }
        // systemType = "JGD2011_19" の形式
        var st = SystemType;
        const string autoZoneSuffix = "_19";
        // A _19 suffix marks plane-rectangular zones: JGD2011_19 with ZoneNumber 9 gives Jp(9),
        // and with 0 or 20 it gives JpAuto. A datum that does not parse returns null.
        bool hasAutoZoneSuffix = st.EndsWith(autoZoneSuffix, StringComparison.Ordinal);
        if (hasAutoZoneSuffix) st = st[..^autoZoneSuffix.Length];
        if (DatumExtensions.FromRawValue(st) is not { } dt) return null;
        if (!hasAutoZoneSuffix) return new CoordRef(dt);
        return new CoordRef(dt, ZoneNumber is >= 1 and <= 19 ? Formats.Zone.Jp(ZoneNumber) : Formats.Zone.JpAuto);
    }
}

/// <summary>座標変換の設定全体</summary>
public sealed class ConversionSettings
{
    [JsonPropertyName("systems")]
    public List<ConversionSystemConfig> Systems { get; set; } = [];
}
