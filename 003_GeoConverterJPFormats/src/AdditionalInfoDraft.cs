/*
 * Holds the sidecar's editable fields as plain strings and an int for a form to bind to.
 * FromSidecar fills a draft from a decoded CrsSidecar and turns absent values into empty strings.
 * MakeSidecar builds a new CrsSidecar back and treats every empty string as "leave out". The round
 * trip loses known points, note, file, EPSG, pos2jgd and the stored axis unit and format, which
 * MakeSidecar derives itself.
 */
using System.Globalization;

namespace GeoConverterJP.Formats;

public sealed class AdditionalInfoDraft : IEquatable<AdditionalInfoDraft>
{
    public string Datum { get; set; } = "";

    public string System { get; set; } = "";

    public int Zone { get; set; } = 9;

    public string Jgd2024Variant { get; set; } = "";  // JGD2024 の版（jgd2024/jgd2024b/jgd2024c/jgd2024d/jgd2024bc/jgd2024bd）。

    public string AxisOrder { get; set; } = "";   // 空＝軸順を明記しない

    public string HeightDatum { get; set; } = "";

    public string OffsetToTP { get; set; } = "";

    public string Geoid { get; set; } = "";

    public string GeodeticResults { get; set; } = "";

    public string SurveyDate { get; set; } = "";

    public string HeightRev { get; set; } = "";

    public string Encoding { get; set; } = "";

    /// <summary>
    /// Compares against a fresh draft, so any field off its default, including Zone away from 9,
    /// makes the draft non-empty.
    /// </summary>
    public bool IsEmpty => Equals(new AdditionalInfoDraft());

    public static AdditionalInfoDraft FromSidecar(CrsSidecar sc)
    {
        var d = new AdditionalInfoDraft();
        if (sc.Crs is { } crs)
        {
            d.Datum = crs.Datum;
            d.System = crs.System ?? "";
            if (crs.Zone is { } zone)
            {
                d.Zone = zone;
            }

            // Set only for a resolved datum in the JGD2024 family other than plain Jgd2024, so a
            // plain JGD2024 file leaves the field empty.
            if (sc.ResolvedCoordRef is { } cr && cr.Datum != GeoConverterJP.Formats.Datum.Jgd2024 && cr.Datum.IsJgd2024Family())
            {
                d.Jgd2024Variant = cr.Datum.RawValue(); // フォームにも版を反映する。
            }
        }

        if (sc.AxisInfo is { } ax)
        {
            d.AxisOrder = ax.Order;
        }

        if (sc.HeightInfo is { } hg)
        {
            d.HeightDatum = hg.Datum ?? "";

            d.Geoid = hg.Geoid ?? "";

            if (hg.OffsetToTP is { } off)
            {
                // At most three decimals, invariant culture: 1.2345 becomes "1.235" and 2.0
                // becomes "2", so further digits do not survive a round trip.
                d.OffsetToTP = off.ToString("0.###", CultureInfo.InvariantCulture);
            }
        }

        if (sc.EpochInfo is { } ep)
        {
            d.GeodeticResults = ep.GeodeticResults ?? "";

            d.SurveyDate = ep.SurveyDate ?? "";

            d.HeightRev = ep.HeightRev ?? "";
        }

        d.Encoding = sc.Encoding ?? "";

        return d;
    }

    /// <summary>下書きから補足情報を作る。</summary>
    public CrsSidecar MakeSidecar()
    {
        var sc = new CrsSidecar();
        // Without a datum no crs section is made, and System and Zone are dropped with it.
        if (Datum.Length > 0)
        {
            var crs = new CrsSidecar.CRS { Datum = Datum };
            if (System.Length > 0)
            {
                crs.System = System;
                // Zone is written only for these two systems and ignored for any other.
                if (System == "plane_rectangular" || System == "utm")
                {
                    crs.Zone = Zone;
                }
            }

            sc.Crs = crs;
        }

        if (AxisOrder.Length > 0)
        {
            // An order beginning with lowercase l yields degrees in dd format; anything else
            // yields metres with no format.
            var latFirst = AxisOrder.StartsWith('l');
            sc.AxisInfo = new CrsSidecar.Axis { Order = AxisOrder, Unit = latFirst ? "deg" : "m", Format = latFirst ? "dd" : null };
        }

        if (HeightDatum.Length > 0)
        {
            var h = new CrsSidecar.Height { Datum = HeightDatum };
            if (Geoid.Length > 0 && HeightDatum != "ellipsoidal" && HeightDatum != "none")
            {
                h.Geoid = Geoid;
            }

            // The OffsetToTP text is parsed only for AP, OP or YP, matched case-sensitively, and
            // ignored otherwise.
            if (SpecialHeightDatums.Contains(HeightDatum))
            {
                h.OffsetToTP = SwiftDouble.Parse(OffsetToTP);
            }

            sc.HeightInfo = h;
        }

        // Empty epoch fields become null, and the section exists only if one is set;
        // Jgd2024Variant is never written here, only read back through VariantDatum.
        if (GeodeticResults.Length > 0 || SurveyDate.Length > 0 || HeightRev.Length > 0)
        {
            sc.EpochInfo = new CrsSidecar.Epoch { GeodeticResults = GeodeticResults.Length == 0 ? null : GeodeticResults, SurveyDate = SurveyDate.Length == 0 ? null : SurveyDate, HeightRev = HeightRev.Length == 0 ? null : HeightRev };
        }

        if (Encoding.Length > 0)
        {
            sc.Encoding = Encoding;
        }

        return sc;
    }

    public static readonly string[] SpecialHeightDatums = { "AP", "OP", "YP" };

    public Datum? VariantDatum()
    {
        // Only these exact lowercase strings map; an empty or other value gives null.
        return Jgd2024Variant switch
        {
            "jgd2024" => GeoConverterJP.Formats.Datum.Jgd2024,
            "jgd2024b" => GeoConverterJP.Formats.Datum.Jgd2024B,
            "jgd2024c" => GeoConverterJP.Formats.Datum.Jgd2024C,
            "jgd2024d" => GeoConverterJP.Formats.Datum.Jgd2024D,
            "jgd2024bc" => GeoConverterJP.Formats.Datum.Jgd2024BC,
            "jgd2024bd" => GeoConverterJP.Formats.Datum.Jgd2024BD,
            _ => null,
        };
    }

    public bool Equals(AdditionalInfoDraft? o)
    {
        return o is not null
            && Datum == o.Datum
            && System == o.System
            && Zone == o.Zone
            && Jgd2024Variant == o.Jgd2024Variant
            && AxisOrder == o.AxisOrder
            && HeightDatum == o.HeightDatum
            && OffsetToTP == o.OffsetToTP
            && Geoid == o.Geoid
            && GeodeticResults == o.GeodeticResults
            && SurveyDate == o.SurveyDate
            && HeightRev == o.HeightRev
            && Encoding == o.Encoding;
    }

    public override bool Equals(object? obj) => Equals(obj as AdditionalInfoDraft);

    /// <summary>
    /// Hashes a subset of the fields Equals compares, so equal drafts still hash equally.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Datum, System, Zone, Jgd2024Variant, AxisOrder, HeightDatum, Geoid, Encoding);
}
