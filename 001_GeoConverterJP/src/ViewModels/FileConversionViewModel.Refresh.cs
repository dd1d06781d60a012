/*
 * Reads the shared `_session` back into the screen after a session operation (load, additional
 * information, column swap, DXF axis, FGD read-all): the input file facts, the CSV column lists
 * and choices, the output format the session picked on a fresh load, the input reference, the
 * sidecar status and draft, and then every narrower refresh (info sheet, map state, column
 * warnings, targets, output preview, completion, logs, auto-column note, Helmert text).
 */
using GeoConverterJP.Formats;

namespace GeoConverterJP.ViewModels;

public partial class FileConversionViewModel
{
    /// <summary>`_session` の状態を画面の項目へ写す。</summary>
    private void RefreshFromSession()
    {
        // fmt is null when no file is loaded. In that case InputFormatName becomes "", and the
        // format-specific refreshes further down are skipped.
        var fmt = _session.InputFormat;
        HasInput = _session.InputFilePath is not null;
        InputFileName = _session.InputFileName;
        InputFormatName = fmt is { } f ? f.DisplayName() : "";
        // The count comes from the loaded feature set, e.g. 12 features gives "12 件". With no
        // input it is "".
        InputCountText = HasInput ? $"{_session.FeatureSet.Features.Count} 件" : "";
        InputIsCsv = fmt == GeoFileFormat.Csv;
        InputIsDxf = fmt == GeoFileFormat.Dxf;
        InputIsFgd = fmt == GeoFileFormat.Fgd;
        // InputIsOther is true only for a loaded file that is not CSV, DXF or FGD. With no input,
        // all four InputIs* flags are false.
        InputIsOther = HasInput && !InputIsCsv && !InputIsDxf && !InputIsFgd;
        DetectedEncoding = _session.DetectedEncoding;
        HasDetectedEncoding = DetectedEncoding.Length > 0;
        SkippedCount = _session.FeatureSet.SkippedCount;
        HasSkipped = SkippedCount > 0;
        InputCrsIsUnset = _session.InputCRSIsUnset;
        HasDeclaredRef = _session.DeclaredInputRef is not null;
        DeclaredRefText = _session.DeclaredInputRef?.DisplayName() ?? "";
        // 宣言があれば入力座標系の欄は使わない（変えるには追加情報で）
        InputRefUiEnabled = !HasDeclaredRef;
        HasInputSidecar = _session.InputSidecarPath is not null;
        InputSidecarText = _session.InputSidecarPath is { } sidecar ? "補足ファイル: " + System.IO.Path.GetFileName(sidecar) : "";
        // An unset input CRS shows "未設定" instead of the display name of EffectiveInputRef.
        EffectiveInputRefText = InputCrsIsUnset ? "未設定" : _session.EffectiveInputRef.DisplayName();
        InputIsWgs84Fixed = fmt is { } wf && GeoFileFormatInfo.IsWgs84Fixed(wf);
        ShowDisplayMode = InputIsCsv;
        NeedsAlignment = HasInput && _session.NeedsAlignment;
        if (InputIsCsv)
        {
            // 列の候補（緯度・経度は見出しから、高さ・点名・メッシュは「なし」も選べる）。
            // 候補を入れ直す間は列の変更をセッションへ送らない。一度空にしてから入れるので、
            // 値が前と同じでも選択欄が合わせ直される
            var refreshing = _refreshingColumns;
            // The old flag value is saved and put back in finally, not simply reset to false. A
            // refresh nested in another column refresh keeps suppressing, and an exception still
            // restores the flag.
            _refreshingColumns = true;
            try
            {
                LatitudeColumn = LongitudeColumn = HeightColumn = NameColumn = MeshCodeColumn = "";
                Headers.Clear();
                OptionalHeaders.Clear();
                OptionalHeaders.Add(NoColumn);
                foreach (var h in _session.FeatureSet.Headers)
                {
                    Headers.Add(h);
                    OptionalHeaders.Add(h);
                }
                LatitudeColumn = _session.LatitudeColumn;
                LongitudeColumn = _session.LongitudeColumn;
                // An empty session column maps to NoColumn, so the optional pickers show "none"
                // instead of a blank. Latitude and longitude are copied as they are.
                HeightColumn = _session.HeightColumn.Length > 0 ? _session.HeightColumn : NoColumn;
                NameColumn = _session.NameColumn.Length > 0 ? _session.NameColumn : NoColumn;
                MeshCodeColumn = _session.MeshCodeColumn.Length > 0 ? _session.MeshCodeColumn : NoColumn;
            }
            finally
            {
                _refreshingColumns = refreshing;
            }
        }
        // 新しく読んだときはセッションが出力形式を入力に合わせている（形式の変更は設定をセッションへ
        // 送り直すので、列を写したあとで）
        SelectOutputFormat(_session.OutputFormat);
        OutputFileName = _session.OutputFileName;
        // When the input CRS is unset, the input reference picker is not touched and keeps what it
        // showed before.
        if (!InputCrsIsUnset) ShowInputRefInUi(_session.InputRef);

        // 補足ファイル・追加情報の状態（不足情報の件数は橙色で出す）
        InputSidecarStatus.Clear();
        foreach (var row in _session.InputSidecarStatus) InputSidecarStatus.Add(row);
        UnfilledInfoCount = _session.UnfilledInfoCount;
        MissingInfoIsOrange = UnfilledInfoCount > 0;
        // Example: 3 unfilled items give "未設定 3 項目" and the orange flag. 0 gives "不足なし".
        MissingInfoSubtitle = UnfilledInfoCount > 0 ? $"未設定 {UnfilledInfoCount} 項目" : "不足なし";
        PushDraftToUi();

        // The info sheet flags and the WGS84-fixed note are refreshed only when a format is known.
        // Otherwise they keep their previous values.
        if (fmt is { } format)
        {
            RefreshInfoSheetFlags(format);
            RefreshWgs84FixedNote(format);
        }
        // These narrower refreshes run after every field above has been set.
        UpdateInputMapState();
        RefreshColumnWarnings();
        RefreshTargets();
        RefreshOutputPreview();
        RefreshCompleted();
        RefreshLogs();
        RefreshAutoColumnNote();
        RefreshHelmertText();
    }

    /// <summary>出力ファイル名の方針が変わったあと、出力の見え方を作り直す。</summary>
    public void RefreshOutput()
    {
        // The screen's settings are pushed first, so the session rebuilds the file name from the
        // current output format and options.
        PushSettingsToSession();
        // 拡張子は出力の形式に合わせ直す（形式を変えたときと同じ）
        _session.UpdateOutputFileName(null);
        // The session's adjusted name is copied back, so the screen shows the extension the
        // session chose.
        OutputFileName = _session.OutputFileName;
        RefreshOutputPreview();
    }
}
