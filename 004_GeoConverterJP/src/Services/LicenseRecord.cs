/*
 * Plain settable record of one device's license state, with times kept as UTC tick counts and
 * every string except Key optional.
 */
namespace GeoConverterJP.Services;

/// <summary>端末ごとの覚え</summary>
public sealed class LicenseRecord
{
    public string Key { get; set; } = "";
    public string? ActivationId { get; set; }
    public string? ProductId { get; set; }
    public string? LastStatus { get; set; }
    public long ExpiresUtcTicks { get; set; }
    public long LastValidatedUtcTicks { get; set; }
    public string? Seal { get; set; }
}
