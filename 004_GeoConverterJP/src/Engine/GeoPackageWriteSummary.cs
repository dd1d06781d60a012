/*
 * Record summarising a GeoPackage write: SRS name, tables, 2D features, skipped.
 */
namespace GeoConverterJP.Engine;

public sealed record GeoPackageWriteSummary(string SrsName, List<string> Tables, int TwoDFeatures, int Skipped);
