/*
 * Prints either the table of supported file formats or the list of datum and zone combinations, as
 * a JSON envelope or as aligned text depending on the Json flag. For the crs list, AllRefs builds
 * every candidate for each available datum, and CanWrite drops the ones a chosen --format cannot
 * hold. A wrong number of positional words or an unknown list kind throws UsageException, and
 * every other path returns Ok.
 */
using System.Text.Json.Nodes;
using GeoConverterJP.Formats;

namespace GeoConverterJP.Ugc;

// ---------------------------------------------------------------
// ugc list - 形式と座標系の案内。
// 座標系は形式ごとに絞れる。
// ---------------------------------------------------------------

/// <summary>ugc list。</summary>
public static class ListCommand
{
    /// <summary>ugc list formats / ugc list crs [--format &lt;形式&gt;]。</summary>
    public static UgcExit Run(UgcArgs a, List<String> rest)
    {
        a.Allow("list", "--format");

        // Exactly one positional word is required, so a bare "ugc list" or extra words after the
        // kind are usage errors.
        if (rest.Count != 1)
        {
            throw new UsageException("ugc list formats か ugc list crs [--format <形式>] です");
        }
        String kind = rest[0];

        if (kind == "formats")
        {
            JsonArray items = new();
            // "read" is written as a constant true, so every listed format counts as readable and
            // only writing varies per format.
            foreach (GeoFileFormat f in GeoFileFormatInfo.AllCases)
            {
                items.Add(new JsonObject
                {
                    ["id"] = GeoFileFormatInfo.RawValue(f),
                    ["name"] = GeoFileFormatInfo.DisplayName(f),
                    ["extension"] = GeoFileFormatInfo.FileExtension(f),
                    ["read"] = true,
                    ["write"] = GeoFileFormatInfo.SupportsOutput(f),
                    ["wgs84Only"] = GeoFileFormatInfo.IsWgs84Fixed(f),
                });
            }

            if (a.Json)
            {
                JsonObject obj = JsonOut.Envelope("list", UgcExit.Ok);
                obj["formats"] = items;
                JsonOut.Print(obj);
            }
            else
            {
                UgcConsole.Out.WriteLine("形式名        読み 書き  説明");
                foreach (GeoFileFormat f in GeoFileFormatInfo.AllCases)
                {
                    // The read column prints ✓ for every format, while the write column prints ✓
                    // or — from SupportsOutput, after an id padded to 13 characters.
                    UgcConsole.Out.WriteLine(
                        (GeoFileFormatInfo.RawValue(f)).PadRight(13)
                        + " ✓    " + (GeoFileFormatInfo.SupportsOutput(f) ? "✓" : "—")
                        + "    " + GeoFileFormatInfo.DisplayName(f)
                        + "（." + GeoFileFormatInfo.FileExtension(f) + "）"
                        + (GeoFileFormatInfo.IsWgs84Fixed(f) ? "・WGS84 固定" : ""));
                }
            }
            return UgcExit.Ok;
        }

        if (kind != "crs")
        {
            throw new UsageException("知らない一覧です: " + kind + "（formats か crs）");
        }

        String? fmt = a.Value("--format");
        // --format only matters for the crs list; when it is absent, only stays null and every
        // combination from AllRefs is listed.
        GeoFileFormat? only = fmt == null ? null : ConvertCommand.ParseFormat(fmt, false);

        List<CoordRef> refs = new();
        foreach (CoordRef r in AllRefs())
        {
            // For example, with a WGS84-fixed format only the Wgs84 geographic entry survives, and
            // with Pnt only the projected zones survive.
            if (only is GeoFileFormat f)
            {
                if (!CanWrite(f, r))
                {
                    continue;
                }
            }
            refs.Add(r);
        }

        if (a.Json)
        {
            JsonObject obj = JsonOut.Envelope("list", UgcExit.Ok);
            if (only is GeoFileFormat f)
            {
                obj["format"] = GeoFileFormatInfo.RawValue(f);
            }
            JsonArray items = new();
            foreach (CoordRef r in refs)
            {
                JsonObject o = new() { ["id"] = CrsArg.Id(r) };
                o["name"] = r.DisplayName();
                // The "epsg" key is added only when CrsWkt.Epsg returns a value, so readers of the
                // JSON must treat it as optional.
                if (CrsWkt.Epsg(r) is int ep)
                {
                    o["epsg"] = ep;
                }
                items.Add(o);
            }
            obj["crs"] = items;
            JsonOut.Print(obj);
        }
        else
        {
            foreach (CoordRef r in refs)
            {
                Int32? ep = CrsWkt.Epsg(r);
                // The id is left-aligned in 22 characters, and the EPSG suffix is omitted when
                // there is no code.
                UgcConsole.Out.WriteLine(
                    $"{CrsArg.Id(r),-22} {r.DisplayName()}" + (ep is int e ? $"（epsg:{e}）" : ""));
            }
        }
        return UgcExit.Ok;
    }

    /// <summary>指定形式へそのまま書けるか（WGS84 固定の形式は WGS84 の地理座標系だけ）。</summary>
    public static Boolean CanWrite(GeoFileFormat f, CoordRef r)
    {
        // The WGS84-fixed test runs first, so it decides the answer before the SIMA rule is
        // reached.
        if (GeoFileFormatInfo.IsWgs84Fixed(f))
        {
            return r.Datum == Datum.Wgs84 && r.Zone.Kind == ZoneKind.Geographic;
        }
        // SIMA takes any datum but only projected zones, so geographic entries are rejected.
        if (f == GeoFileFormat.Sima)
        {
            return r.Zone.IsProjected;
        }
        // All other formats accept every combination that AllRefs yields.
        return true;
    }

    /// <summary>一覧に並べる組み合わせ（使える測地系ごとに地理座標系・平面直角座標系の自動判定と第1〜19系・UTM の自動判定と51〜56帯）。</summary>
    private static IEnumerable<CoordRef> AllRefs()
    {
        // The zone order is fixed: geographic, JP auto, JP 1 to 19, UTM auto, then UTM 51 to 56,
        // which gives 28 candidates per datum, and the printed list follows this order.
        List<Zone> zones = new() { Zone.Geographic, Zone.JpAuto };
        for (Int32 jp = 1; jp <= 19; jp++)
        {
            zones.Add(Zone.Jp(jp));
        }
        zones.Add(Zone.UtmAuto);
        for (Int32 number = 51; number <= 56; number++)
        {
            zones.Add(Zone.Utm(number));
        }

        // Datums are the outer loop, so the output is grouped by datum, and a datum for which
        // CrsArg.IsAvailable is false contributes nothing.
        foreach (Datum d in DatumExtensions.AllCases)
        {
            if (!CrsArg.IsAvailable(d))
            {
                continue;
            }
            foreach (Zone z in zones)
            {
                CoordRef r = new(d, z);
                // Pairs that fail IsValidCombination are skipped, so a datum can yield fewer than
                // 28 entries.
                if (r.IsValidCombination)
                {
                    yield return r;
                }
            }
        }
    }
}
