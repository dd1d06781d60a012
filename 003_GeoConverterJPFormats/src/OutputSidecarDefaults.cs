namespace GeoConverterJP.Formats;

/// <summary>
/// 出力のサイドカー既定。null は未指定。
/// </summary>
public sealed record OutputSidecarDefaults(
    string? SurveyDate,
    string? HeightRev,
    string? Note,
    bool? WritesSidecar);
