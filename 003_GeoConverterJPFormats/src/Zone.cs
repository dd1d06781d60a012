/*
 * Describes which map projection a coordinate is expressed in: geographic, a plane-rectangular
 * zone, or UTM, each either fixed to a number or set to auto. Number is meaningful only for the
 * fixed kinds and is 0 otherwise. Auto kinds are turned into fixed ones by Resolved from a
 * position. StorageString and FromStorageString convert to and from persisted text and round-trip
 * for valid zones.
 */
using System.Diagnostics.CodeAnalysis;

namespace GeoConverterJP.Formats;

[SuppressMessage("Design", "CA1720", Justification = "Mirrors Swift enum case Zone.Utm")]
public readonly record struct Zone(ZoneKind Kind, int Number = 0)
{
    public static readonly Zone Geographic = new(ZoneKind.Geographic);
    public static readonly Zone JpAuto = new(ZoneKind.JpAuto);
    public static readonly Zone UtmAuto = new(ZoneKind.UtmAuto);

    public static Zone Jp(int n) => new(ZoneKind.Jp, n);
    public static Zone Utm(int n) => new(ZoneKind.Utm, n);

    public bool IsProjected => Kind != ZoneKind.Geographic;
    public bool IsUtm => Kind is ZoneKind.Utm or ZoneKind.UtmAuto;
    public bool IsJp => Kind is ZoneKind.Jp or ZoneKind.JpAuto;
    public bool IsAuto => Kind is ZoneKind.JpAuto or ZoneKind.UtmAuto;

    /// <summary>
    /// Null for geographic and auto kinds, so callers can tell "no number yet" apart from a real
    /// zone.
    /// </summary>
    public int? FixedNumber => Kind is ZoneKind.Jp or ZoneKind.Utm ? Number : null;

    /// <summary>*Auto を経緯度から解決して固定系にする。既に固定系ならそのまま。</summary>
    public Zone Resolved(double lat, double lon) => Kind switch
    {
        ZoneKind.JpAuto => Jp(GaussKrugerProjection.AutoDetectZone(lat, lon)),
        ZoneKind.UtmAuto => UtmProjection.AutoDetectZone(lon) is int z ? Utm(z) : this,
        _ => this,
    };

    /// <summary>永続化文字列("geographic" / "jp:7" / "utm:auto" ...)。</summary>
    public string StorageString => Kind switch
    {
        ZoneKind.Geographic => "geographic",
        ZoneKind.JpAuto => "jp:auto",
        ZoneKind.Jp => $"jp:{Number}",
        ZoneKind.UtmAuto => "utm:auto",
        ZoneKind.Utm => $"utm:{Number}",
        _ => throw new ArgumentOutOfRangeException(),
    };

    /// <summary>
    /// The three fixed keywords are matched before splitting, so "jp:auto" never reaches the
    /// integer parse. "jp:7" gives Jp(7). "jp:20", "utm" or "jp:7:1" give null.
    /// </summary>
    public static Zone? FromStorageString(string s)
    {
        switch (s)
        {
            case "geographic": return Geographic;
            case "jp:auto": return JpAuto;
            case "utm:auto": return UtmAuto;
        }
        var parts = s.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[1], out var n)) return null;
        return parts[0] switch
        {
            "jp" when n is >= 1 and <= 19 => Jp(n),
            "utm" when UtmProjection.IsValidZone(n) => Utm(n),
            _ => null,
        };
    }

    public string DisplayName => Kind switch
    {
        ZoneKind.Geographic => "地理座標",
        ZoneKind.JpAuto => "平面直角 Auto",
        ZoneKind.Jp => $"平面直角 {Number}系",
        ZoneKind.UtmAuto => "UTM Auto",
        ZoneKind.Utm => $"UTM {Number}N",
        _ => throw new ArgumentOutOfRangeException(),
    };

    /// <summary>
    /// Exposes Kind and Number so a zone can be taken apart as (kind, number).
    /// </summary>
    public void Deconstruct(out ZoneKind Kind, out int Number)
    {
        Kind = this.Kind;
        Number = this.Number;
    }
}
