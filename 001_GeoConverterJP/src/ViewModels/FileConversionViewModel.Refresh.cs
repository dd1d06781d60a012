/*
 * Reads the shared `_session` back into the screen after a session operation (load, additional
 * information, column swap, DXF axis, FGD read-all): the input file facts, the CSV columns, the
 * input reference, and then every narrower refresh (info sheet, column warnings, targets, output
 * preview, completion, logs, auto-column note, Helmert text).
 */
using GeoConverterJP.Formats;

namespace GeoConverterJP.ViewModels;

public partial class FileConversionViewModel
{
    /// <summary>`_session` の状態を画面の項目へ写す。</summary>
    private void RefreshFromSession()
    {
        var fmt = _session.InputFormat;
        HasInput = _session.InputFilePath is not null;
        InputFileName = _session.InputFileName;
        InputFormatName = fmt is { } f ? f.DisplayName() : "";
        InputCountText = HasInput ? $"{_session.FeatureSet.Features.Count} 件" : "";
        InputIsCsv = fmt == GeoFileFormat.Csv;
        InputIsDxf = fmt == GeoFileFormat.Dxf;
        InputIsFgd = fmt == GeoFileFormat.Fgd;
        InputIsOther = HasInput && !InputIsCsv && !InputIsDxf && !InputIsFgd;
        DetectedEncoding = _session.DetectedEncoding;
        HasDetectedEncoding = DetectedEncoding.Length > 0;
        SkippedCount = _session.FeatureSet.SkippedCount;
        HasSkipped = SkippedCount > 0;
        InputCrsIsUnset = _session.InputCRSIsUnset;
        HasDeclaredRef = _session.DeclaredInputRef is not null;
        DeclaredRefText = _session.DeclaredInputRef?.DisplayName() ?? "";
        HasInputSidecar = _session.InputSidecarPath is not null;
        EffectiveInputRefText = InputCrsIsUnset ? "未設定" : _session.InputRef.DisplayName();
        OutputFileName = _session.OutputFileName;
        if (InputIsCsv)
        {
            LatitudeColumn = _session.LatitudeColumn;
            LongitudeColumn = _session.LongitudeColumn;
        }
        if (!InputCrsIsUnset) ShowInputRefInUi(_session.InputRef);

        if (fmt is { } format) RefreshInfoSheetFlags(format);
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
        PushSettingsToSession();
        RefreshOutputPreview();
    }
}
