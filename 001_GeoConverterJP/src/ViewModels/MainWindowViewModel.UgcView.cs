using System.Globalization;
using System.Text.Json.Nodes;

namespace GeoConverterJP.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>数値を小数 4 桁のメートル表記にする。数値でないときは「範囲外」。</summary>
    private static string FormatMeters(JsonNode? v) =>
        v is JsonValue j && j.TryGetValue<double>(out var d)
            ? d.ToString("F4", CultureInfo.InvariantCulture) + " m"
            : "範囲外";

    /// <summary>o[key] の数値を小数 digits 桁で書く。数値でないときは「—」。</summary>
    private static string FormatFixed(JsonObject? o, string key, int digits) =>
        o?[key] is JsonValue j && j.TryGetValue<double>(out var d)
            ? d.ToString("F" + digits, CultureInfo.InvariantCulture)
            : "—";
}
