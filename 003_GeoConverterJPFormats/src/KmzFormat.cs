/*
 * Reads and writes KML wrapped in a zip archive by delegating to KmlFormat. Reading picks one KML
 * entry and parses it, and writing packs the generated KML as the only entry.
 */
namespace GeoConverterJP.Formats;

/// <summary>KMZ (.kmz; KML を含む Zip) 形式。</summary>
public static class KmzFormat
{
    public static GeoFeatureSet Read(byte[] data)
    {
        var entries = MiniZip.Unzip(data)
            .Where((entry) =>
            {
                var lower = entry.Name.ToLowerInvariant();
                if (!lower.EndsWith(".kml")) return false;
                // Archive metadata folders and "._" files also end in .kml but are not map data,
                // so they are excluded.
                if (lower.StartsWith("__macosx/") || lower.Contains("/__macosx/")) return false;
                var parts = entry.Name.Split('/');
                string last = parts[^1];
                return !last.StartsWith("._");
            })
            .ToList();
        // An entry ending in doc.kml is preferred, and otherwise the first KML entry in archive
        // order is used. Any other KML entries are ignored.
        var doc = entries.FirstOrDefault((e) => e.Name.ToLowerInvariant().EndsWith("doc.kml")) ?? entries.FirstOrDefault()
            ?? throw new GeoFileException(GeoFileErrorKind.ParseFailed, "KMZ 内に KML が見つかりません");
        var set = KmlFormat.Read(doc.Data);
        // The summary is prefixed with the entry name so it shows which file inside the archive
        // was read.
        set.Info = doc.Name + " / " + set.GeometrySummary;
        return set;
    }

    public static byte[] Write(ConversionResultSet result, FileWriteOptions options)
    {
        var xml = KmlFormat.MakeKml(result, options.SourceFileName);
        var raw = TextEncodings.Encode(xml, TextEncodings.Utf8NoBom)
            ?? throw new GeoFileException(GeoFileErrorKind.EncodeFailed, "UTF-8");
        return MiniZip.Zip([("doc.kml", raw)]);
    }
}
