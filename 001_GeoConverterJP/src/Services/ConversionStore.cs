using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolneRel.Core;
using IxbeVo.Logging;
using GeoConverterJP.Formats;

namespace GeoConverterJP.Services;

/// <summary>
/// 座標変換の設定（conversion.json）と変換結果（データフォルダの conversion_yyyyMMdd.json）の読み書き
/// </summary>
public static class ConversionStore
{
    private static readonly ConversionJsonContext Json = new(new JsonSerializerOptions
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    });

    // ------ 設定（conversion.json） ------

    public static ConversionSettings? LoadSettings()
    {
        var path = AppPaths.ConversionSettingsFile();
        try
        {
            // No file text means no settings, and the method returns before any unloadable mark is
            // set.
            var text = SmallFile.TryReadText(path);
            if (text is null) return null;
            // The mark is set before parsing and cleared only after a usable result, so an
            // exception or an empty system list leaves it in place.
            SmallFile.MarkUnloadable(path);
            var settings = JsonSerializer.Deserialize(text, Json.ConversionSettings);
            // null や系のない設定は「設定なし」と同じ扱いにする
            if (settings?.Systems is not { Count: > 0 }) return null;
            SmallFile.ClearUnloadable(path);
            return settings;
        }
        catch (Exception ex)
        {
            Log.Error($"conversion.json の読み込みに失敗: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 既存のファイルが壊れていたら残してから書く（残したファイルのパスを kept に返す）
    /// </summary>
    public static bool SaveSettings(ConversionSettings settings, out string? kept)
    {
        kept = null;
        var path = AppPaths.ConversionSettingsFile();
        try
        {
            var text = JsonSerializer.Serialize(settings, Json.ConversionSettings);
            // A non-null kept still counts as a successful save.
            kept = SmallFile.WriteJson(path, text);
            if (kept is not null)
                Log.Warn("conversion.json が壊れていたので、元のファイルを残してから保存しました: " + kept);
            Log.Info($"座標変換設定を保存: {settings.Systems.Count} 行 → {path}");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"conversion.json の保存に失敗: {ex.Message}");
            return false;
        }
    }

    // ------ 変換結果 ------

    /// <summary>変換日のファイル。変換し直すと同じファイルに追記される</summary>
    public static string ResultFile(DateTime at) =>
        Path.Combine(AppPaths.DataDirectory(at), $"conversion_{at:yyyyMMdd}.json");

    /// <summary>戻り値：保存したファイルのパス（失敗時 null）</summary>
    public static string? AppendResult(SavedConversionData data, DateTime at, out string? kept)
    {
        kept = null;
        var path = ResultFile(at);
        // Starts empty so that a missing file begins a new list.
        var all = new List<SavedConversionData>();
        try
        {
            var text = SmallFile.TryReadText(path);
            if (text is not null)
            {
                SmallFile.MarkUnloadable(path);
                // A file holding JSON null is thrown into the catch and handled like unreadable
                // JSON.
                all = JsonSerializer.Deserialize(text, Json.ListSavedConversionData)
                    ?? throw new JsonException("null");
                SmallFile.ClearUnloadable(path);
            }
        }
        catch (Exception ex)
        {
            // 読めなければ新規に積む
            Log.Warn("既存の変換結果を読めません（元のファイルを残して新規に作ります）: " + ex.Message);
            // Makes the rewritten file hold only the new entry when the old one could not be read.
            all = [];
        }
        // Appending at the end keeps the saved order, so two earlier entries make a total of 3.
        all.Add(data);
        try
        {
            var text = JsonSerializer.Serialize(all, Json.ListSavedConversionData);
            kept = SmallFile.WriteJson(path, text);
            if (kept is not null)
                Log.Warn("既存の変換結果が壊れていたので、元のファイルを残しました: " + kept);
            Log.Info($"変換結果を保存（合計 {all.Count} 件）: {path}");
            return path;
        }
        catch (Exception ex)
        {
            Log.Error($"変換結果の保存に失敗: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// K adds the offset for local times, Z for UTC, and nothing when the kind is unspecified.
    /// </summary>
    public static string Timestamp(DateTime at) =>
        at.ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture);

    /// <summary>
    /// JpAuto gives the same _19 suffix that ToCoordRef parses. A fixed zone 9 gives the raw datum
    /// plus _19x9, and UTM zone 54 gives _UTM54.
    /// </summary>
    public static string RefTag(CoordRef r) => r.Zone.Kind switch
    {
        ZoneKind.Geographic => r.Datum.RawValue(),
        ZoneKind.JpAuto => r.Datum.RawValue() + "_19",
        ZoneKind.Jp => r.Datum.RawValue() + $"_19x{r.Zone.Number}",
        ZoneKind.UtmAuto => r.Datum.RawValue() + "_UTM",
        ZoneKind.Utm => r.Datum.RawValue() + $"_UTM{r.Zone.Number}",
        _ => r.Datum.RawValue(),
    };
}
