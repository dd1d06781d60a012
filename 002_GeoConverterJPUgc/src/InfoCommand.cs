/*
 * Reports what this ugc is: its version (also sent as the MCP server version), the edition, the
 * licence state, and the bundled data: one entry a packed section (VersionJson), the older
 * section-to-hash map, and the pos2jgd versions that --pos2jgd and "@" accept. Free and uncounted.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using GeoConverterJP.Services;
using IxbeVo.Converter;
using IxbeVo.Desktop;

namespace GeoConverterJP.Ugc;

/// <summary>ugc info（版・ライセンスの状態・同梱データの版）。</summary>
public static class InfoCommand
{
    /// <summary>版（InformationalVersion、無ければアセンブリの Version）</summary>
    public static string Version =>
        typeof(InfoCommand).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(InfoCommand).Assembly.GetName().Version?.ToString()
        ?? "0.0.0";

    /// <summary>AssemblyMetadata の BuildStamp（ビルド日時 yy.MM.dd.HH）。無ければ空</summary>
    public static string BuildStamp =>
        typeof(InfoCommand).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(m => m.Key == "BuildStamp")?.Value ?? "";

    /// <summary>
    /// Builds one envelope holding version, optional build stamp, edition, licence state and
    /// bundled-data versions, then prints it either as JSON or as text lines; the result is always
    /// Ok, and errors leave as exceptions that Dispatch turns into exit codes.
    /// </summary>
    public static UgcExit Run(UgcArgs a, List<string> rest, LicenseManager license)
    {
        a.Allow("info");
        // Any word after "info" is a usage error, so "ugc info x" exits with the usage code rather
        // than ignoring the extra word.
        if (rest.Count != 0) throw new UsageException("ugc info [--json]");

        // パックが無ければ同梱データの版は空（版とライセンスは出す）
        var versions = PackedDataSource.HasPack ? NationalMax.Versions() : [];
        // Each element is cast to JsonNode? so the JsonArray constructor receives a node array;
        // the same nodes are read back for the text listing below.
        var datasets = new JsonArray(versions.Select(v => (JsonNode?)SpotCommands.VersionJson(v)).ToArray());
        var hashes = new JsonObject();
        // Setting by indexer replaces an existing key, so if two versions share a Section the
        // later one's hash is the one kept.
        foreach (var v in versions) hashes[v.Section] = v.Hash;
        var pos2jgd = new JsonArray(Pos2JgdCatalog.All.Select(v => (JsonNode?)new JsonObject
        {
            // "default" is true for every entry whose Id equals Pos2JgdCatalog.Default.Id, which
            // the text output marks with （既定）.
            ["version"] = v.Id,
            ["name"] = v.Name,
            ["validPeriod"] = v.PeriodText,
            ["default"] = v.Id == Pos2JgdCatalog.Default.Id,
        }).ToArray());

        var env = JsonOut.Envelope("info", UgcExit.Ok);
        env["version"] = Version;
        // BuildStamp is "" when the BuildStamp metadata is missing, so the "build" key is left out
        // instead of being written empty.
        if (BuildStamp.Length > 0) env["build"] = BuildStamp;
        env["edition"] = IxbeVoDesktop.IsFullEdition ? "全変換版" : "限定版";
        env["license"] = new JsonObject
        {
            ["state"] = license.State.ToString(),
            ["label"] = license.StatusLabel,
        };
        env["data"] = new JsonObject
        {
            ["directory"] = IxbeVoDesktop.PackageDataDirectory,
            ["datasets"] = datasets,
            ["versions"] = hashes,
            ["pos2jgdVersions"] = pos2jgd,
        };

        // PrintExpiry gets the finished envelope and is called only in text mode, before the text
        // lines are written.
        if (!a.Json) SpotCommands.PrintExpiry(env);
        if (a.Json) JsonOut.Print(env);
        else
        {
            var w = UgcConsole.Out;
            w.WriteLine("ugc " + Version + (BuildStamp.Length > 0 ? $"（build {BuildStamp}）" : ""));
            // The edition is read back from env, so the JSON and text outputs show the same label.
            w.WriteLine("版: " + env["edition"]);
            w.WriteLine("ライセンス: " + license.StatusLabel);
            // An empty version list, including the case with no pack, prints "なし" with the
            // directory that was searched.
            w.WriteLine("同梱データ: " + (versions.Count == 0 ? "なし（" + IxbeVoDesktop.PackageDataDirectory + "）" : IxbeVoDesktop.PackageDataDirectory));
            // Each dataset line shows id and name, and adds （yearMonth） only when VersionJson
            // produced that key.
            foreach (var d in datasets)
                w.WriteLine($"  {d!["id"]}  {d["name"]}" + (d["yearMonth"] is { } ym ? $"（{ym}）" : ""));
            w.WriteLine("pos2jgd の版: " + string.Join("・", Pos2JgdCatalog.All.Select(
                v => v.Id + (v.Id == Pos2JgdCatalog.Default.Id ? "（既定）" : ""))));
        }
        return UgcExit.Ok;
    }
}
