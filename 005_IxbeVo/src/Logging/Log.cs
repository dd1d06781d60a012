/*
 * Static logging hub shared across the apps. Each call is filtered by one global level and then
 * sent to an optional host ILogger, to the console with a short tag, and to a per-application log
 * file named by date. Initialize must run first: it fixes the application name, picks the file
 * from the local date, deletes that application's files older than 30 days and writes a header.
 * Until then, file output is silently skipped. All file appends go through one shared lock. The
 * helper methods list, read and delete files that match the application's name pattern, but never
 * the active file.
 */
using Microsoft.Extensions.Logging;

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using IxbeVo.Desktop;

namespace IxbeVo.Logging;

/// <summary>
/// IxbeVo ログサービス
/// 全アプリ共通のログ出力機能（staticメソッドで統一）
/// ファイルログ機能付き
/// </summary>
public static class Log
{
    /// <summary>
    /// Null until Initialize receives a factory; in that case Write simply skips the host logger.
    /// </summary>
    private static ILogger? _logger;
    /// <summary>
    /// Defaults to Information, so Trace and Debug calls are dropped until SetLogLevel lowers it.
    /// </summary>
    private static LogLevel _currentLogLevel = LogLevel.Information;
    /// <summary>
    /// Prefix of the log file names, also used by GetLogFiles to find this application's files.
    /// </summary>
    private static string _aplName = "IxbeVo";
    /// <summary>
    /// Serializes appends within this process so that concurrent log lines do not interleave.
    /// </summary>
    private static readonly object _fileLock = new();
    /// <summary>
    /// Starts as true, but nothing is written until InitializeFileLogging sets _currentLogFile.
    /// </summary>
    private static bool _fileLoggingEnabled = true;

    // ログファイル出力先の置き換え（テスト用）。
    // null なら AppDataDirectory 配下の Logs に出力する。
    public static string? LogDirectoryOverride { get; set; }
    
    // ログファイル関連フィールド
    private static string? _logDirectory;
    /// <summary>
    /// Set once at Initialize, so a process that runs past midnight keeps writing to the same dated
    /// file.
    /// </summary>
    private static string? _currentLogFile;

    /// <summary>
    /// 親アプリにメッセージダイアログの表示を依頼するイベント（title, message）。
    /// 未登録（テスト等）ではダイアログは出ない。
    /// </summary>
    public static event Action<string, string>? MessageRequested;

