namespace GeoConverterJP.Services
{
    /// <summary>
    /// Provides a source generated context for System.Text.Json.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(LicenseRecord))]
    internal sealed partial class LicenseJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
