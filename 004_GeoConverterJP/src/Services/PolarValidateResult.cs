namespace GeoConverterJP.Services;

/// <summary>ライセンス照合の結果。</summary>
public sealed record PolarValidateResult(
    bool Ok,
    string Status,
    DateTimeOffset? ExpiresAt,
    string? BenefitId,
    string? Error);
