/*
 * Builds JSON for bundled data versions and pos2jgd choices, and gathers expiry warnings.
 * VersionJson adds expired and expiryWarning to a version whose data has run out. In text mode,
 * every command calls PrintExpiry on its whole envelope before output, and it prints each distinct
 * warning once, however many versions carry it.
 */
namespace GeoConverterJP.Ugc;

using System.Text.Json.Nodes;
using GeoConverterJP.Services;

/// <summary>同梱データの版と、その期限切れの警告。</summary>
public static partial class SpotCommands
{
    /// <summary>pos2jgd の版の JSON。</summary>
    public static JsonObject Pos2JgdJson(Formats.Pos2JgdChoice pj)
    {
        var d = new JsonObject
        {
            ["version"] = pj.Id,
            ["name"] = "pos2jgd " + pj.Id,
            ["validPeriod"] = pj.PeriodText,
            ["source"] = pj.Source,
        };
        if (pj.Note != null) d["note"] = pj.Note;
        return d;
    }

    /// <summary>同梱データの版の JSON。</summary>
    public static JsonObject VersionJson(DataVersion v)
    {
        var d = new JsonObject
        {
            ["id"] = v.Id,
            ["label"] = v.Label,
            ["name"] = v.Name,
            ["short"] = NationalMax.Short(v),
        };
        if (NationalMax.Pos2JgdIdOf(v) is { } pj)
        {
            d["pos2jgdVersion"] = pj;
            // default is true when this version's pos2jgd id equals the catalog's default id.
            d["default"] = pj == IxbeVo.Converter.Pos2JgdCatalog.Default.Id;
        }
        if (v.YearMonth != null) d["yearMonth"] = v.YearMonth;
        foreach (var (key, value) in v.Details)
            d[key] = key is "epoch" or "releaseDate" or "validFrom" or "validTo" ? NationalMax.Date(value) : value;
        d["hash"] = v.Hash;
        if (NationalMax.ExpiryWarning(v) is { } warning)
        {
            d["expired"] = true;
            d["expiryWarning"] = warning;
        }
        return d;
    }

    /// <summary>期限切れの警告を画面に出す。</summary>
    public static void PrintExpiry(JsonNode? o)
    {
        foreach (var warning in ExpiryWarnings(o)) UgcConsole.Out.WriteLine("警告: " + warning);
    }

    /// <summary>JSON の中の expiryWarning を重複なしで集める。</summary>
    public static List<string> ExpiryWarnings(JsonNode? node)
    {
        var list = new List<string>();
        Walk(node);
        return list;

        void Walk(JsonNode? n)
        {
            if (n is JsonObject obj)
            {
                foreach (var (key, value) in obj)
                {
                    // A warning found here is not descended into. Repeated texts are skipped, so
                    // the list keeps depth-first first-seen order.
                    if (key == "expiryWarning" && value?.ToString() is { } text && !list.Contains(text))
                    {
                        list.Add(text);
                        continue;
                    }
                    Walk(value);
                }
            }
            else if (n is JsonArray arr)
            {
                foreach (var item in arr) Walk(item);
            }
        }
    }
}
