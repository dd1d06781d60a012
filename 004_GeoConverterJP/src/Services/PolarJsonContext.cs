using System.Text.Json;
using System.Text.Json.Serialization;

namespace GeoConverterJP.Services;

[JsonSerializable(typeof(PolarLicenseClient.ValidateRequest))]
[JsonSerializable(typeof(PolarLicenseClient.ActivateRequest))]
[JsonSerializable(typeof(PolarLicenseClient.DeactivateRequest))]
[JsonSerializable(typeof(PolarLicenseClient.ValidatedLicenseKey))]
[JsonSerializable(typeof(PolarLicenseClient.ActivationResponse))]
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class PolarJsonContext : JsonSerializerContext;
