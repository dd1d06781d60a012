/*
 * Loads and saves AppSettings as JSON through SmallFile, turning every failure into default
 * settings or a false return rather than a thrown exception. Failure reasons and the path of a
 * kept corrupt file are held in static properties, which the notice members turn into user
 * messages, and SaveStateChanged tells listeners when that state changes.
 */
using System.IO;
using System.Text.Json;
using IxbeVo.Logging;
using SolneRel.Core;

namespace GeoConverterJP.Services;

/// <summary>
/// 設定を settings.json に保存し、読み込む。
/// </summary>
public static class SettingsStore
{
    public static string FilePath =>
        System.IO.Path.Combine(IxbeVo.Desktop.IxbeVoDesktop.AppDataDirectory, "settings.json");

    private static readonly SettingsJsonContext Json = SettingsJsonContext.Default;

    /// <summary>最後に保存に失敗した理由。次の成功でクリアする。</summary>
    public static string? LastSaveError { get; private set; }

    /// <summary>壊れた設定ファイルを退避した先。TakeCorruptKept が 1 度だけ返す。</summary>
    public static string? LastCorruptKept { get; private set; }

    /// <summary>
    /// Reading clears the stored path, so a second call returns null until a later save keeps
    /// another corrupt file.
    /// </summary>
    public static string? TakeCorruptKept()
    {
        var p = LastCorruptKept;
        LastCorruptKept = null;
        return p;
    }

    /// <summary>保存の成否や退避の状態が変わったときに発火する。</summary>
    public static event Action? SaveStateChanged;

    /// <summary>Load がファイルを読めなかったときの理由。</summary>
    public static string? LoadError { get; private set; }

    public static AppSettings Load()
    {
        LoadError = null;
        try
        {
            var json = SmallFile.TryReadText(FilePath, 16 * 1024 * 1024);
            if (json is not null)
            {
                // The unloadable mark is set before parsing and cleared only after a non-null
                // result, so a parse exception or a null document leaves it in place.
                SmallFile.MarkUnloadable(FilePath);
                var settings = JsonSerializer.Deserialize(json, Json.AppSettings);
                if (settings is null)
                {
                    // A JSON document that is just null deserializes to null; the word "null" then
                    // becomes the reason shown by LoadNotice.
                    LoadError = "null";
                    return new AppSettings();
                }
                SmallFile.ClearUnloadable(FilePath);
                return settings;
            }
        }
        catch (Exception e)
        {
            Log.Error($"設定の読み込みに失敗（既定の設定で始めます）: {e.Message}");
            LoadError = SmallFile.Reason(e);
        }
        // When TryReadText returns null, this path leaves LoadError null, so LoadNotice stays
        // silent.
        return new AppSettings();
    }

    /// <summary>保存する。失敗したときは LastSaveError を立てて false を返す。</summary>
    public static bool Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(settings, Json.AppSettings);
            var kept = SmallFile.WriteJson(FilePath, json, 16 * 1024 * 1024, false);
            // On success the event fires only when leaving a failed state or after a corrupt file
            // was kept; two good saves in a row raise nothing.
            var recovered = LastSaveError is not null || kept is not null;
            LastSaveError = null;
            if (kept is not null)
            {
                LastCorruptKept = kept;
                Log.Warn($"設定ファイルが壊れていたので、元のファイルを残してから保存しました: {kept}");
            }
            if (recovered) SaveStateChanged?.Invoke();
            return true;
        }
        catch (Exception e)
        {
            Log.Error($"設定の保存に失敗: {e.Message}");
            LastSaveError = SmallFile.Reason(e);
            SaveStateChanged?.Invoke();
            return false;
        }
    }

    /// <summary>起動時のメッセージ。設定ファイルを読めなかったことを伝える。</summary>
    public static string? LoadNotice
    {
        get
        {
            if (LoadError is { } reason)
            {
                return $"設定ファイルを読めなかったので、既定の設定で始めました（{FilePath}: {reason}）。元のファイルは、次に設定を保存するときに {Path.GetFileName(FilePath)}.corrupt-<日時> として同じフォルダに残します。";
            }
            return null;
        }
    }

    /// <summary>保存失敗の通知。壊れたファイルを退避した事実は 1 度だけ返す。</summary>
    public static string? TakeNotice()
    {
        // A save error wins, and the kept path is not consumed then, so the corrupt-file notice
        // waits for a call after a later successful save.
        if (LastSaveError is { } reason)
        {
            return $"設定を保存できませんでした（{FilePath}: {reason}）。変えた設定はこの起動の間だけ使います。";
        }
        if (TakeCorruptKept() is { } kept)
        {
            return $"設定ファイルが壊れていて読めなかったので、既定の設定で始めました（{FilePath}）。元のファイルは {kept} に残しました。";
        }
        return null;
    }
}
