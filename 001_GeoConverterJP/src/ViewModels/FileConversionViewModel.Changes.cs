/*
 * Reacts to the generated property-change hooks on the conversion screen by passing new input,
 * drawing and output settings to the shared `_session` and `_settings` objects, then refreshing
 * the derived display properties, previews and targets. Input-side handlers follow one order:
 * `PushSettingsToSession`, then a session operation, then a pull back through `RefreshFromSession`
 * or `RefreshColumnWarnings`. The DXF X-axis-north flag and the drawing axis order mirror each
 * other, and the `_syncingAxis` flag stops them from re-triggering each other in a loop. Most
 * refreshes are skipped until an input is loaded.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;

namespace GeoConverterJP.ViewModels;

public partial class FileConversionViewModel : ObservableObject
{
    // ---- 入力 ----

    partial void OnSelectedInputDatumChanged(DatumOption value) => InputRefChanged();

    partial void OnSelectedInputZoneKindChanged(Choice<ZoneKind> value)
    {
        // The zone-number enabled state is re-announced here because the view re-reads it whenever
        // the zone kind changes.
        OnPropertyChanged(nameof(InputZoneNumberEnabled));
        InputRefChanged();
    }

    partial void OnInputZoneNumberChanged(decimal value) => InputRefChanged();

    partial void OnInputFileNameChanged(string value)
    {
        OnPropertyChanged(nameof(InputTileSubtitle));
        OnPropertyChanged(nameof(ViewFileSubtitle));
    }

    partial void OnHasInputChanged(bool value) => OnPropertyChanged(nameof(CanRun));

    partial void OnDxfXAxisNorthChanged(bool value)
    {
        // The flag is saved to settings before the early return, so the choice is kept even when
        // no DXF input is loaded.
        _settings.DxfXAxisNorth = value;
        if (!HasInput || !InputIsDxf) return;
        // Only the two plain axis orders are rewritten, and any other value is left alone; for
        // example, true gives "north,east". Setting `_syncingAxis` first stops
        // `OnDraftAxisOrderChanged` from writing back to this property.
        if (!_syncingAxis && DraftAxisOrder is "north,east" or "east,north")
        {
            _syncingAxis = true;
            try { DraftAxisOrder = value ? "north,east" : "east,north"; }
            finally { _syncingAxis = false; }
        }
        // The order matters: the session must hold the current settings before it reacts to the
        // axis change, and only then is the view refreshed from it.
        PushSettingsToSession();
        _session.DxfXAxisChanged();
        RefreshFromSession();
    }

    partial void OnFgdReadAllChanged(bool value)
    {
        if (!HasInput || !InputIsFgd) return;
        var path = _session.InputFilePath;
        if (path is null) return;
        PushSettingsToSession();
        // Reloads the same file path with `true`, so the new read-all setting takes effect on the
        // data already chosen.
        _session.LoadFile(path, true);
        RefreshFromSession();
    }

    partial void OnLatitudeColumnChanged(string value) => ColumnsChanged();
    partial void OnLongitudeColumnChanged(string value) => ColumnsChanged();
    partial void OnMeshCodeColumnChanged(string value) => ColumnsChanged();

    /// <summary>DMS/DD 切替：CSV入力なら列チェックをやり直す。</summary>
    partial void OnCoordinateDisplayModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsDms));
        OnPropertyChanged(nameof(IsDd));
        // The column check only matters for CSV input, because DMS and DD change how the latitude
        // and longitude columns are parsed.
        if (!HasInput || !InputIsCsv) return;
        PushSettingsToSession();
        _session.RunColumnCheck();
        RefreshColumnWarnings();
    }

    partial void OnDraftDatumChanged(string value)
    {
        OnPropertyChanged(nameof(DraftIsJgd2024));
        DraftTouched(nameof(SelectedDraftDatum));
    }

    // ---- 図面設定フィルタ更新 ----

    /// <summary>図の座標系切替：UTMは51未満なら53に、平面直角は19を超えたら9に戻す。</summary>
    partial void OnDraftSystemChanged(string value)
    {
        DraftTouched(nameof(SelectedDraftSystem));
        OnPropertyChanged(nameof(DraftIsPlane));
        OnPropertyChanged(nameof(DraftIsUtm));
        OnPropertyChanged(nameof(DraftNeedsZone));
        OnPropertyChanged(nameof(DraftZoneLabel));
        // For example, switching to UTM while the zone is 9 sets it to 53, and switching to plane
        // while it is 53 sets it to 9. Each reset passes through `OnDraftZoneChanged` again.
        if (DraftIsUtm && DraftZone < UtmProjection.ZoneMin) DraftZone = 53;
        if (DraftIsPlane && DraftZone > 19) DraftZone = 9;
    }

    partial void OnDraftZoneChanged(decimal value) => DraftTouched(nameof(DraftZone));

    partial void OnDraftVariantChanged(string value) => DraftTouched(nameof(SelectedDraftVariant));

    /// <summary>X,Y 順：DXF入力では DXF の X 軸北向き設定と連動する。</summary>
    partial void OnDraftAxisOrderChanged(string value)
    {
        DraftTouched(nameof(SelectedDraftAxis));
        // The check is skipped while `_pushingDraft` is set, so that loading drawing values in
        // bulk does not flip the DXF axis flag.
        if (!_syncingAxis && !_pushingDraft && InputIsDxf && value is "north,east" or "east,north")
        {
            _syncingAxis = true;
            try { DxfXAxisNorth = value == "north,east"; }
            finally { _syncingAxis = false; }
        }
    }

    partial void OnDraftHeightDatumChanged(string value)
    {
        DraftTouched(nameof(SelectedDraftHeight));
        OnPropertyChanged(nameof(DraftIsSpecialHeight));
        OnPropertyChanged(nameof(DraftHeightHasGeoid));
    }

    partial void OnDraftOffsetToTPChanged(string value) => DraftTouched(nameof(DraftOffsetToTP));

    partial void OnDraftGeoidChanged(string value) => DraftTouched(nameof(SelectedDraftGeoid));

    partial void OnDraftEpochChanged(string value) => DraftTouched(nameof(SelectedDraftEpoch));
    partial void OnDraftSurveyDateChanged(string value) => DraftTouched(nameof(DraftSurveyDate));
    partial void OnDraftHeightRevChanged(string value) => DraftTouched(nameof(SelectedDraftHeightRev));

    partial void OnDraftEncodingChanged(string value) => DraftTouched(nameof(SelectedDraftEncoding));

    // ---- 出力フォーマット / 先 ----

    partial void OnSelectedOutputFormatChanged(Choice<GeoFileFormat> value)
    {
        _session.OutputFormat = value.Value;
        if (HasInput)
        {
            // The sidecar defaults are reloaded for the new format. If the session's height
            // revision is not in the list, the first choice is used instead.
            _session.LoadOutputSidecarDefaults();
            OutputSurveyDate = _session.OutputSurveyDate;
            SelectedOutputHeightRev = HeightRevChoices.FirstOrDefault(h => h.Value == _session.OutputHeightRev)
                                      ?? HeightRevChoices[0];
            OutputNote = _session.OutputNote;
            WritesSidecar = _session.WritesSidecar;
        }
        // The output file name is rebuilt even when there is no input, so it always matches the
        // chosen format.
        _session.UpdateOutputFileName(null);
        OutputFileName = _session.OutputFileName;
        RefreshTargets();
        RefreshOutputPreview();
    }
    partial void OnSelectedCsvModeChanged(Choice<CsvWriteMode> value)
    {
        RefreshTargets();
        RefreshOutputPreview();
    }
    partial void OnSelectedEncodingChoiceChanged(Choice<OutputEncodingChoice> value)
    {
        RefreshTargets();
        RefreshOutputPreview();
    }
    partial void OnSelectedOutputHeightRevChanged(Choice<string> value)
    {
        if (HasInput) RefreshOutputPreview();
    }
    partial void OnSelectedTargetRefChanged(OutputRefItem value)
    {
        if (HasInput) RefreshOutputPreview();
        RefreshDisplayedOutputRefs();
    }
    partial void OnOutputFolderChanged(string value)
    {
        // For example, "/data/out/" is trimmed to "/data/out", which gives "out". An empty folder
        // shows "未選択".
        var name = value.Length == 0 ? "未選択" : System.IO.Path.GetFileName(value.TrimEnd(System.IO.Path.DirectorySeparatorChar));
        // If the trimmed path has no file-name part, as with a root folder, the full value is
        // shown instead.
        OutputFolderName = name is { Length: > 0 } ? name : value;
    }
    partial void OnWritesSidecarChanged(bool value)
    {
        OnPropertyChanged(nameof(SidecarTileSubtitle));
        // The sidecar choice is saved to settings whatever the input state, and the preview is
        // rebuilt only when there is input.
        _settings.WriteSidecar = value;
        if (HasInput) RefreshOutputPreview();
    }
    partial void OnOutputSurveyDateChanged(string value) { if (HasInput) RefreshOutputPreview(); }
    partial void OnOutputNoteChanged(string value) { if (HasInput) RefreshOutputPreview(); }

    /// <summary>
    /// `CanRun` depends on both `IsConverting` and `HasInput`, so both hooks raise it.
    /// </summary>
    partial void OnIsConvertingChanged(bool value) => OnPropertyChanged(nameof(CanRun));
    partial void OnCancelRequestedChanged(bool value) => OnPropertyChanged(nameof(CancelTileTitle));

    /// <summary>
    /// The value is truncated rather than rounded; for example, 0.456 becomes 45 and is shown as
    /// "45%".
    /// </summary>
    partial void OnProgressChanged(double value) => ProgressText = $"{(int)(value * 100)}%";
}
