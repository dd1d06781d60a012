/*
 * Records unhandled exceptions as timestamped entries appended to crash.log in a configured
 * folder, rotating it to crash.log.1 once it passes 1,000,000 bytes. Install sets the folder, app
 * name and version, and hooks AppDomain and task-scheduler events. WatchUi hooks the UI dispatcher
 * and the desktop lifetime, and keeps a shared volatile flag that marks when shutdown has begun.
 * Run wraps the app's start; once that flag is set it logs exceptions and returns 0 instead of
 * rethrowing. Every path goes through Write, which never throws and writes nothing until Install
 * has set a folder.
 */
using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace GeoConverterJP.Services;

/// <summary>
/// 捕まえられなかった例外を設定フォルダの crash.log に書き残す。
/// 終了の処理で出た例外は記録だけして、落とさない。
/// </summary>
public static class CrashLog
{
    /// <summary>
    /// When this variable equals "1", Run throws TestThrowMessage after start returns, which
    /// exercises the shutdown path.
    /// </summary>
    public const string TestThrowOnExitEnv = "UW_TEST_THROW_ON_EXIT";
    public const string TestThrowMessage = "試験用: 終了の処理で投げた例外（UW_TEST_THROW_ON_EXIT=1）";

    /// <summary>
    /// Serializes Install's field updates and Write's rotate-and-append, so concurrent handlers
    /// neither interleave entries nor race on rotation.
    /// </summary>
    private static readonly object Gate = new();
    private static string? _folder;
    private static string _app = "";
    private static string _version = "";
    /// <summary>
    /// Volatile because UI events and Run set it, and exception handlers on any thread read it.
    /// </summary>
    private static volatile bool _shuttingDown;
    /// <summary>
    /// The event hooks are added only on the first Install; later calls just replace folder, app
    /// and version, so no handler is subscribed twice.
    /// </summary>
    private static bool _installed;

    public static bool ShuttingDown => _shuttingDown;

    /// <summary>
    /// Stays null until Install runs, and Write returns early on null.
    /// </summary>
    public static string? FilePath => _folder != null ? Path.Combine(_folder, "crash.log") : null;

    /// <summary>書き込み先とアプリ名・版を決め、AppDomain とタスクの未処理例外を拾う（拾う設定は一度だけ）。</summary>
    public static void Install(string folder, string app, string version)
    {
        lock (Gate)
        {
            _folder = folder;
            _app = app;
            _version = version;
            if (_installed) return;
            _installed = true;
        }
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write(e.IsTerminating ? "AppDomain.UnhandledException（このあと落ちる）" : "AppDomain.UnhandledException",
                  e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("TaskScheduler.UnobservedTaskException", e.Exception);
            // Marks the task exception as observed once it has been logged.
            e.SetObserved();
        };
    }

    /// <summary>画面のスレッドの未処理例外を拾い、終了の始まりを覚える。</summary>
    public static void WatchUi(IClassicDesktopStyleApplicationLifetime desktop)
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Write(_shuttingDown ? "画面のスレッド（終了の処理）" : "画面のスレッド", e.Exception);
            // The exception is marked handled only during shutdown; before that it stays
            // unhandled.
            if (_shuttingDown) e.Handled = true;
        };
        desktop.ShutdownRequested += (_, e) =>
        {
            // If Cancel is already set when this handler runs, the request does not start
            // shutdown.
            if (!e.Cancel) _shuttingDown = true;
        };
        desktop.Exit += (_, _) => _shuttingDown = true;
    }

    /// <summary>画面の起動から終了までを包む。終了の処理で出た例外は記録して 0 を返す。</summary>
    public static int Run(Func<int> start)
    {
        try
        {
            var code = start();
            // Set as soon as start returns, so any later exception, including the test one, counts
            // as shutdown and yields 0.
            _shuttingDown = true;
            if (Environment.GetEnvironmentVariable(TestThrowOnExitEnv) == "1")
                throw new InvalidOperationException(TestThrowMessage);
            return code;
        }
        catch (Exception ex) when (!ex.Message.Contains("XOpenDisplay", StringComparison.Ordinal))
        {
            // Exceptions whose message contains "XOpenDisplay" skip this catch entirely and are
            // neither logged nor converted. Otherwise, an exception thrown while start is still
            // running is logged as a run-time error and rethrown; after the flag is set it is
            // logged and 0 is returned.
            Write(_shuttingDown ? "終了の処理" : "画面の起動・実行中", ex);
            if (_shuttingDown) return 0;
            throw;
        }
    }

    /// <summary>
    /// Logs any exception from action, with where as its location, and swallows it so the caller
    /// carries on.
    /// </summary>
    public static void Guard(string where, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Write(where, ex);
        }
    }

    /// <summary>
    /// Clears only the flag; the folder and the hooks stay as they are.
    /// </summary>
    internal static void ResetForTest() => _shuttingDown = false;

    /// <summary>一件を追記する。1 MB を超えたら crash.log.1 へ回す。書けなくても投げない。</summary>
    public static void Write(string where, Exception? ex)
    {
        try
        {
            var path = FilePath;
            if (path == null) return;
            var sb = new StringBuilder();
            sb.Append("=== ").Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"))
              .Append(' ').Append(_app).Append(' ').Append(_version)
              .Append(" (").Append(RuntimeInformation.OSDescription).Append(' ')
              .Append(RuntimeInformation.ProcessArchitecture).Append(")\n");
            sb.Append("場所: ").Append(where).Append('\n');
            // A null exception writes a placeholder text instead.
            sb.Append(ex?.ToString() ?? "(例外の中身なし)").Append("\n\n");
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var info = new FileInfo(path);
                // Rotation is checked before appending, so the file can exceed the limit by one
                // entry; the overwrite replaces the previous .1, so at most two files are kept.
                if (info.Exists && info.Length > 1_000_000L)
                    File.Move(path, path + ".1", true);
                // UTF8Encoding(false) writes no byte-order mark.
                File.AppendAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
        }
        catch { }
    }
}
