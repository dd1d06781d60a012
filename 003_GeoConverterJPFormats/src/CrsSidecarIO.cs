/*
 * Reads and writes the .acrs sidecar as JSON. Load takes the first existing path from
 * CandidatePaths and passes its bytes to Decode. Decode parses them, rewrites Japanese alias keys
 * to English ones through NormalizeKeys, and maps the resulting object to a CrsSidecar in FromJson
 * using the Str, Int and Dbl readers. Encode goes the other way and always writes English keys in
 * a fixed order. Alias collisions are only recorded in a per-thread list that Decode clears on
 * entry, while wrong value types and missing required keys end as a GeoFileException.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GeoConverterJP.Formats;

/// <summary>補足情報（座標参照系・既知点など）を収める <c>.acrs</c> ファイルの入出力。
/// 共通語彙の和訳キー衝突時の警告は <see cref="LastMixedKeyWarnings"/> で読む（値の型や必須キーの不備は警告ではなく throw）。</summary>
public static class CrsSidecarIO
{
    /// <summary>補足情報ファイルの拡張子（命名規約）。本体 <c>{name}<i>.拡張子</i></c> に添えて <c>{name}<i>.拡張子</i>.acrs</c> として置く。</summary>
    public const string Suffix = ".acrs";

    /// <summary>規約前のファイル名との後方互換（読み取り専用）。</summary>
    public const string LegacySuffix = ".crs.json";

    /// <summary>最後の <see cref="Decode"/> で捨てた共通語彙の和訳キー衝突（「キー（英語名を採用・「…」は無視）」の形の列挙）。
    /// 例外は投げずに捨てるので、呼び出し側はこれを警告として出力できる。</summary>
    [ThreadStatic]
    private static List<string>? _lastMixedKeyWarnings;
    /// <summary>
    /// ThreadStatic field initializers would run for one thread only, so the list is created lazily
    /// here; each thread has its own list, holding the warnings of that thread's latest Decode.
    /// </summary>
    public static List<string> LastMixedKeyWarnings => _lastMixedKeyWarnings ?? (_lastMixedKeyWarnings = new List<string>());

    /// <summary>共通語彙（和訳キー → 英語キー）。
    /// 読みでは和訳キーを英語キーへ写像し、同じオブジェクトに英語キーと和訳キーが同居したら英語キーを採用する。書き込みは常に英語キー。</summary>
    private static readonly Dictionary<string, string> JapaneseKeys = new Dictionary<string, string>
    {
        { "ファイル", "file" },
        { "座標参照系", "crs" },
        { "測地系", "datum" },
        { "座標系", "system" },
        { "系番号", "zone" },
        { "EPSG", "epsg" },
        { "軸", "axis" },
        { "順序", "order" },
        { "単位", "unit" },
        { "表記", "format" },
        { "高さ", "height" },
        { "基準", "datum" },
        { "ジオイド", "geoid" },
        { "列名", "column" },
        { "TP差", "offset_to_TP" },
        { "元期", "epoch" },
        { "測地成果", "geodetic_results" },
        { "観測日", "survey_date" },
        { "標高成果", "height_rev" },
        { "定常時補正の版", "pos2jgd" },
        { "文字コード", "encoding" },
        { "既知点", "known_points" },
        { "備考", "note" },
        { "点名", "name" },
        { "X", "x" },
        { "Y", "y" },
        { "緯度", "lat" },
        { "経度", "lon" },
        { "公共X", "X_public" },
        { "公共Y", "Y_public" },
    };

    /// <summary>読み時正規化（オブジェクトのキーのうち共通語彙の和訳キーを英語キーへ写像）。
    /// 英語名と和訳名が同居したら <b>英語名を採用し和訳名の値は捨てる</b>（警告のみ・件は <see cref="LastMixedKeyWarnings"/> で参照できる）。
    /// ノードは元の木を変えない（再構築する）。</summary>
    private static JsonNode? NormalizeKeys(JsonNode? node, string path = "")
    {
        switch (node)
        {
            case JsonObject obj:
                // まず和訳でないキーを序数順に入れ、その後に和訳キーを写像した組を入れる。
                var result = new JsonObject();
                // Sorting by ordinal key makes the outcome of a collision independent of the key
                // order in the file.
                var entries = obj
                    .ToList()
                    .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .ToList();

                // Non-alias keys go in first, so an English key already holds its slot before any
                // alias is considered; that is how the English name wins.
                foreach (var (k, v) in entries.Where(kv => !JapaneseKeys.ContainsKey(kv.Key)))
                {
                    // Children are cloned because a JsonNode can have only one parent, and adding
                    // one still attached to obj would throw InvalidOperationException; the path
                    // grows as dotted English names, e.g. crs.datum.
                    result[k] = NormalizeKeys(v?.DeepClone(), $"{path}{k}.");
                }
                foreach (var kv in entries)
                {
                    var (k, v) = kv;
                    if (JapaneseKeys.TryGetValue(k, out var en))
                    {
                        // A collision can also come from two aliases of one key: 測地系 and 基準 both
                        // map to datum, so with both present and no datum key the one first in
                        // ordinal order is kept and the other is only recorded.
                        if (result.ContainsKey(en))
                        {
                            LastMixedKeyWarnings.Add($"{path}{en}（英語名を採用・「{k}」は無視）");
                        }
                        else
                        {
                            result[en] = NormalizeKeys(v?.DeepClone(), $"{path}{en}.");
                        }
                    }
                }
                return result;
            case JsonArray arr:
                // Array elements keep the parent path without an index, so a warning inside a
                // known point reads known_points.name.
                return new JsonArray([.. arr.Select(a => NormalizeKeys(a?.DeepClone(), path))]);
            default:
                return node;
        }
    }

    /// <summary>補足情報ファイルのデコード。</summary>
    public static CrsSidecar Decode(byte[] data)
    {
        try
        {
            // Cleared before parsing, so the list reflects this call only, even when it ends in an
            // exception.
            LastMixedKeyWarnings.Clear();
            // The whole tree is normalized before any key is read, so FromJson only ever looks up
            // English names.
            var node = NormalizeKeys(JsonNode.Parse(data, nodeOptions: null, new JsonDocumentOptions { AllowTrailingCommas = false }));

            if (node is not JsonObject o)
            {
                throw new JsonException("補足ファイルの先頭はオブジェクトではありません");
            }
            return FromJson(o);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            // Only these three exception types are wrapped, as ParseFailed with the inner message;
            // any other exception passes through unchanged.
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, $"補足ファイル .acrs を読めません（{e.Message}）");
        }
    }

    /// <summary>
    /// Unknown keys are ignored, and a section whose value is not an object, such as "crs": 1, is
    /// skipped as if absent.
    /// </summary>
    private static CrsSidecar FromJson(JsonObject o)
    {
        var sc = new CrsSidecar
        {
            File = Str(o, "file"),
            Encoding = Str(o, "encoding"),
            Note = Str(o, "note")
        };

        if (o["crs"] is JsonObject crsO)
        {
            // Inside a present crs section datum is required, and inside axis both order and unit
            // are; every other field may be missing.
            sc.Crs = new CrsSidecar.CRS
            {
                Datum = Str(crsO, "datum") ?? throw new JsonException("crs.datum がありません"),
                System = Str(crsO, "system"),
                Zone = Int(crsO, "zone"),
                Epsg = Int(crsO, "epsg")
            };
        }

        if (o["axis"] is JsonObject ax)
        {
            sc.AxisInfo = new CrsSidecar.Axis
            {
                Order = Str(ax, "order") ?? throw new JsonException("axis.order がありません"),
                Unit = Str(ax, "unit") ?? throw new JsonException("axis.unit がありません"),
                Format = Str(ax, "format")
            };
        }

        if (o["height"] is JsonObject hg)
        {
            sc.HeightInfo = new CrsSidecar.Height
            {
                Datum = Str(hg, "datum"),
                Geoid = Str(hg, "geoid"),
                Column = Str(hg, "column"),
                OffsetToTP = Dbl(hg, "offset_to_TP")
            };
        }

        if (o["epoch"] is JsonObject ep)
        {
            sc.EpochInfo = new CrsSidecar.Epoch
            {
                GeodeticResults = Str(ep, "geodetic_results"),
                SurveyDate = Str(ep, "survey_date"),
                HeightRev = Str(ep, "height_rev"),
                Pos2Jgd = Str(ep, "pos2jgd")
            };
        }

        if (o["known_points"] is JsonArray kparr)
        {
            // Every element must be an object or the whole decode fails; element order is kept.
            sc.KnownPoints = kparr.Select(k => k as JsonObject ?? throw new JsonException("known_points の要素が不正です")).Select(k => new CrsSidecar.KnownPoint
            {
                Name = Str(k, "name"),
                X = Dbl(k, "x"),
                Y = Dbl(k, "y"),
                Lat = Dbl(k, "lat"),
                Lon = Dbl(k, "lon"),
                XPublic = Dbl(k, "X_public"),
                YPublic = Dbl(k, "Y_public")
            }).ToList();
        }

        return sc;
    }

    private static string? Str(JsonObject o, string key)
    {
        var v = o[key];
        // The indexer yields null both for a missing key and for an explicit JSON null, so both
        // read as absent.
        if (v == null)
        {
            return null;
        }

        // Only a JSON string passes; a number such as 9 is not turned into text and throws.
        if (v is JsonValue jv && jv.TryGetValue<string>(out var s))
        {
            return s;
        }
        throw new JsonException($"{key} は文字列ではありません");
    }

    private static int? Int(JsonObject o, string key)
    {
        var v = o[key];
        if (v == null)
        {
            return null;
        }

        if (v is JsonValue jv)
        {
            if (jv.TryGetValue<int>(out var i))
            {
                return i;
            }

            // Fallback for whole numbers written with a fraction part: 9.0 fails the int read,
            // passes the Floor test and yields 9, while 9.5 throws.
            if (jv.TryGetValue<double>(out var d) && d == Math.Floor(d))
            {
                return (int)d;
            }
        }
        throw new JsonException($"{key} は整数ではありません");
    }

    private static double? Dbl(JsonObject o, string key)
    {
        var v = o[key];
        if (v == null)
        {
            return null;
        }

        // Any JSON number is accepted; a quoted value such as "1.5" throws.
        if (v is JsonValue jv && jv.TryGetValue<double>(out var x))
        {
            return x;
        }
        throw new JsonException($"{key} は数値ではありません");
    }

    /// <summary>補足情報ファイルのエンコード。既知点は保持している順序のまま書き出す。</summary>
    public static byte[] Encode(CrsSidecar sc)
    {
        // Keys are written as file, crs, axis, height, epoch, encoding, known_points, note,
        // whatever order they were read in; a section appears only when the model holds it.
        var o = new SwiftJsonObject();
        o.Set("file", sc.File);

        if (sc.Crs is { } crs)
        {
            var c = new SwiftJsonObject();
            c.Set("datum", crs.Datum);
            c.Set("system", crs.System);
            c.Set("zone", crs.Zone);
            c.Set("epsg", crs.Epsg);
            o.Set("crs", c);
        }

        if (sc.AxisInfo is { } ax)
        {
            var a = new SwiftJsonObject();
            a.Set("order", ax.Order);
            a.Set("unit", ax.Unit);
            a.Set("format", ax.Format);
            o.Set("axis", a);
        }

        if (sc.HeightInfo is { } hg)
        {
            var h = new SwiftJsonObject();
            h.Set("datum", hg.Datum);
            h.Set("geoid", hg.Geoid);
            h.Set("column", hg.Column);
            h.Set("offset_to_TP", hg.OffsetToTP);
            o.Set("height", h);
        }

        if (sc.EpochInfo is { } ep)
        {
            var e = new SwiftJsonObject();
            e.Set("geodetic_results", ep.GeodeticResults);
            e.Set("survey_date", ep.SurveyDate);
            e.Set("height_rev", ep.HeightRev);
            e.Set("pos2jgd", ep.Pos2Jgd);
            o.Set("epoch", e);
        }

        o.Set("encoding", sc.Encoding);

        if (sc.KnownPoints is { } kps)
        {
            o.Set("known_points", new SwiftJsonArray(kps.Select(k =>
            {
                var p = new SwiftJsonObject();
                p.Set("name", k.Name);
                p.Set("x", k.X);
                p.Set("y", k.Y);
                p.Set("lat", k.Lat);
                p.Set("lon", k.Lon);
                p.Set("X_public", k.XPublic);
                p.Set("Y_public", k.YPublic);
                return (SwiftJsonValue)p;
            })));
        }

        o.Set("note", sc.Note);
        return TextEncodings.Utf8NoBom.GetBytes(o.Serialize());
    }

    /// <summary>候補パスを順に試し、最初に見つかった補足情報ファイルを読む（同名規約→規約前名の後方互換）。未知のキーは無視する。</summary>
    public static (CrsSidecar Sc, string Path)? Load(string besidesFilePath)
    {
        foreach (var path in CandidatePaths(besidesFilePath))
        {
            if (!File.Exists(path))
            {
                continue;
            }

            FileAccessGuard.Read(path);
            // A file that exists but fails to decode throws here rather than falling back to a
            // later candidate; null is returned only when no candidate exists.
            return (Decode(File.ReadAllBytes(path)), path);
        }
        return null;
    }

    /// <summary>読む先の候補。先頭が現行の命名規約のパス。</summary>
    public static List<string> CandidatePaths(string filePath)
    {
        // A null directory, as for a root path, becomes empty so Combine yields the bare name.
        var dir = Path.GetDirectoryName(filePath) ?? "";
        var nameWithExt = Path.GetFileName(filePath);
        var nameBase = Path.GetFileNameWithoutExtension(filePath);
        // For dir/site.csv the list is dir/site.csv.acrs, dir/site.acrs, dir/site.csv.crs.json,
        // dir/site.crs.json; for an extensionless dir/site the base-name entries would repeat, so
        // only two remain.
        List<string> result = new () { Path.Combine(dir, nameWithExt + Suffix) };

        if (nameBase != nameWithExt)
        {
            result.Add(Path.Combine(dir, nameBase + Suffix));
        }

        result.Add(Path.Combine(dir, nameWithExt + LegacySuffix));

        if (nameBase != nameWithExt)
        {
            result.Add(Path.Combine(dir, nameBase + LegacySuffix));
        }

        return result;
    }

    /// <summary>
    /// Gives the first name CandidatePaths tries, e.g. out.csv becomes out.csv.acrs, so a sidecar
    /// written under it is the one Load finds first.
    /// </summary>
    public static string SidecarFileName(string outputFileName) => outputFileName + Suffix;
}
