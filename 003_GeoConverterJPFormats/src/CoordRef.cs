/*
 * Pairs a datum with a zone to form one complete coordinate reference. It builds a combined Id,
 * plus display and short labels from the datum and zone names. It also reports the Tokyo plus UTM
 * pairing as not valid. The single-argument constructor means a geographic reference.
 */
using System.Diagnostics.CodeAnalysis;

namespace GeoConverterJP.Formats;

[SuppressMessage("Design", "CA1720", Justification = "Mirrors Swift enum case Zone.Utm")]
public readonly record struct CoordRef(Datum Datum, Zone Zone)
{
    public CoordRef(Datum datum) : this(datum, Zone.Geographic) { }

    public static readonly CoordRef Wgs84 = new(Datum.Wgs84);

    /// <summary>
    /// Combines the two storage keys with "|", e.g. "jgd2011|jp:9", so it stays unique per datum
    /// and zone pair.
    /// </summary>
    public string Id => $"{Datum.RawValue()}|{Zone.StorageString}";

    /// <summary>
    /// Rejects only Tokyo with a UTM zone, fixed or auto. Tokyo with plane-rectangular zones
    /// passes.
    /// </summary>
    public bool IsValidCombination => !(Zone.IsUtm && Datum == Datum.Tokyo);

    public Ellipsoid Ellipsoid => Datum.Ellipsoid();
    public GeoidModel GeoidModel => Datum.GeoidModel();
    public bool IsProjected => Zone.IsProjected;

    /// <summary>`resolvedZone` は Auto 系の場合の解決済み系番号(表示用)。</summary>
    public string DisplayName(int? resolvedZone = null) => Zone.Kind switch
    {
        ZoneKind.Geographic => Datum.DisplayName(),
        ZoneKind.Jp => $"{Datum.DisplayName()} / {Zone.Number}系",
        ZoneKind.JpAuto => resolvedZone is int z and > 0
            ? $"{Datum.DisplayName()} / {z}系(auto)"
            : $"{Datum.DisplayName()} / 系auto",
        ZoneKind.Utm => $"{Datum.DisplayName()} / UTM {Zone.Number}N",
        ZoneKind.UtmAuto => resolvedZone is int z and > 0
            ? $"{Datum.DisplayName()} / UTM {z}N(auto)"
            : $"{Datum.DisplayName()} / UTM auto",
        _ => throw new ArgumentOutOfRangeException(),
    };

    /// <summary>
    /// Auto kinds carry no number, so JpAuto gives e.g. "JGD2011_19" and UtmAuto "JGD2011_UTM",
    /// while fixed zones append their number.
    /// </summary>
    public string ShortName => Zone.Kind switch
    {
        ZoneKind.Geographic => Datum.ShortName(),
        ZoneKind.JpAuto => Datum.ShortName() + "_19",
        ZoneKind.Jp => $"{Datum.ShortName()}_{Zone.Number}系",
        ZoneKind.UtmAuto => Datum.ShortName() + "_UTM",
        ZoneKind.Utm => $"{Datum.ShortName()}_UTM{Zone.Number}",
        _ => throw new ArgumentOutOfRangeException(),
    };

    public void Deconstruct(out Datum Datum, out Zone Zone)
    {
        Datum = this.Datum;
        Zone = this.Zone;
    }
}
