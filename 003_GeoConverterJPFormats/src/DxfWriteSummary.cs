/*
 * Immutable value record that carries the counts and flags from one drawing write back to its
 * caller.
 */
namespace GeoConverterJP.Formats;

public sealed record DxfWriteSummary(
    int Points,
    int Lines,
    int Polygons,
    bool Geodata,
    int NoHeightVertices);
