using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace GeoConverterJP.Services
{
    [JsonSourceGenerationOptions(
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(GoogleMapTiles.CreateSessionRequest))]
    [JsonSerializable(typeof(GoogleMapTiles.CreateSessionResponse))]
    [JsonSerializable(typeof(GoogleMapTiles.ViewportResponse))]
    internal sealed partial class GoogleJsonContext : JsonSerializerContext 
    {
    }
}