    /// <summary>親アプリにメッセージダイアログの表示を依頼する。</summary>
    public static void ShowMessageDialog(string message, string title = "メッセージ")
    {
        // Reading the event into a local first means a handler removed on another thread between
        // the check and the call cannot cause a null invocation.
        var handler = MessageRequested;
        if (handler is null)
        {
            // With no subscriber the message is logged instead, under the DIALOG tag and
            // regardless of the level filter.
            System.Console.WriteLine($"[Dialog Skipped] {title}: {message}");
            WriteToFile("DIALOG", $"{title}: {message}");
            return;
        }

        try
        {
            // Handler exceptions are caught and written only to the console, so a failing dialog
            // never reaches the caller.
            handler(title, message);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"ダイアログ表示エラー: {ex.Message}");
        }
    }
    
    /// <summary>
    /// ログシステム初期化（ログインフラ設定後に必ずコール）
    /// </summary>
    /// <param name="loggerFactory">ログインフラ設定のILoggerFactory</param>
    /// <param name="aplName">アプリケーション名</param>
    public static void Initialize(ILoggerFactory? loggerFactory, string aplName)
    {
        // ILogger を使って出力。ログファイルは aplName_<日付>.log

        _logger = loggerFactory?.CreateLogger(aplName);
        // A blank name falls back to IxbeVo for file naming, but the ILogger above was already
        // created with the name exactly as given.
        _aplName = string.IsNullOrWhiteSpace(aplName) ? "IxbeVo" : aplName;

        // File logging has to be ready before the two messages below so they reach the file; the
        // Debug one is dropped under the default Information level unless the level was lowered
        // earlier.
        InitializeFileLogging(_aplName);
        Debug($"LogService初期化完了 - LogLevel: {_currentLogLevel}");
        Info($"ログファイル: {_currentLogFile}");
    }
    
    /// <summary>
    /// ファイルログの初期化（起動時に呼ばれる）
    /// </summary>
    private static void InitializeFileLogging(string aplName)
    {
        try
        {
            // LogDirectoryOverride replaces the whole directory, not just its parent folder.
            _logDirectory = LogDirectoryOverride ?? Path.Combine(IxbeVoDesktop.AppDataDirectory, "Logs");
            
            Directory.CreateDirectory(_logDirectory);
            
            // Uses the local date, so an application named Survey writes to Survey_yyyy-MM-dd.log
            // according to the machine's time zone.
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            _currentLogFile = Path.Combine(_logDirectory, $"{aplName}_{today}.log");
            
            CleanupOldLogFiles(aplName);
            WriteLogHeader(aplName);
            
            _fileLoggingEnabled = true;
        }
        catch (Exception ex)
        {
            // Any failure here turns file output off, while console and ILogger output continue.
            Console.WriteLine($"ファイルログ初期化エラー: {ex.Message}");
            _fileLoggingEnabled = false;
        }
    }
    
    /// <summary>
    /// 古いログファイルを削除（30日より古いファイルを削除し、アプリ名でフィルタリング）
    /// </summary>
    private static void CleanupOldLogFiles(string aplName, int keepDays = 30)
    {
        try
        {
            if (string.IsNullOrEmpty(_logDirectory) || !Directory.Exists(_logDirectory))
                return;
                
            // With keepDays at 30, the cutoff is exactly 30 days before this moment, down to the
            // time of day; a file's age is judged by its last write time, not by the date in its
            // name.
            var cutoffDate = DateTime.Now.AddDays(-keepDays);
            var logFiles = Directory.GetFiles(_logDirectory, $"{aplName}_*.log");
            
            // The try block wraps the whole loop, so one file that cannot be deleted stops all
            // remaining deletions.
            foreach (var file in logFiles)
            {
                if (File.GetLastWriteTime(file) < cutoffDate)
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"古いログの削除エラー: {ex.Message}");
        }
    }
    
    /// <summary>
    /// ログファイルのヘッダー情報を書き込む
    /// </summary>
    private static void WriteLogHeader(string aplName)
    {
        if (!_fileLoggingEnabled || string.IsNullOrEmpty(_currentLogFile))
            return;

        try
        {
            // The leading blank line sets the header apart when it is appended to an existing file
            // for the same day.
            var header = $"\n" +
                        $"=================================================================\n" +
                        $"{aplName} ログファイル\n" +
                        $"開始時刻: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                        $"アプリバージョン: {IxbeVoContext.BuildNo}\n" +
                        $"プラットフォーム: {RuntimeInformation.OSDescription}\n" +
                        $"アーキテクチャ: {RuntimeInformation.ProcessArchitecture}\n" +
                        $"ランタイム: {RuntimeInformation.FrameworkDescription}\n" +
                        $"=================================================================\n\n";
                        
            lock (_fileLock)
            {
                File.AppendAllText(_currentLogFile, header, Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ログヘッダー書き込みエラー: {ex.Message}");
        }
    }
    
    /// <summary>
    /// ログメッセージをファイルに書き込む（newLine制御付き）
    /// </summary>
    private static void WriteToFile(string level, string message, int newLine = 0)
    {
        if (!_fileLoggingEnabled || string.IsNullOrEmpty(_currentLogFile))
            return;
        
        try
        {
            // newLine=1 or 3：メッセージ前に空行を追加
            var sb = new System.Text.StringBuilder();
            // newLine codes: 1 adds a blank line before, 2 after and 3 both; any other value adds
            // none. Write and Direct use the same codes for their console output.
            if (newLine == 1 || newLine == 3)
                sb.AppendLine();
            
            // 時刻付きログを追加
            sb.Append((DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")))
              .Append(" [").Append(level).Append("] ")
              .AppendLine(message);
            
            if (newLine == 2 || newLine == 3)
                sb.AppendLine();
            
            lock (_fileLock)
            {
                File.AppendAllText(_currentLogFile, sb.ToString(), Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            // Write failures go only to the console; file logging stays enabled, and the next call
            // tries again.
            Console.WriteLine($"ログファイル書き込みエラー: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Direct出力をファイルに書き込む（時刻・レベルなし）
    /// </summary>
    private static void WriteDirect(string message, int newLine = 0)
    {
        if (!_fileLoggingEnabled || string.IsNullOrEmpty(_currentLogFile))
            return;
        
        try
        {
            // メッセージのみを追加
            var sb = new System.Text.StringBuilder();
            if (newLine == 1 || newLine == 3)
                sb.AppendLine();

            // Unlike WriteToFile, this adds no timestamp or level.
            sb.AppendLine(message);
            
            if (newLine == 2 || newLine == 3)
                sb.AppendLine();
            
            lock (_fileLock)
            {
                File.AppendAllText(_currentLogFile, sb.ToString(), Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ログファイル書き込みエラー: {ex.Message}");
        }
    }

    /// <summary>
    /// 指定レベルのログを出力するかどうかを判定する
    /// </summary>
    /// <param name="level">ログレベル</param>
    /// <returns>ログを出力するかどうか</returns>
    private static bool IsEnabled(LogLevel level) => (int)level >= (int)_currentLogLevel;

    /// <summary>
    /// ログレベル設定
    /// </summary>
    /// <param name="level">ログレベル</param>
    public static void SetLogLevel(LogLevel level)
    {
        // Takes effect immediately for all later calls, including the confirmation below, which is
        // itself filtered: setting Warning or higher suppresses it.
        _currentLogLevel = level;
        Info($"ログレベルを{level}に変更しました");
    }

    /// <summary>
    ///  ログレベル設定（旧API・後方互換）
    /// </summary>
    /// <param name="levelString">ログレベル文字列（trace debug info warn error critical）</param>
    public static void setLogLevel(string levelString)
    {
        // Case-insensitive, with no error for bad input: "WARN" gives Warning, while null or an
        // unknown string such as "verbose" gives Information.
        var level = (levelString ?? string.Empty).ToLowerInvariant() switch
        {
            "trace" => LogLevel.Trace,
            "debug" => LogLevel.Debug,
            "info" or "information" => LogLevel.Information,
            "warn" or "warning" => LogLevel.Warning,
            "error" => LogLevel.Error,
            "critical" => LogLevel.Critical,
            _ => LogLevel.Information
        };
        SetLogLevel(level);
    }

    /// <summary>
    ///  ログレベル取得
    /// </summary>
    /// <returns>現在のログレベル</returns>
    public static LogLevel CurrentLogLevel => _currentLogLevel;

    // ------------------
    // ログ出力の共通処理（ILogger・コンソール・ファイル）
    // ------------------
    private static void Write(LogLevel level, string tag, string message, int newLine)
    {
        // LogLevel values rise from Trace to Critical, so a message passes when its level is at or
        // above the current one; setting LogLevel.None silences Write entirely.
        if (!IsEnabled(level))
            return;

        // 改行制御：1=メッセージ前改行 / 2=メッセージ後改行 / 3=両方
        if (newLine == 1 || newLine == 3)
            Console.WriteLine();

        // ILogger へ転送
        _logger?.Log(level, "{Message}", message);

        // The console line carries the short tag, such as WARN or FATAL. The host logger above
        // receives the raw text through a fixed {Message} template, so braces in the message are
        // not read as placeholders.
        Console.WriteLine($"[{tag}] {message}");

        if (newLine == 2 || newLine == 3)
            Console.WriteLine();

        // ファイルにも出力
        WriteToFile(tag, message, newLine);
    }

    /// <summary>
    /// トレースログ表示
    /// </summary>
    /// <param name="message">表示するトレースログ</param>
    /// <param name="newLine">改行制御</param>
    public static void Trace(string message, int newLine = 0)
    {
        Write(LogLevel.Trace, "TRACE", message, newLine);
    }

    /// <summary>
    /// デバッグログ表示
    /// </summary>
    /// <param name="message">表示するデバッグログ</param>
    /// <param name="newLine">改行制御</param>
    public static void Debug(string message, int newLine = 0)
    {
        Write(LogLevel.Debug, "DEBUG", message, newLine);
    }

    /// <summary>
    /// 直接出力。
    /// ILogger に流さず、時刻・レベルなしでコンソールとファイルに出力する。
    /// newLine: 改行制御 1=メッセージ前改行 / 2=メッセージ後改行 / 3=両方（0=改行なし）
    /// </summary>
    public static void Direct(string message, int newLine = 0)
    {
        // 改行制御：1=メッセージ前改行 / 2=メッセージ後改行 / 3=両方
        if (newLine == 1 || newLine == 3)
            Console.WriteLine();   // メッセージ前に改行
        
        // Direct skips both the level filter and the host logger, so its message always reaches
        // the console.
        Console.WriteLine(message);  // メッセージ出力
        
        if (newLine == 2 || newLine == 3)
            Console.WriteLine();   // メッセージ後に改行
        
        WriteDirect(message, newLine);     // ファイルにも直接出力
    }

    /// <summary>
    /// 情報ログ表示
    /// </summary>
    /// <param name="message">表示する情報ログ</param>
    /// <param name="newLine">改行制御</param>
    public static void Info(string message, int newLine = 0)
    {
        Write(LogLevel.Information, "INFO", message, newLine);
    }

    /// <summary>
    /// 警告ログ表示
    /// </summary>
    /// <param name="message">表示する警告ログ</param>
    /// <param name="newLine">改行制御</param>
    public static void Warn(string message, int newLine = 0)
    {
        Write(LogLevel.Warning, "WARN", message, newLine);
    }
    
    /// <summary>
    /// エラーログ表示
    /// </summary>
    /// <param name="message">表示するエラーログ</param>
    /// <param name="newLine">改行制御</param>
    public static void Error(string message, int newLine = 0)
    {
        Write(LogLevel.Error, "ERROR", message, newLine);
    }
    
    /// <summary>
    /// 例外情報付きエラーログ表示
    /// </summary>
    /// <param name="message">追加メッセージ</param>
    /// <param name="exception">例外オブジェクト</param>
    public static void Error(string message, Exception exception)
    {
        // Combines the type name, the message and the stack trace into one string. StackTrace is
        // null for an exception that was never thrown, which leaves only the trailing newline.
        var fullMessage = $"{message} - {exception.GetType().Name}: {exception.Message}{Environment.NewLine}{exception.StackTrace}";
        Write(LogLevel.Error, "ERROR", fullMessage, 0);
    }

    /// <summary>
    /// 致命的ログ表示
    /// </summary>
    /// <param name="message">表示する致命的ログ</param>
    /// <param name="newLine">改行制御</param>
    public static void Fatal(string message, int newLine = 0)
    {
        Write(LogLevel.Critical, "FATAL", message, newLine);
    }

    #region ファイル管理メソッド
    
    /// <summary>
    /// 現在のログファイルのパスを取得
    /// </summary>
    /// <returns>現在のログファイルの完全パス</returns>
    public static string? GetCurrentLogFilePath()
    {
        return _currentLogFile;
    }
    
    /// <summary>
    /// ログディレクトリのパスを取得
    /// </summary>
    /// <returns>ログディレクトリの完全パス</returns>
    public static string? GetLogDirectoryPath()
    {
        return _logDirectory;
    }
    
    /// <summary>
    /// ログファイル一覧を取得（アプリ名でフィルタリング、新しい順）
    /// </summary>
    /// <returns>ログファイルのパス配列（新しい順）</returns>
    public static string[] GetLogFiles()
    {
        try
        {
            if (string.IsNullOrEmpty(_logDirectory) || !Directory.Exists(_logDirectory))
                return Array.Empty<string>();
                
            // Sorted newest first by last write time; the result stays empty until Initialize has
            // set the directory.
            return Directory.GetFiles(_logDirectory, $"{_aplName}_*.log")
                          .OrderByDescending(File.GetLastWriteTime)
                          .ToArray();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ログファイル一覧取得エラー: {ex.Message}");
            return Array.Empty<string>();
        }
    }
    
    /// <summary>
    /// ログファイルの内容をテキストで取得
    /// </summary>
    /// <param name="filePath">ログファイルのパス</param>
    /// <returns>ログファイルの内容</returns>
    public static string ReadLogFile(string filePath)
    {
        try
        {
            // A missing file gives an empty string, and a read error returns the error text
            // itself, so callers always get a string back.
            return File.Exists(filePath) ? File.ReadAllText(filePath, Encoding.UTF8) : string.Empty;
        }
        catch (Exception ex)
        {
            return $"ログファイル読み込みエラー: {ex.Message}";
        }
    }
    
    /// <summary>
    /// ログファイルを削除
    /// </summary>
    /// <param name="filePath">削除するファイルのパス</param>
    /// <returns>削除成功ならtrue</returns>
    public static bool DeleteLogFile(string filePath)
    {
        try
        {
            // The active file is never deleted, and only an exact ordinal match with the stored
            // path counts as that file.
            if (string.Equals(filePath, _currentLogFile, StringComparison.Ordinal))
                return false;
                
            if (!File.Exists(filePath))
                return false;
            
            File.Delete(filePath);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ログファイル削除エラー: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// 全てのログファイルを削除
    /// </summary>
    public static void ClearAllLogFiles()
    {
        // Deletes every listed file except the active one, which DeleteLogFile refuses; a file
        // that fails to delete is skipped silently.
        var files = GetLogFiles();
        foreach (var file in files)
        {
            DeleteLogFile(file);
        }
    }
    
    /// <summary>
    /// ファイルログの有効/無効を切り替え
    /// </summary>
    /// <param name="enabled">有効にする場合はtrue</param>
    public static void SetFileLoggingEnabled(bool enabled)
    {
        // The confirmation is logged after the change, so it reaches the file only when logging is
        // being enabled.
        _fileLoggingEnabled = enabled;
        Info($"ファイルログ機能: {(enabled ? "有効" : "無効")}");
    }
    
    /// <summary>
    /// ファイルログが有効かどうか
    /// </summary>
    public static bool IsFileLoggingEnabled => _fileLoggingEnabled;
    
    #endregion ファイル管理メソッド

    /// <summary>
    /// ログレベル設定（旧API・後方互換）
    /// </summary>
    /// <param name="level">ログレベル文字列</param>
    [Obsolete("Use SetLogLevel(LogLevel) instead")]
    public static void Init(string level)
    {
        // Parses the string the same way as setLogLevel, including the fallback to Information.
        setLogLevel(level);
    }
}
