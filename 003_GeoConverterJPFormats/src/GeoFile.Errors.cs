/*
 * Names the failure categories for reading, decoding, parsing, writing, encoding, zipping,
 * database access and licence checks.
 */
namespace GeoConverterJP.Formats;

public enum GeoFileErrorKind
{
    UnsupportedFormat,
    DecodeFailed,
    ParseFailed,
    NoPoints,
    NoFeatures,
    WriteUnsupported,
    DatabaseUnreadable,
    EncodeFailed,
    ZipFailed,
    LicenseLocked
}
