namespace GeoConverterJP.Services
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GeoConverterJP.Services.AppSettings))]
    internal sealed partial class SettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
