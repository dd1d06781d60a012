/*
 * Command handlers of the file conversion view model that hand the screen's current settings to
 * the shared _session object and read its state back into bound properties. Commands that work on
 * the session first call PushSettingsToSession, then refresh warnings, logs or status from it.
 * ConvertAsync runs the conversion off the UI thread. IsConverting blocks a second start and lets
 * CancelConversion raise the session's cancel flag. The result set and output path left in the
 * session are what ShowResultOnMap and RevealOutput use afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;

namespace GeoConverterJP.ViewModels;

public partial class FileConversionViewModel
{
    [RelayCommand]
    private void SwapLatLon()
    {
        // Swapping columns only applies to CSV input, so other formats return without touching the
        // session.
        if (!InputIsCsv) return;
        PushSettingsToSession();
        _session.SwapLatLonColumns();
        // The flag stays set while the view reloads from the session, and the finally clears it
        // even if the refresh throws.
        _refreshingColumns = true;
        try { RefreshFromSession(); }
        finally { _refreshingColumns = false; }
    }

    [RelayCommand]
    private void RunColumnCheck()
    {
        if (!InputIsCsv) return;
        PushSettingsToSession();
        _session.RunColumnCheck();
        RefreshColumnWarnings();
        RefreshLogs();
        Status = ColumnWarnings.Count == 0 ? "列の値に問題は見つかりませんでした。" : $"列の警告 {ColumnWarnings.Count} 件。";
    }

    [RelayCommand]
    private async Task ChooseOutputFolderAsync()
    {
        // PickOutputFolder is supplied from outside, and without it the command does nothing.
        if (PickOutputFolder is null) return;
        var folder = await PickOutputFolder();
        if (folder is null) return;            // キャンセル時はそのまま
        OutputFolder = folder;
        _settings.LastFolder = folder;          // 次のファイルの入れ先として記憶する
    }

    [RelayCommand]
    private void SelectFormat(Choice<GeoFileFormat>? item)
    {
        if (item is not null) SelectedOutputFormat = item;
    }

    [RelayCommand]
    private void SetCsvMode(string mode) => SelectedCsvMode = CsvModes[mode == "direct" ? 1 : 0];

    [RelayCommand]
    private void SetEncoding(string which)
    {
        // Any other key, including "auto", takes the first entry of EncodingChoices.
        SelectedEncodingChoice = which switch
        {
            "utf8" => EncodingChoices.First(e => e.Value == OutputEncodingChoice.Utf8),
            "utf8bom" => EncodingChoices.First(e => e.Value == OutputEncodingChoice.Utf8Bom),
            "sjis" => EncodingChoices.First(e => e.Value == OutputEncodingChoice.ShiftJis),
            _ => EncodingChoices[0],     // "auto"
        };
    }

    // 実行。ファイルの読込を伴うため、待つ間は画面を止めないよう変換は別スレッドで行う。
    [RelayCommand]
    private async Task ConvertAsync()
    {
        // Returns at once while a run is in progress or nothing is loaded, so repeated clicks
        // never start a second conversion.
        if (IsConverting || !HasInput) return;
        PushSettingsToSession();
        // Settings and the draft must both reach the session before ConvertFile reads them, and
        // for CSV the effective sidecar is recomputed from them.
        PullDraftToSession();
        if (InputIsCsv) _session.RefreshEffectiveSidecar();
        // Logs and error flags from the previous run are cleared so that what is shown afterwards
        // reflects only this run.
        _session.LogMessages = new List<string>();
        _session.ErrorMessage = null;
        _session.ErrorOpensAdditionalInfo = false;
        _session.ErrorOpensBook = false;
        SetError(null);
        IsConverting = true;
        CancelRequested = false;
        Progress = 0d;
        Status = "変換しています…";
        HasMapResult = false;
        ConversionCompleted = false;
        try
        {
            // A false result is a failure the session reported through ErrorMessage, while an
            // exception thrown here is caught below.
            var ok = await Task.Run(() => _session.ConvertFile());
            if (ok)
            {
                HasMapResult = _session.LastResultSet is not null;
                LastOutputPath = _session.OutputFilePath;
                // Sidecar defaults are saved only after a successful conversion.
                _session.SaveOutputSidecarDefaults();
                Status = "変換完了: " + Path.GetFileName(_session.OutputFilePath ?? "")
                    + "\u3000合計 " + _session.TotalCcqDisplay;
            }
            else
            {
                SetError(_session.ErrorMessage);
                Status = _session.ErrorMessage ?? "変換できませんでした。";
            }
        }
        catch (Exception ex)
        {
            IxbeVo.Logging.Log.Error($"ファイル変換で例外: {ex}");
            SetError(ex.Message);
            Status = "変換できませんでした: " + ex.Message;
        }
        finally
        {
            // These resets run on success, failure and exception alike, so the screen always
            // leaves the converting state.
            IsConverting = false;
            CancelRequested = false;
            Progress = 0d;
            RefreshCompleted();
            RefreshLogs();
        }
    }

    // 途中で止める（元ツールの「変換を途中で止める」ボタン）。
    [RelayCommand]
    private void CancelConversion()
    {
        if (IsConverting)
        {
            // Sets both the session's flag, which the background conversion can read, and the
            // bound property, and is ignored when nothing is running.
            _session.CancelRequested = true;
            CancelRequested = true;
        }
    }

    // 変換結果があれば、地図へ出す。
    [RelayCommand]
    private void ShowResultOnMap()
    {
        var results = _session.LastResultSet;
        if (results is null)
        {
            Status = "地図に出す変換結果がありません。先に［実行］を押してください。";
            return;
        }
        var outIsWgs = GeoFileFormatInfo.IsWgs84Fixed(SelectedOutputFormat.Value);
        try
        {
            // With a required target reference and non-WGS84 output, TargetRefIndex is clamped
            // into OutputRefs, so index 5 with 3 refs gives 2 and an empty list gives 0.
            ShowOnMap?.Invoke(new ConversionMapData(results, outIsWgs)
            {
                OutputIndex = RequiresTargetRef && !outIsWgs
                    ? Math.Clamp(_session.TargetRefIndex, 0, Math.Max(results.OutputRefs.Count - 1, 0))
                    : 0,
            });
        }
        catch (Exception ex)
        {
            IxbeVo.Logging.Log.Error($"地図表示の準備で例外: {ex}");
            Status = "地図に出せませんでした: " + ex.Message;
        }
    }

    [RelayCommand]
    private void RevealOutput()
    {
        // 出力ファイルがあればそれを、無ければ出力フォルダを開く。
        var path = _session.OutputFilePath ?? OutputFolder;
        // With no output file and an empty folder there is nothing to open.
        if (path.Length == 0) return;
        AppPaths.RevealInFileManager(path);
    }
}
