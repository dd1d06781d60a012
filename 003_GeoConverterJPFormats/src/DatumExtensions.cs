/*
 * Maps each geodetic datum to its storage key, display label, short file label, reference
 * ellipsoid and geoid model. AllCases fixes the order used for listing and for reverse lookup.
 * FromRawValue recovers a datum by comparing against RawValue, so keys must stay unique. Every
 * switch throws for a value outside the listed cases.
 */
namespace GeoConverterJP.Formats;

public static class DatumExtensions
{
    /// <summary>
    /// FromRawValue searches this list, so a datum missing here can never be parsed back from its
    /// key.
    /// </summary>
    public static readonly IReadOnlyList<Datum> AllCases =
    [
        Datum.Wgs84, Datum.Jgd2024, Datum.Jgd2024B, Datum.Jgd2024C, Datum.Jgd2024D,
        Datum.Jgd2024BC, Datum.Jgd2024BD, Datum.Jgd2011, Datum.Jgd2000, Datum.Tokyo,
    ];

    public static string RawValue(this Datum d) => d switch
    {
        Datum.Wgs84 => "wgs84",
        Datum.Jgd2024 => "jgd2024",
        Datum.Jgd2024B => "jgd2024b",
        Datum.Jgd2024C => "jgd2024c",
        Datum.Jgd2024D => "jgd2024d",
        Datum.Jgd2024BC => "jgd2024bc",
        Datum.Jgd2024BD => "jgd2024bd",
        Datum.Jgd2011 => "jgd2011",
        Datum.Jgd2000 => "jgd2000",
        Datum.Tokyo => "tokyo",
        _ => throw new ArgumentOutOfRangeException(nameof(d)),
    };

    /// <summary>
    /// Matching is exact and case-sensitive; "WGS84" returns null while "wgs84" returns
    /// Datum.Wgs84.
    /// </summary>
    public static Datum? FromRawValue(string raw)
    {
        foreach (var d in AllCases)
            if (d.RawValue() == raw) return d;
        return null;
    }

    /// <summary>
    /// Only the Tokyo datum uses the Bessel ellipsoid; WGS84 and every JGD variant share GRS80.
    /// </summary>
    public static Ellipsoid Ellipsoid(this Datum d) => d switch
    {
        Datum.Tokyo => Formats.Ellipsoid.Bessel,
        _ => Formats.Ellipsoid.Grs80,
    };

    public static bool IsJgd2024Family(this Datum d) => d is
        Datum.Jgd2024 or Datum.Jgd2024B or Datum.Jgd2024C or Datum.Jgd2024D
        or Datum.Jgd2024BC or Datum.Jgd2024BD;

    /// <summary>
    /// Tokyo, JGD2000 and JGD2011 pair with Geoid2011; every other datum, WGS84 included, gets
    /// Geoid2024.
    /// </summary>
    public static GeoidModel GeoidModel(this Datum d) => d is
        Datum.Jgd2011 or Datum.Jgd2000 or Datum.Tokyo
        ? Formats.GeoidModel.Geoid2011
        : Formats.GeoidModel.Geoid2024;

    public static string DisplayName(this Datum d) => d switch
    {
        Datum.Wgs84 => "WGS84",
        Datum.Tokyo => "東京測地系",
        Datum.Jgd2000 => "JGD2000",
        Datum.Jgd2011 => "JGD2011",
        Datum.Jgd2024 => "JGD2024",
        Datum.Jgd2024B => "jgd2024b",
        Datum.Jgd2024C => "jgd2024c",
        Datum.Jgd2024D => "jgd2024d",
        Datum.Jgd2024BC => "jgd2024bc（地震→セミ）",
        Datum.Jgd2024BD => "jgd2024bd（地震→定常）",
        _ => throw new ArgumentOutOfRangeException(nameof(d)),
    };

    /// <summary>ファイル IDENTIFICATION 出力用短縮名。</summary>
    public static string ShortName(this Datum d) => d switch
    {
        Datum.Wgs84 => "WGS84",
        Datum.Tokyo => "Tokyo",
        Datum.Jgd2000 => "JGD2000",
        Datum.Jgd2011 => "JGD2011",
        Datum.Jgd2024 => "JGD2024",
        Datum.Jgd2024B => "2024b",
        Datum.Jgd2024C => "2024c",
        Datum.Jgd2024D => "2024d",
        Datum.Jgd2024BC => "2024bc",
        Datum.Jgd2024BD => "2024bd",
        _ => throw new ArgumentOutOfRangeException(nameof(d)),
    };
}
