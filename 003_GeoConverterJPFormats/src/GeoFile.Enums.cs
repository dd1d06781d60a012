/*
 * Declares the option sets the converter chooses from: file formats, zone handling, horizontal and
 * height datums, geoid models, coordinate text styles, extra output items, axis policies, CSV
 * write modes, event types and output encodings.
 */
namespace GeoConverterJP.Formats;

/// <summary>
/// Members here have no explicit values, so their numbers follow declaration order; inserting a
/// member shifts every later one wherever these values are kept as integers.
/// </summary>
public enum GeoFileFormat
{
    Csv,
    Sima,
    Kml,
    Kmz,
    Geojson,
    Gpx,
    Gpkg,
    Gfs,
    Shapefile,
    Landxml,
    /// <summary>Drawing Interchange File（DXF）。</summary>
    Dxf,
    Fgd,
    ChizuXml,
    /// <summary>World File。</summary>
    Worldfile,
    /// <summary>GeoTIFF。</summary>
    Geotiff,
    /// <summary>LAS 点群。</summary>
    Las,
    Citygml,
    Dm
}

public enum ZoneKind { Geographic, JpAuto, Jp, UtmAuto, Utm }
public enum Datum { Wgs84, Jgd2024, Jgd2024B, Jgd2024C, Jgd2024D, Jgd2024BC, Jgd2024BD, Jgd2011, Jgd2000, Tokyo }
public enum GeoidModel { Geoid2011, Geoid2024 }
public enum CoordinateFormat { Dms, Dd, Dm }
public enum DmsSubFormat { Compact, Space, Symbol, DegMin }
public enum AdditionalInfoItem { Crs, Axis, Height, Epoch, Encoding }
public enum AxisPolicy { Required, Overridable, Ignored }
public enum CsvWriteMode { Append, Direct }
public enum YearNoEventType { Earthquake, AnnualUpdate, DatumRevision, CumulativeCorrection, Unknown }

public enum OutputEncodingChoice
{
    Auto,
    Utf8,
    Utf8Bom,
    ShiftJis
}
