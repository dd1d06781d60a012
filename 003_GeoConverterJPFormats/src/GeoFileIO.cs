/*
 * Routes input bytes to a per-format reader and result sets to a per-format writer through switch
 * expressions. Built-in formats are matched first, and the registered delegates are consulted only
 * for formats no built-in arm matches. Read wraps ReadRaw and rewrites each feature's geometry
 * before returning it. The two registries are process-wide static state, filled only by
 * RegisterExternal.
 */
namespace GeoConverterJP.Formats;


/// <summary>地理ファイルの読み書きディスパッチャ（読込直後に非有限座標を除去）。</summary>
public static class GeoFileIO
{
    /// <summary>読み書きを移植した外部形式のレジストリ。循環依存を避けるため Core 側から委譲で登録する。</summary>
    private static readonly Dictionary<GeoFileFormat, Func<byte[], GeoFeatureSet>> ExternalReaders = [];
    /// <summary>
    /// Writer registry, kept apart from the readers so a format can be registered as read-only; it
    /// may hold fewer entries than ExternalReaders.
    /// </summary>
    private static readonly Dictionary<GeoFileFormat, Func<ConversionResultSet, FileWriteOptions, byte[]>> ExternalWriters = [];

    public static void RegisterExternal(
        GeoFileFormat format, Func<byte[], GeoFeatureSet> reader, Func<ConversionResultSet, FileWriteOptions, byte[]>? writer)
    {
        // Indexer assignment replaces any reader registered earlier for this format instead of
        // throwing on a duplicate.
        ExternalReaders[format] = reader;
        // A null writer leaves any writer registered earlier for this format in place.
        if (writer != null)
        {
            ExternalWriters[format] = writer;
        }
    }

    public static GeoFeatureSet Read(byte[] data, GeoFileFormat format)
    {
        var set = ReadRaw(data, format);
        foreach (var feature in set.Features)
        {
            // Geometry is reassigned from Map's result, so every point of every feature passes
            // through WithoutNonFinite.
            feature.Geometry = feature.Geometry.Map(p => p.WithoutNonFinite());
        }
        return set;
    }

    /// <summary>
    /// Built-in arms are tried first, so a reader registered for a built-in format such as Csv is
    /// never called. Only unmatched formats reach the registry, and a format with no registered
    /// reader throws.
    /// </summary>
    private static GeoFeatureSet ReadRaw(byte[] data, GeoFileFormat format) => format switch
    {
        GeoFileFormat.Csv => CsvFormat.Read(data),
        GeoFileFormat.Sima => SimaFormat.Read(data),
        GeoFileFormat.Kml => KmlFormat.Read(data),
        GeoFileFormat.Kmz => KmzFormat.Read(data),
        GeoFileFormat.Geojson => GeoJsonFormat.Read(data),
        GeoFileFormat.Gpx => GpxFormat.Read(data),
        GeoFileFormat.Gfs => GfsFormat.Read(data),
        GeoFileFormat.Worldfile => WorldFileFormat.Read(data),
        GeoFileFormat.Geotiff => GeoTiffFormat.Read(data),
        GeoFileFormat.Las => LasFormat.Read(data),
        GeoFileFormat.Landxml => LandXmlFormat.Read(data),
        GeoFileFormat.Dxf => DxfFormat.Read(data),
        GeoFileFormat.Shapefile => ShapefileFormat.Read(data),
        GeoFileFormat.Fgd => FgdFormat.Read(data),
        GeoFileFormat.ChizuXml => ChizuXmlFormat.Read(data),
        GeoFileFormat.Citygml => CityGmlFormat.Read(data),
        GeoFileFormat.Dm => DmFormat.Read(data),
        _ when ExternalReaders.TryGetValue(format, out var external) => external(data),
        _ => throw NotPorted(format),
    };

    /// <summary>
    /// Unlike Read, no per-point pass runs here. The five read-only formats throw before the
    /// registry lookup, so registering a writer for any of them has no effect.
    /// </summary>
    public static byte[] Write(ConversionResultSet result, GeoFileFormat format, FileWriteOptions options) => format switch
    {
        GeoFileFormat.Csv => CsvFormat.Write(result, options),
        GeoFileFormat.Sima => SimaFormat.Write(result, options),
        GeoFileFormat.Kml => KmlFormat.Write(result, options),
        GeoFileFormat.Kmz => KmzFormat.Write(result, options),
        GeoFileFormat.Geojson => GeoJsonFormat.Write(result, options),
        GeoFileFormat.Gpx => GpxFormat.Write(result, options),
        GeoFileFormat.Gfs => GfsFormat.Write(result, options),
        GeoFileFormat.Worldfile => WorldFileFormat.Write(result, options),
        GeoFileFormat.Las => LasFormat.Write(result, options),
        GeoFileFormat.Landxml => LandXmlFormat.Write(result, options),
        GeoFileFormat.Dxf => DxfFormat.Write(result, options),
        GeoFileFormat.Shapefile => ShapefileFormat.Write(result, options),
        GeoFileFormat.Fgd or GeoFileFormat.ChizuXml or GeoFileFormat.Geotiff
            or GeoFileFormat.Citygml or GeoFileFormat.Dm => throw GeoFileException.WriteUnsupported(format),
        _ when ExternalWriters.TryGetValue(format, out var external) => external(result, options),
        _ => throw NotPorted(format),
    };

    /// <summary>
    /// Read and Write both use this, so an unknown format reports ParseFailed even when writing.
    /// </summary>
    private static GeoFileException NotPorted(GeoFileFormat format) =>
        new(GeoFileErrorKind.ParseFailed,
            $"{GeoFileFormatInfo.DisplayName(format)} は GCVD にまだ移植していません（S-3 以降）");
}
