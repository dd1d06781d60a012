/*
 * Builds summaries of the bundled correction and geoid tables for display. Version turns each
 * packed section into a DataVersion by matching its name prefix, and Versions, VersionOf, Short
 * and ExpiryWarning read those records. Current and Geoid scan whole tables once and cache the
 * result, so later calls cost nothing. Current is cached per key, and Geoid through a Lazy. Both
 * open data only after EngineService.Initialize. MeshSouthWest and GridIndexToLatLon turn table
 * keys back into degrees for the reported points.
 */
using System.Globalization;
using IxbeVo.Converter;
using IxbeVo.Desktop;
using IxbeVo.PackedData;

namespace GeoConverterJP.Services;

public static class NationalMax
{

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Keyed by "jgd2024c" or "jgd2024d@&lt;section&gt;", so each bundled POS2JGD version gets its
    /// own entry. It is read and written only under a lock on itself. A null result is cached too,
    /// so a missing table is not reopened on every call.
    /// </summary>
    private static readonly Dictionary<string, CurrentMax> CurrentCache = [];
    /// <summary>
    /// The first call to Geoid runs ComputeGeoid, and every later call returns that same result,
    /// including null.
    /// </summary>
    private static readonly Lazy<GeoidDiffMax?> GeoidCache = new(ComputeGeoid);

    /// <summary>同梱の最大表の前提を示す一文（画面にも出す）。</summary>
    public const string CurrentNote =
        "補正パラメータの格子点（3 次メッシュの南西の角）の中での最大です。同梱データの格子点を調べた値です（補間はしていません）。";

    public const string GeoidNote =
        "両方のジオイド・モデルに値のある格子点（緯度 1 分・経度 1.5 分）で、同じ緯度経度の値の差（2024 − 2011）を比べた最大・最小です。" +
        "格子点の値そのもの（補間なし）なので、その地点を ugc_geoid で引いた値（補間）とは数 mm 違うことがあります。";

    /// <summary>変換結果に添える注記（陸のメッシュの外＝海上・補正パラメータの範囲の端 のとき）。</summary>
    public const string OffLandNote =
        "この地点は陸のメッシュ（TKY2JGD の 3 次メッシュ）の外（海上など）で、補正パラメータの範囲の端です。値は誤りではありませんが、近くの陸の点と同じ大きさになることがあります";

    /// <summary>同梱される全版。</summary>
    public static List<DataVersion> Versions() =>
        [.. PackedDataSource.ReadDirectory().Sections.Select(Version)];

