namespace GeoConverterJP.Formats;

/// <summary>
/// Shapefile 一式を書いたときの概要（書いたファイルと各種件数）。
/// </summary>
public sealed record ShapefileWriteSummary(
    List<string> Files, int TruncatedFieldNames, int NoHeightVertices, int Skipped);
