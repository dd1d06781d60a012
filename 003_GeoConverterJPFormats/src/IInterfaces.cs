/*
 * Readers turn raw bytes into a feature set, writers turn conversion results and options into
 * bytes, and a store keeps output defaults for each format.
 */
namespace GeoConverterJP.Formats;

public interface IGeoFileReader
{
    GeoFeatureSet Read(byte[] data);
}

public interface IGeoFileWriter
{
    byte[] Write(ConversionResultSet result, FileWriteOptions options);
}

/// <summary>出力形式ごとの既定値を保存・復元する。</summary>
public interface IOutputSidecarDefaultsStore
{
    OutputSidecarDefaults Load(GeoFileFormat format);

    void Save(GeoFileFormat format, OutputSidecarDefaults defaults);
}
