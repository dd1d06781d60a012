/*
 * Builds the sample data pack from the plain-text values in values/*.txt, with the project's own
 * PackWriter and the key that DbKeyMaterial gives (PartA XOR PartB, as DbProtection does). The pack
 * goes to 005_IxbeVo/Data/<pack id>, other pack files there are removed, and the FullName and
 * FullSha256 lines of PackedManifest.cs are set to the new pack. Run from the repository root:
 *   dotnet run --project tools/PackBuilder
 * The values are samples, not the survey authority's parameters (see values/*.txt).
 *
 * Text format (one file per section): '#' comments; "section <name> mesh <col>..." or
 * "section <name> grid"; "tag <key> <value>"; "year <n>" starts a year layer (a mesh without one
 * has the single layer 0); data lines "<mesh code> <value>..." (mesh, arc-seconds and metres) or
 * "<row> <col> <value>" (grid, metres). For sections with year layers the builder adds the
 * event_max tag (largest horizontal shift of each layer), as QuakeLookup.Max reads it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using GeoConverterJP.Services;
using IxbeVo.Desktop;
using IxbeVo.PackedData;

const string Created = "2026-12-15";
var inv = CultureInfo.InvariantCulture;
var root = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
var valuesDir = Path.Combine(root, "tools", "PackBuilder", "values");
var dataDir = Path.Combine(root, "005_IxbeVo", "Data");
var manifest = Path.Combine(root, "005_IxbeVo", "src", "Desktop", "PackedManifest.cs");

var sections = new List<PackSectionInput>();
foreach (var file in Directory.GetFiles(valuesDir, "*.txt").OrderBy(f => f, StringComparer.Ordinal))
{
    sections.Add(ReadSection(file));
}

var key = new byte[DbKeyMaterial.PartA.Length];
for (var i = 0; i < key.Length; i++) key[i] = (byte)(DbKeyMaterial.PartA[i] ^ DbKeyMaterial.PartB[i]);
var (bytes, packId, _) = PackWriter.Build(key, PackFormat.EditionFull, Created, sections);
var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));

Directory.CreateDirectory(dataDir);
foreach (var old in Directory.GetFiles(dataDir).Where(f => PackFormat.IsPackIdShape(Path.GetFileName(f))))
{
    File.Delete(old);
}
File.WriteAllBytes(Path.Combine(dataDir, packId), bytes);
var text = File.ReadAllText(manifest);
text = Regex.Replace(text, "(FullName = \")[0-9a-f]*(\")", "${1}" + packId + "${2}");
text = Regex.Replace(text, "(FullSha256 = \")[0-9a-f]*(\")", "${1}" + sha + "${2}");
File.WriteAllText(manifest, text);
Console.WriteLine($"{sections.Count} sections, {bytes.Length} bytes → 005_IxbeVo/Data/{packId}");
Console.WriteLine($"FullName = {packId}, FullSha256 = {sha}");
return 0;

PackSectionInput ReadSection(string file)
{
    string name = "";
    var kind = PackedKind.Mesh;
    var columns = new List<string>();
    var tags = new List<KeyValuePair<string, string>>();
    var layers = new List<(int YearNo, SortedDictionary<int, double[]> Rows)>();
    var grid = new Dictionary<(int Row, int Col), double>();
    foreach (var raw in File.ReadLines(file))
    {
        var line = raw.Trim();
        if (line.Length == 0 || line.StartsWith('#')) continue;
        var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (f[0])
        {
            case "section":
                name = f[1];
                kind = f[2] == "grid" ? PackedKind.Grid : PackedKind.Mesh;
                columns.AddRange(f.Skip(3));
                break;
            case "tag":
                var kv = line["tag ".Length..];
                // 札の名には空白を含むもの（"creation date"）があるので、値は最後の語の並びから取る。
                var cut = kv.StartsWith("creation date ", StringComparison.Ordinal) ? "creation date".Length : kv.IndexOf(' ');
                tags.Add(new(kv[..cut], kv[(cut + 1)..]));
                break;
            case "year":
                layers.Add((int.Parse(f[1], inv), new SortedDictionary<int, double[]>()));
                break;
            default:
                if (kind == PackedKind.Grid)
                {
                    grid[(int.Parse(f[0], inv), int.Parse(f[1], inv))] = double.Parse(f[2], inv);
                }
                else
                {
                    if (layers.Count == 0) layers.Add((0, new SortedDictionary<int, double[]>()));
                    layers[^1].Rows[int.Parse(f[0], inv)] = f.Skip(1).Select(v => double.Parse(v, inv)).ToArray();
                }
                break;
        }
    }
    // データの版は値のファイルの SHA-256 の先頭 16 桁（値を変えれば版もパック ID も変わる）。
    var version = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)))[..16];
    if (kind == PackedKind.Grid)
    {
        int r0 = grid.Keys.Min(k => k.Row), r1 = grid.Keys.Max(k => k.Row);
        int c0 = grid.Keys.Min(k => k.Col), c1 = grid.Keys.Max(k => k.Col);
        var values = new int[(r1 - r0 + 1) * (c1 - c0 + 1)];
        Array.Fill(values, PackedFormat.GridMissing);
        foreach (var ((r, c), v) in grid)
        {
            values[(r - r0) * (c1 - c0 + 1) + (c - c0)] = (int)Math.Round(v * PackedFormat.GridScale);
        }
        var g = PackWriter.GridBody(r0, r1, c0, c1, values);
        return new PackSectionInput
        {
            Name = name, DataVersion = version, Kind = PackedKind.Grid, Columns = ["geoid"], ColumnCount = 1,
            Scale = PackedFormat.GridScale, Layers = 0, Records = g.Records, Body = g.Body, Tags = tags,
        };
    }
    var input = layers.Select(l => (l.YearNo, l.Rows.Keys.ToArray(),
        Enumerable.Range(0, columns.Count)
            .Select(c => l.Rows.Values.Select(v => (int)Math.Round(v[c] * PackedFormat.MeshScale)).ToArray()).ToArray())).ToList();
    var m = PackWriter.MeshBody(columns.Count, input);
    if (layers.Count > 1) tags.Add(new("event_max", EventMax(layers)));
    return new PackSectionInput
    {
        Name = name, DataVersion = version, Kind = PackedKind.Mesh, Columns = columns, ColumnCount = columns.Count,
        Scale = PackedFormat.MeshScale, Layers = layers.Count, Records = m.Records, Body = m.Body, Tags = tags,
    };
}

// 各層の格子点（3 次メッシュの南西の角）の中で水平の補正量（メートル）が最大の点。
string EventMax(List<(int YearNo, SortedDictionary<int, double[]> Rows)> layers)
{
    var list = new List<object>();
    foreach (var (yearNo, rows) in layers)
    {
        var best = rows.Select(kv =>
        {
            var (lat, lon) = NationalMax.MeshSouthWest(kv.Key);
            var (n, e) = QuakeLookup.Meters(lat, kv.Value[0], kv.Value[1]);
            return (Code: kv.Key, lat, lon, n, e, h: Math.Sqrt(n * n + e * e));
        }).MaxBy(x => x.h);
        list.Add(new
        {
            yearNo, mesh = best.Code.ToString("D8", inv), lat = Math.Round(best.lat, 4), lon = Math.Round(best.lon, 4),
            north = Math.Round(best.n, 4), east = Math.Round(best.e, 4), horizontal = Math.Round(best.h, 4), points = rows.Count,
        });
    }
    return JsonSerializer.Serialize(list);
}
