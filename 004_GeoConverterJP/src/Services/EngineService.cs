/*
 * Opens the correction and geoid databases and gathers the names of those that fail instead of
 * throwing. It also exposes a task that completes after the first Initialize call, whether or not
 * that call succeeded. Reinitialize repeats the openings without touching that task.
 */
using System.Threading.Tasks;
using IxbeVo.Converter;
using IxbeVo.Desktop;
using IxbeVo.Logging;

namespace GeoConverterJP.Services;

/// <summary>エンジンのデータベースを例外を投げずに初期化する（旧 app.js の
/// initializeDatabases）。開けなかった系の名前はまとめて返す。</summary>
public static class EngineService
{
    /// <summary>初期化の完了を知らせる。</summary>
    private static readonly TaskCompletionSource _ready = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// True once Initialize has finished; Reinitialize alone never sets it.
    /// </summary>
    public static bool IsReady => _ready.Task.IsCompleted;

    /// <summary>エンジン初期化の完了を待つ Task。</summary>
    public static Task Ready => _ready.Task;

    public static IReadOnlyList<string> Initialize()
    {
        try { return InitializeCore(); }
        finally { _ready.TrySetResult(); }  // 失敗しても完了扱いにする
    }

    /// <summary>データベースを開き直す。</summary>
    public static IReadOnlyList<string> Reinitialize() => InitializeCore();

    private static IReadOnlyList<string> InitializeCore()
    {
        // The POS2JGD catalog gets its date source before any database is opened.
        Pos2JgdCatalog.TodayProvider = NationalMax.Today;
        var failed = new List<string>();
        void Try(string name, Func<bool> init)
        {
            // A false return and an exception both record the name, and exceptions are also
            // logged, so one failing database does not stop the ones after it.
            try { if (!init()) failed.Add(name); }
            catch (Exception e) { Log.Error($"初期化に失敗: {name}: {e.Message}"); failed.Add(name); }
        }
        Try("TKY2JGD", TokyoJGDCorrection.InitializeDatabase);
        // PatchJGD 系は POS2JGD より先に開く。
        Try("PatchJGD（JGD2011）", JGD2011Correction.InitializeDatabase);
        Try("PatchJGD（JGD2024）", JGD2024BCorrection.InitializeDatabase);
        Try("POS2JGD", JGD2024DCorrection.InitializeDatabase);
        // SemiDyna の jgd2024c/bc は自前の SemiDyna データベースで換算する。
        if (IxbeVoDesktop.Capabilities.SemiDyna)
            Try("SemiDyna", JGD2024CCorrection.InitializeDatabase);
        // Geoid databases are opened only in builds that include geoid data, so otherwise no geoid
        // name can appear in the returned list.
        if (IxbeVoDesktop.Capabilities.Geoid)
        {
            Try("ジオイド2024", GeoidCorrection.InitializeGeoid2024Database);
            Try("ジオイド2011", GeoidCorrection.InitializeGeoid2011Database);
        }
        return failed;
    }
}