    /// <summary><paramref name="id"/> の版（無ければ <c>null</c>）。</summary>
    public static DataVersion? VersionOf(string id, string? pos2jgdVersion = null)
    {
        // Any exception while resolving the POS2JGD version or reading the directory gives null
        // instead of an error.
        try
        {
            // Every pos2jgd_ section maps to id jgd2024d, so an id match alone could pick the
            // wrong bundled version. The exact section name for the requested version is compared
            // instead.
            if (id == "jgd2024d")
            {
                var section = Pos2JgdSection(pos2jgdVersion);
                return Versions().FirstOrDefault(v =>
                    v.Section.Equals(section, StringComparison.OrdinalIgnoreCase));
            }
            return Versions().FirstOrDefault(v => v.Id == id);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>指定バージョンが同梱する pos2jgd セクション名（既定＝最新）。</summary>
    public static string Pos2JgdSection(string? pos2jgdVersion) =>
        Path.GetFileNameWithoutExtension(Pos2JgdCatalog.Require(pos2jgdVersion).DbFileName);

    /// <summary>版のセクション名から pos2jgd の版 ID へ。今期座標（jgd2024d）以外は <c>null</c>。</summary>
    public static string? Pos2JgdIdOf(DataVersion v) =>
        v.Id == "jgd2024d" ? Pos2JgdCatalog.Normalize(v.Section) : null;

    /// <summary>
    /// Chooses id, name, label and period from the section-name prefix, then adds the common tags.
    /// Unknown sections fall back to their own name as id and label.
    /// </summary>
    public static DataVersion Version(PackSection s)
    {
        var section = s.Name;
        var details = new Dictionary<string, string>();
        // Copies a tag into details only when it is non-empty, so absent tags leave no key.
        void Add(string key, string tag)
        {
            var v = s.Tag(tag);
            if (v is { Length: > 0 }) { details[key] = v; }
        }
        string id, name, label;
        string? period = null;
        if (section.StartsWith("pos2jgd_", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "pos2jgd_202501_x" gives stamp "202501", label "pos2jgd 202501（x）" and
            // period "2025-01". A name without '_' gives an empty stamp and a null period.
            var part = section.Split('_');
            var stamp = part.Length > 1 ? part[1] : "";
            id = "jgd2024d";
            name = "定常時地殻変動補正パラメータ（POS2JGD・jgd2024d）";
            label = "pos2jgd " + stamp + (part.Length > 2 ? "（" + part[2] + "）" : "");
            period = YearMonth(stamp);
            Add("parameterVersion", "version_of_parameter");
            Add("epoch", "epoch");
            Add("releaseDate", "release_date");
            Add("validFrom", "applicable_period_start");
            Add("validTo", "applicable_period_end");
            Add("positioningDatum", "positioning_datum");
            // A catalog entry for the stamp overwrites the tag-derived version and dates, so the
            // catalog wins over the packed tags.
            var v = Pos2JgdCatalog.Find(stamp);
            if (v is not null)
            {
                details["parameterVersion"] = v.ParameterVersion;
                details["releaseDate"] = v.ReleaseDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                details["validFrom"] = v.ValidFrom.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                details["validTo"] = v.ValidTo.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            }
        }
        else if (section.StartsWith("SemiDyna", StringComparison.OrdinalIgnoreCase))
        {
            // "SemiDyna2024" gives year "2024" and period "2024". Any suffix that is not four
            // characters leaves period null, so it can fall back to updated_date below.
            var year = section["SemiDyna".Length..];
            id = "jgd2024c";
            name = "セミ・ダイナミック補正パラメータ（jgd2024c）";
            label = "SemiDyna" + year + (year.Length == 4 ? "（" + year + " 年度）" : "");
            period = year.Length == 4 ? year : null;
        }
        else if (section.StartsWith("gsigeo2011", StringComparison.OrdinalIgnoreCase))
        {
            // Takes the text after "_ver" and turns '_' into '.'. For example, "..._ver2_1" gives
            // label suffix " Ver.2.1".
            var v = section.Contains("_ver", StringComparison.OrdinalIgnoreCase)
                ? section[(section.IndexOf("_ver", StringComparison.OrdinalIgnoreCase) + 4)..].Replace('_', '.')
                : "";
            id = "geoid2011";
            name = "ジオイド・モデル（日本のジオイド2011）";
            label = "日本のジオイド2011" + (v.Length > 0 ? " Ver." + v : "");
        }
        else if (section.StartsWith("JPGEO", StringComparison.OrdinalIgnoreCase))
        {
            id = "geoid2024";
            name = "ジオイド・モデル（ジオイド2024日本とその周辺）";
            label = "ジオイド2024日本とその周辺（" + section + "）";
            Add("creationDate", "creation date");
        }
        else if (section.Equals("jgdMerge2011", StringComparison.OrdinalIgnoreCase))
        {
            id = "jgd2011";
            name = "地震時地殻変動補正パラメータ（PatchJGD・JGD2011 の地震 8 件）";
            label = "PatchJGD（JGD2011）";
        }
        else if (section.Equals("jgdMerge2024", StringComparison.OrdinalIgnoreCase))
        {
            id = "jgd2024b";
            name = "地震時地殻変動補正パラメータ（JGD2024 以後の地震・jgd2024b）";
            label = "PatchJGD（JGD2024 以後）";
        }
        else if (section.Equals("TKY2JGD", StringComparison.OrdinalIgnoreCase))
        {
            id = "tky2jgd";
            name = "日本測地系→世界測地系の変換パラメータ（TKY2JGD）";
            label = "TKY2JGD";
        }
        else
        {
            id = section;
            name = s.Tag("description") ?? section;
            label = section;
        }
        var updated = s.Tag("updated_date");
        // Needs at least seven characters. details keeps up to the first ten, so "2024-05-01T..."
        // becomes "2024-05-01".
        if (updated is { Length: >= 7 }) { details["updated"] = updated[..Math.Min(10, updated.Length)]; }
        // The first seven characters, such as "2024-05", become the period only when no branch
        // above set one.
        period ??= updated is { Length: >= 7 } ? updated[..7] : null;
        var src = s.Tag("source_file");
        if (src is { Length: > 0 }) { details["sourceFile"] = src; }
        var yn5 = s.Tag("year_no_5_source");
        // Keeps only the text before the first '|', trimmed.
        if (yn5 is { Length: > 0 }) { details["latestEventSource"] = yn5.Split('|')[0].Trim(); }
        return new DataVersion(section, id, name, label, period, details, s.DataVersion);
    }

    /// <summary>
    /// "202501..." gives "2025-01". Fewer than six leading characters, or any non-digit among them,
    /// gives null.
    /// </summary>
    private static string? YearMonth(string stamp) =>
        stamp.Length >= 6 && stamp[..6].All(char.IsAsciiDigit)
            ? stamp[..4] + "-" + stamp.Substring(4, 2)
            : null;

    /// <summary>画面に出す短い版記述（名称＋版）。</summary>
    public static string Short(DataVersion v)
    {
        // Adds the parameter version and the validity range only when those details exist. Other
        // versions show just their name.
        var text = v.Name;
        if (v.Details.TryGetValue("parameterVersion", out var pv)) { text += "・" + pv; }
        if (v.Details.TryGetValue("validFrom", out var from) && v.Details.TryGetValue("validTo", out var to))
        {
            text += "・適用 " + Date(from) + "〜" + Date(to);
        }
        return text;
    }

    /// <summary>最新の POS2JGD（または POS2JGD 以外の版）の適用期間が過ぎているとき、画面に出す警告。該当しなければ <c>null</c>。</summary>
    public static string? ExpiryWarning(DataVersion v)
    {
        // For POS2JGD, only the catalog's latest version can warn, and older bundled versions
        // return null. Non-POS2JGD versions get a null id and go on to the date check.
        var id = Pos2JgdIdOf(v);
        if (id is not null && id != Pos2JgdCatalog.Latest.Id) { return null; }
        // Warns only for an eight-digit validTo. A missing or malformed date gives no warning.
        if (!v.Details.TryGetValue("validTo", out var to) || to.Length != 8 || !to.All(char.IsAsciiDigit)) { return null; }
        var end = new DateOnly(int.Parse(to[..4]), int.Parse(to[4..6]), int.Parse(to[6..]));
        // The end date itself is still valid, so the warning starts on the following day in Japan
        // time.
        if (Today() <= end) { return null; }
        return $"同梱の {v.Name} の適用期間は {Date(to)} までです。" +
               "期間を過ぎたデータで計算しています（今期座標の値が実際とずれることがあります）。" +
               "国土地理院が公開する次の版に入れ替えた UwGCnv を使ってください";
    }

    /// <summary>日本時間の今日。</summary>
    public static DateOnly Today() => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(9));

    /// <summary>
    /// "20250131" becomes "2025-01-31". Any other input is returned unchanged.
    /// </summary>
    public static string Date(string yyyymmdd) =>
        yyyymmdd.Length == 8 && yyyymmdd.All(char.IsAsciiDigit)
            ? $"{yyyymmdd[..4]}-{yyyymmdd.Substring(4, 2)}-{yyyymmdd[6..]}"
            : yyyymmdd;

    /// <summary>同梱の今期補正（<paramref name="id"/> ＝ jgd2024c・jgd2024d）の格子点の最大。
    /// 版ごとに一度だけ計算して持つ。</summary>
    public static CurrentMax? Current(string id, string? pos2jgdVersion = null)
    {
        var cacheKey = id == "jgd2024d" ? id + "@" + Pos2JgdSection(pos2jgdVersion) : id;
        // The computation runs inside the lock, so concurrent callers wait for the one scan
        // instead of repeating it. An ArgumentException from ComputeCurrent leaves nothing cached.
        lock (CurrentCache)
        {
            if (CurrentCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }
            var fresh = ComputeCurrent(id, pos2jgdVersion);
            CurrentCache[cacheKey] = fresh;
            return fresh;
        }
    }

    /// <summary><paramref name="id"/> が今期座標の補正（jgd2024c・jgd2024d）なら true。</summary>
    public static bool IsCurrentId(string id) => id is "jgd2024c" or "jgd2024d";

    private static CurrentMax? ComputeCurrent(string id, string? pos2jgdVersion)
    {
        string match, label;
        switch (id)
        {
            case "jgd2024c": (match, label) = ("SemiDyna", "セミ・ダイナミック補正（JGD2011→JGD2024・毎年更新）"); break;
            case "jgd2024d": (match, label) = (Pos2JgdSection(pos2jgdVersion), "定常時地殻変動補正（POS2JGD・2 か月ごと更新）"); break;
            default: throw new ArgumentException("今期座標の補正は jgd2024c・jgd2024d です", nameof(id));
        }
        // The engine must be initialised before any packed table is opened.
        EngineService.Initialize();
        var opened = PackedDataSource.OpenTable(match);
        // Returns null when no table matches or the table has no mesh part.
        if (opened is not (var section, var mesh, _) || mesh is null) { return null; }

        // 水平は東・北の補正をメートルに直した大きさ、垂直（3 列目・無ければ 0）は絶対値の最大を別に取る
        int maxCode = -1, count = 0;
        // Both maxima start at -1, so the first cell (magnitude ≥ 0) always sets the result. Ties
        // keep the earlier cell because the comparisons are strict.
        double max = -1, maxE = 0, maxN = 0, maxVertical = 0;
        double vMax = -1, vUp = 0; int vCode = -1;
        foreach (var layer in mesh.Layers)
        {
            for (int i = 0; i < layer.Count; i++)
            {
                count++;
                var (lat, lon) = MeshSouthWest(layer.Codes[i]);
                var east = mesh.ToReal(layer.Columns[0][i]);
                var north = mesh.ToReal(layer.Columns[1][i]);
                var vertical = mesh.ColumnCount >= 3 ? mesh.ToReal(layer.Columns[2][i]) : 0.0;
                var (dn, de) = QuakeLookup.Meters(lat, east, north);
                var m = Math.Sqrt(de * de + dn * dn);
                // maxVertical is the vertical value at the cell with the largest horizontal shift,
                // not the vertical maximum.
                if (m > max) { max = m; maxCode = layer.Codes[i]; maxE = de; maxN = dn; maxVertical = vertical; }
                // vMax compares absolute values, while vUp keeps the signed value of that cell.
                if (Math.Abs(vertical) > vMax) { vMax = Math.Abs(vertical); vCode = layer.Codes[i]; vUp = vertical; }
            }
        }
        // maxCode stays -1 only when every layer was empty.
        if (maxCode < 0) { return null; }
        var (lat0, lon0) = MeshSouthWest(maxCode);
        var (lat2, lon2) = MeshSouthWest(vCode);
        // Codes are zero-padded to eight digits, and coordinates and metres are rounded to four
        // decimals. count is the number of cells across all layers.
        return new CurrentMax(id, label, Version(section),
            maxCode.ToString("D8", Inv), Math.Round(lat0, 4), Math.Round(lon0, 4),
            Math.Round(maxE, 4), Math.Round(maxN, 4), Math.Round(max, 4), Math.Round(maxVertical, 4),
            vCode.ToString("D8", Inv), Math.Round(lat2, 4), Math.Round(lon2, 4),
            Math.Round(vUp, 4), count);
    }

    /// <summary>3 次メッシュの番号 → 南西の角の緯度経度（度）。</summary>
    public static (double Lat, double Lon) MeshSouthWest(int code)
    {
        // Example: 53394611 gives uu 53, vv 39, p 4, q 6, r 1, s 1. The latitude is 53/1.5 + 4/12
        // + 1/120 = 35.675, and the longitude is 139 + 6/8 + 1/80 = 139.7625.
        var uu = code / 100_0000; var vv = (code / 1_0000) % 100;
        int p = (code / 1000) % 10, q = (code / 100) % 10, r = (code / 10) % 10, s = code % 10;
        var lat = uu / 1.5 + p / 12.0 + r / 120.0;
        var lon = vv + 100.0 + q / 8.0 + s / 80.0;
        return (lat, lon);
    }

    /// <summary>点が陸のメッシュ（TKY2JGD に在る 3 次メッシュ）の中なら true、外（海上・補正範囲の端）なら false。
    /// 点を囲む 4 つのメッシュのどれかが在れば陸とみなす。
    /// メッシュのデータが読めない／途中で例外なら陸のメッシュ扱いにする。</summary>
    public static bool OnLand(double lat, double lon)
    {
        try
        {
            EngineService.Initialize();
            // With no provider, or a result that is not mesh data, the point counts as land and no
            // off-land note is shown.
            if (IxbeVo.IxbeVoContext.CorrectionDataProvider?.Invoke("TKY2JGD.db") is not IxbeVo.IMeshCorrectionData td)
            {
                return true;
            }
            // Checks the point's own mesh and its three neighbours, so points near a mesh edge
            // still count as land.
            var codes = MeshCodeUtility.GetAdjacentMeshCodes(MeshCodeUtility.LatLonToMeshCode(lat, lon));
            foreach (var code in new[] { codes.Item1, codes.Item2, codes.Item3, codes.Item4 })
            {
                if (td.TryGet(code, default, out _, out _, out _))
                {
                    return true;
                }
            }
            return false;
        }
        catch (Exception)
        {
            // Any failure counts as land. false therefore means the data was read and all four
            // meshes were absent.
            return true;
        }
    }

    /// <summary>両方のモデルに値のある格子点で、ジオイド高の差（2024 − 2011）
    /// の最大・最小（メートル・度）。一度だけ計算して持つ。</summary>
    public static GeoidDiffMax? Geoid() => GeoidCache.Value;

    private static GeoidDiffMax? ComputeGeoid()
    {
        EngineService.Initialize();
        // Either model missing gives null, and that null is held by the Lazy for the rest of the
        // run.
        if (PackedDataSource.OpenTable("gsigeo2011") is not (var sect2011, _, var grid2011) || grid2011 is null)
        {
            return null;
        }
        if (PackedDataSource.OpenTable("JPGEO2024") is not (var sect2024, _, var grid2024) || grid2024 is null)
        {
            return null;
        }
        // The infinities make the first matched point set both the maximum and the minimum.
        int matched = 0; double maxDiff = double.NegativeInfinity, minDiff = double.PositiveInfinity;
        (int Row, int Col, double G2011, double G2024) maxAt = default, minAt = default;
        int n1 = 0, n2 = 0;
        for (int r = grid2011.RowMin; r <= grid2011.RowMax; r++)
        {
            for (int c = grid2011.ColMin; c <= grid2011.ColMax; c++)
            {
                if (!grid2011.TryGet(r, c, out n1)) { continue; }
                // The 2024 grid is indexed 300 rows further than the 2011 grid, so row r + 300 is
                // compared as the same position as 2011 row r.
                if (!grid2024.TryGet(r + 300, c, out n2)) { continue; }
                var g1 = grid2011.ToReal(n1);
                var g2 = grid2024.ToReal(n2);
                // A point counts only when both values pass the validity check. Other points add
                // nothing to matched.
                if (!GeoidCorrection.IsValidGeoid(g1) || !GeoidCorrection.IsValidGeoid(g2)) { continue; }
                matched++;
                // A positive diff means the 2024 geoid height is higher than the 2011 one at that
                // point.
                var diff = g2 - g1;
                if (diff > maxDiff) { maxDiff = diff; maxAt = (r, c, g1, g2); }
                if (diff < minDiff) { minDiff = diff; minAt = (r, c, g1, g2); }
            }
        }
        if (matched == 0)
        {
            return null;
        }
        // Rows are one arc-minute and columns 1.5 arc-minutes from 20°N and 120°E. For example,
        // row 900, column 800 gives 35.0, 140.0.
        var (maxLat, maxLon) = GridIndexToLatLon(maxAt.Row, maxAt.Col);
        var (minLat, minLon) = GridIndexToLatLon(minAt.Row, minAt.Col);
        return new GeoidDiffMax(
            Math.Round(maxLat, 6), Math.Round(maxLon, 6), Math.Round(maxDiff, 4),
            Math.Round(maxAt.G2011, 4), Math.Round(maxAt.G2024, 4),
            Math.Round(minLat, 6), Math.Round(minLon, 6), Math.Round(minDiff, 4),
            Math.Round(minAt.G2011, 4), Math.Round(minAt.G2024, 4),
            matched, Version(sect2011), Version(sect2024));
    }

    /// <summary>日本のジオイド2011 の格子の行・列 → 緯度経度（度）。</summary>
    internal static (double Lat, double Lon) GridIndexToLatLon(int row, int col) =>
        (Math.Round(20.0 + row / 60.0, 6), Math.Round(120.0 + col / 40.0, 6));
}
