/*
 * Backs the file conversion screen by keeping every on-screen choice in bindable properties and
 * copying them into the shared `_session` object before each session operation, then reading the
 * session's results back into the screen. `PushSettingsToSession` must run before any session call
 * that depends on current choices, and `RefreshFromSession` (or a narrower refresh method) must
 * run afterwards. The additional-information sheet has its own path: `Draft*` properties are
 * pulled into `_session.Draft` on demand and pushed back from it, with a snapshot kept for
 * restoring. The flags `_refreshingColumns`, `_pushingDraft` and `_syncingInputUi` let change
 * handlers skip work while the view model itself is assigning properties. `ReadTail` is a
 * standalone helper that turns any file into preview text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using IxbeVo.Desktop;
using IxbeVo.Logging;

namespace GeoConverterJP.ViewModels;

public partial class FileConversionViewModel : ObservableObject
{

    /// <summary>
    /// UTM zones run 51 to 56 and plane zones 1 to 19, the same ranges that `InputRefFromUi` clamps
    /// the input zone to.
    /// </summary>
    public string DraftZoneLabel => DraftIsUtm ? "帯番号（51〜56）" : "系番号（1〜19）";
    /// <summary>
    /// `PullDraftToSession` keeps the offset to TP only while this is true and writes an empty
    /// string otherwise.
    /// </summary>
    public bool DraftIsSpecialHeight => AdditionalInfoDraft.SpecialHeightDatums.Contains(DraftHeightDatum);

    // ===== 追加情報の作業用（リセットや「戻す」の機構） =====
    // 作業用の値は画面（プロパティ）に溜めておき、使う時にセッションへ読み取る。
    public bool DraftHeightHasGeoid => DraftHeightDatum is not ("" or "ellipsoidal" or "none");

    /// <summary>
    /// Pulls the on-screen values first, so the snapshot matches what the user sees rather than a
    /// stale session draft. It stores a clone so that later edits to `_session.Draft` cannot change
    /// the snapshot.
    /// </summary>
    public void SnapshotDraft()
    {
        PullDraftToSession();
        _draftSnapshot = Clone(_session.Draft);
    }

    /// <summary>
    /// Reading this has a side effect: every read writes the current UI values into
    /// `_session.Draft`. It is false until `SnapshotDraft` has run, and it relies on
    /// `AdditionalInfoDraft.Equals` for the comparison.
    /// </summary>
    public bool DraftChangedSinceSnapshot
    {
        get
        {
            PullDraftToSession();
            return _draftSnapshot is not null && !_draftSnapshot.Equals(_session.Draft);
        }
    }

    /// <summary>
    /// Does nothing without a snapshot. It installs a fresh clone, so the snapshot survives any
    /// number of restores and later edits.
    /// </summary>
    public void RestoreDraft()
    {
        if (_draftSnapshot is not null)
        {
            _session.Draft = Clone(_draftSnapshot);
            PushDraftToUi();
        }
    }

    /// <summary>
    /// Copies every field one by one. A field added to `AdditionalInfoDraft` must also be added
    /// here, in `PullDraftToSession` and in `PushDraftToUi`, or snapshot and restore will lose it.
    /// </summary>
    private static AdditionalInfoDraft Clone(AdditionalInfoDraft d) => new()
    {
        Datum = d.Datum,
        System = d.System,
        Zone = d.Zone,
        Jgd2024Variant = d.Jgd2024Variant,
        AxisOrder = d.AxisOrder,
        HeightDatum = d.HeightDatum,
        OffsetToTP = d.OffsetToTP,
        Geoid = d.Geoid,
        GeodeticResults = d.GeodeticResults,
        SurveyDate = d.SurveyDate,
        HeightRev = d.HeightRev,
        Encoding = d.Encoding,
    };

    // ===== 選択肢とラベル =====
    public IReadOnlyList<Choice<GeoFileFormat>> OutputFormats { get; }
    public IReadOnlyList<Choice<CsvWriteMode>> CsvModes { get; }
    public IReadOnlyList<Choice<OutputEncodingChoice>> EncodingChoices { get; }
    public IReadOnlyList<Choice<int>> MeshDigitChoices { get; }
    public IReadOnlyList<Choice<string>> HeightRevChoices { get; }

    /// <summary>
    /// These computed properties have no backing fields, so the view learns of changes only when
    /// `RefreshTargets` raises their names. A new property of this kind must be added to that list.
    /// </summary>
    public bool IsCsvOutput => SelectedOutputFormat.Value == GeoFileFormat.Csv;
    /// <summary>
    /// Unlike `IsCsvModeAppend`, this is false whenever the output is not CSV, even if the append
    /// mode is still selected.
    /// </summary>
    public bool IsCsvAppend => IsCsvOutput && SelectedCsvMode.Value == CsvWriteMode.Append;
    public bool IsCsvModeAppend => SelectedCsvMode.Value == CsvWriteMode.Append;
    public bool IsCsvModeDirect => SelectedCsvMode.Value == CsvWriteMode.Direct;
    public string CsvModeDetail => SelectedCsvMode.Value.Detail();

    public bool OutputIsWgs84Fixed => GeoFileFormatInfo.IsWgs84Fixed(SelectedOutputFormat.Value);
    public bool RequiresTargetRef => _session.RequiresSingleTargetRef;
    public bool ShowSimaLineNote => SelectedOutputFormat.Value == GeoFileFormat.Sima && _session.InputHasLines;
    public string SimaLineNote =>
        "SIMA の区画は画地（面）のための形式で、線と面を区別できません。線も区画として書くので、この SIMA を読み直すと 3 点以上の線は面になります。";

    /// <summary>
    /// Both this and `HasTargetCandidates` are false when no single target reference is required,
    /// so neither message shows then.
    /// </summary>
    public bool TargetCandidatesEmpty => RequiresTargetRef && TargetRefCandidates.Count == 0;
    public bool HasTargetCandidates => RequiresTargetRef && TargetRefCandidates.Count > 0;
    public bool AllowsEncodingChoice => GeoFileFormatInfo.AllowsEncodingChoice(SelectedOutputFormat.Value);
    public bool EncodingFixed => !AllowsEncodingChoice;
    public bool IsEncAuto => SelectedEncodingChoice.Value == OutputEncodingChoice.Auto;
    public bool IsEncUtf8 => SelectedEncodingChoice.Value == OutputEncodingChoice.Utf8;
    public bool IsEncUtf8Bom => SelectedEncodingChoice.Value == OutputEncodingChoice.Utf8Bom;
    public bool IsEncSjis => SelectedEncodingChoice.Value == OutputEncodingChoice.ShiftJis;
    /// <summary>
    /// An empty `DetectedEncoding` means no text encoding was detected for the input, so the note
    /// shows the per-format fallback instead of a named encoding.
    /// </summary>
    public string EncodingAutoNote => DetectedEncoding.Length == 0
        ? "入力がテキストでない場合、SIMAは Shift_JIS・CSVは UTF-8 で出力します"
        : "入力と同じ「" + DetectedEncoding + "」で出力します";
    public bool NeedsCcqSidecar => _session.NeedsCcqSidecar;
    public string CcqNote => "CCQは別ファイル「" + _session.CcqFileName + "」に出力します";
    public string SidecarTileSubtitle => WritesSidecar ? ".acrs を出力する" : ".acrs を出力しない";
    public string OutputSidecarTitle => "出力の補足ファイル（.acrs）に書く項目（" + SelectedOutputFormat.Label + " が自分で持たない項目だけ）";
    public bool UsesDxfXAxis => SelectedOutputFormat.Value == GeoFileFormat.Dxf;
    public string CancelTileTitle => CancelRequested ? "中止しています" : "中止";
    /// <summary>
    /// Disables running while there is no input or while a conversion is in progress.
    /// </summary>
    public bool CanRun => HasInput && !IsConverting;
    public bool HasLogs => Logs.Count > 0;

    /// <summary>サンプルフォルダ。</summary>
    public static string SampleDirectory => Path.Combine(IxbeVoDesktop.AppDataDirectory, "sample");

    /// <summary>
    /// Clears the list first, so it stays empty when the folder is missing or enumeration fails.
    /// Files ending in .txt are skipped and the rest are sorted by ordinal path. Each choice holds
    /// the full path as its value and the file name as its label. Errors are logged, not thrown.
    /// </summary>
    public void RefreshSampleFiles()
    {
        SampleFiles.Clear();
        try
        {
            if (!Directory.Exists(SampleDirectory)) return;
            foreach (var path in Directory.EnumerateFiles(SampleDirectory)
                .Where(p => !p.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p, StringComparer.Ordinal))
            {
                SampleFiles.Add(new Choice<string>(path, Path.GetFileName(path)));
            }
        }
        catch (Exception ex)
        {
            Log.Error("サンプル一覧: " + ex.Message);
        }
    }

    // ===== 処理の本体 =====

    /// <summary>出力先の初期値は設定に覚えたフォルダ。それが無ければ export フォルダを作って使い、
    /// 作れなければドキュメントフォルダにする。</summary>
    private void SetupDefaultExportFolder()
    {
        // The remembered folder is used only if it still exists; otherwise the code falls through
        // to the export folder.
        var lastFolder = _settings.LastFolder;
        if (lastFolder is not null && Directory.Exists(lastFolder))
        {
            OutputFolder = lastFolder;
            return;
        }
        try
        {
            var exportFolder = Path.Combine(IxbeVoDesktop.AppDataDirectory, "export");
            // `CreateDirectory` also succeeds when the folder already exists, so reaching the
            // catch means it could not be created. Documents is then used as the last resort.
            Directory.CreateDirectory(exportFolder);
            OutputFolder = exportFolder;
        }
        catch (Exception ex)
        {
            Log.Error("export フォルダの作成に失敗: " + ex.Message);
            OutputFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
    }

    /// <summary>
    /// Out-of-range zone numbers are clamped instead of rejected. For example, plane kind with 25
    /// gives `Zone.Jp(19)`, and UTM with 3 gives `Zone.Utm(51)`. The cast drops any fractional
    /// part, and any other kind ignores the number and uses `Zone.Geographic`.
    /// </summary>
    private CoordRef InputRefFromUi()
    {
        var kind = SelectedInputZoneKind.Value;
        var n = (int)InputZoneNumber;
        var zone = kind switch
        {
            ZoneKind.Jp => Zone.Jp(Math.Clamp(n, 1, 19)),
            ZoneKind.Utm => Zone.Utm(Math.Clamp(n, UtmProjection.ZoneMin, UtmProjection.ZoneMax)),
            _ => Zone.Geographic,
        };
        return new CoordRef(SelectedInputDatum.Value, zone);
    }

    /// <summary>列の選択（未選択はノーカラムを使わず空文字＝未指定に正規化する）。</summary>
    private static string Col(string? s) => string.IsNullOrEmpty(s) || s == NoColumn ? "" : s;

    /// <summary>
    /// Copies the whole screen state into the session. The first output reference becomes
    /// `SelectedRef` and the rest become `AdditionalSystems`; with no output references a `Jgd2011`
    /// reference is used. Column names are copied only for CSV input, so other inputs leave the
    /// session's column values untouched.
    /// </summary>
    private void PushSettingsToSession()
    {
        _session.InputRef = InputRefFromUi();
        _session.SelectedRef = OutputRefs.Count > 0 ? OutputRefs[0].Ref : new CoordRef(Datum.Jgd2011);
        _session.AdditionalSystems = OutputRefs.Skip(1).Select(r => r.Ref).ToList();
        _session.GeoidModel = _settings.Geoid;
        _session.CoordinateDisplayMode = CoordinateDisplayMode;
        _session.DxfXAxisNorth = DxfXAxisNorth;
        _session.FgdReadAll = FgdReadAll;
        _session.OutputFormat = SelectedOutputFormat.Value;
        _session.CsvWriteMode = SelectedCsvMode.Value;
        _session.OutputEncodingChoice = SelectedEncodingChoice.Value;
        _session.MeshCodeOutputDigits = SelectedMeshDigits.Value;
        _session.WritesSidecar = WritesSidecar;
        _session.OutputSurveyDate = OutputSurveyDate;
        _session.Pos2JgdSelection = _settings.Pos2JgdVersion;
        _session.OutputHeightRev = SelectedOutputHeightRev.Value;
        _session.OutputNote = OutputNote;
        _session.OutputFolderPath = OutputFolder;
        _session.OutputFileName = OutputFileName;
        _session.MeshCodeCenter = MeshCodeCenter;
        if (InputIsCsv)
        {
            _session.LatitudeColumn = Col(LatitudeColumn);
            _session.LongitudeColumn = Col(LongitudeColumn);
            _session.HeightColumn = Col(HeightColumn);
            _session.NameColumn = Col(NameColumn);
            _session.MeshCodeColumn = Col(MeshCodeColumn);
        }
        // The target index changes only if the selected target is still in `OutputRefs`.
        // `NormalizeTargetRefIndex` runs in every case, so a stale index is still brought back
        // into range.
        if (SelectedTargetRef is { } target)
        {
            var index = OutputRefs.IndexOf(target);
            if (index >= 0) _session.TargetRefIndex = index;
        }
        _session.NormalizeTargetRefIndex();
        _session.ReorientAutoXYColumns(false);
    }

    /// <summary>
    /// Fields that do not apply to the current choices are written as empty strings. The variant is
    /// kept only for `JGD2024`, the offset only for special height datums, and the geoid only when
    /// the height datum is not "", "ellipsoidal" or "none". Hidden inputs therefore never carry
    /// stale values into the session.
    /// </summary>
    private void PullDraftToSession()
    {
        var draft = _session.Draft;
        draft.Datum = DraftDatum;
        draft.System = DraftSystem;
        draft.Zone = (int)DraftZone;
        draft.Jgd2024Variant = DraftIsJgd2024 ? DraftVariant : "";
        draft.AxisOrder = DraftAxisOrder;
        draft.HeightDatum = DraftHeightDatum;
        draft.OffsetToTP = DraftIsSpecialHeight ? DraftOffsetToTP : "";
        draft.Geoid = DraftHeightHasGeoid ? DraftGeoid : "";
        draft.GeodeticResults = DraftEpoch;
        draft.SurveyDate = DraftSurveyDate;
        draft.HeightRev = DraftHeightRev;
        draft.Encoding = DraftEncoding;
    }

    /// <summary>
    /// Works from a clone because the `Draft*` setters may run handlers, and
    /// `DraftChangedSinceSnapshot` pulls the half-updated UI into `_session.Draft`. Reading from
    /// the clone keeps the source values intact until all of them are assigned. The clone then
    /// becomes the session draft.
    /// </summary>
    private void PushDraftToUi()
    {
        var draft = Clone(_session.Draft);
        _pushingDraft = true;
        try
        {
            DraftDatum = draft.Datum;
            DraftSystem = draft.System;
            DraftZone = draft.Zone;
            DraftVariant = draft.Jgd2024Variant;
            DraftAxisOrder = draft.AxisOrder;
            DraftHeightDatum = draft.HeightDatum;
            DraftOffsetToTP = draft.OffsetToTP;
            DraftGeoid = draft.Geoid;
            DraftEpoch = draft.GeodeticResults;
            DraftSurveyDate = draft.SurveyDate;
            DraftHeightRev = draft.HeightRev;
            DraftEncoding = draft.Encoding;
        }
        finally
        {
            // Reset in `finally`, so a throwing setter cannot leave later change handlers
            // suppressed.
            _pushingDraft = false;
        }
        _session.Draft = draft;
        DraftIsEmpty = draft.IsEmpty;
    }

    /// <summary>
    /// There are three outcomes: no note for formats that are not fixed to WGS84, one note when no
    /// input reference was declared, and a different note when a sidecar or additional information
    /// declared one.
    /// </summary>
    private void RefreshWgs84FixedNote(GeoFileFormat fmt)
    {
        if (!GeoFileFormatInfo.IsWgs84Fixed(fmt))
            Wgs84FixedNote = "";
        else if (!_session.DeclaredInputRef.HasValue)
            Wgs84FixedNote = "この形式は WGS84 経緯度固定です（変換画面の入力座標系は使用しません）";
        else
            Wgs84FixedNote = "この形式は WGS84 経緯度固定ですが、補足ファイル・追加情報の宣言した測地系で読みます";
    }

    /// <summary>
    /// The residual is shown with three decimals in invariant culture, for example 0.01234 becomes
    /// "0.012", so the decimal point does not depend on the user's locale.
    /// </summary>
    private void RefreshHelmertText()
    {
        HasHelmert = _session.Helmert is not null;
        var helmert = _session.Helmert;
        HelmertButtonText = helmert is not null
            ? "位置合わせ済み（最大残差 " + helmert.MaxResidual.ToString("F3", CultureInfo.InvariantCulture) + " m）"
            : "位置合わせ（任意座標 → 公共座標・2 点以上の対応点）";
    }

    /// <summary>
    /// Each `Show*` flag comes from `InfoSheetItems` and each `*Required` flag from
    /// `RequiredInfoItems`. `HasOptionalItems` is true when at least one shown item is not
    /// required. The format is used only for its display name in the intro text.
    /// </summary>
    private void RefreshInfoSheetFlags(GeoFileFormat fmt)
    {
        var items = _session.InfoSheetItems;
        var required = _session.RequiredInfoItems;
        ShowCrs = items.Contains(AdditionalInfoItem.Crs);
        ShowAxis = items.Contains(AdditionalInfoItem.Axis);
        ShowHeight = items.Contains(AdditionalInfoItem.Height);
        ShowEpoch = items.Contains(AdditionalInfoItem.Epoch);
        ShowEncoding = items.Contains(AdditionalInfoItem.Encoding);
        CrsRequired = required.Contains(AdditionalInfoItem.Crs);
        AxisRequired = required.Contains(AdditionalInfoItem.Axis);
        HeightRequired = required.Contains(AdditionalInfoItem.Height);
        EpochRequired = required.Contains(AdditionalInfoItem.Epoch);
        EncodingRequired = required.Contains(AdditionalInfoItem.Encoding);
        HasRequiredItems = required.Count > 0;
        HasOptionalItems = items.Any(i => !required.Contains(i));
        InfoSheetIntro = GeoFileFormatInfo.DisplayName(fmt)
            + " が自分で持たない情報を入れます。補足ファイル（.acrs）にある値は最初から入っています。ここで変えた値が補足ファイルより優先です。";
    }

    /// <summary>
    /// Rebuilds the list from the session each time. `HasColumnWarnings` is raised by a string name
    /// here.
    /// </summary>
    private void RefreshColumnWarnings()
    {
        ColumnWarnings.Clear();
        foreach (var warning in _session.ColumnWarnings)
        {
            ColumnWarnings.Add(warning);
        }
        OnPropertyChanged("HasColumnWarnings");
        // The swap button depends on two exact phrases in the session's warning text, so rewording
        // those warnings in the session hides the button.
        ShowSwapButton = _session.ColumnWarnings.Any(w => w.Contains("入れ替わって") || w.Contains("逆の可能性"));
        HasMeshColumn = InputIsCsv && Col(MeshCodeColumn).Length > 0;
        // A mesh-code candidate is offered only while no mesh column has been chosen.
        HasMeshCandidate = !HasMeshColumn && _session.MeshCodeCandidate != null;
        var candidate = _session.MeshCodeCandidate;
        MeshCandidateText = candidate != null
            ? "列「" + candidate + "」はメッシュコードに見えます（JIS X 0410・4〜11 桁）"
            : "";
    }

    /// <summary>
    /// Pushes settings first so the session computes candidates from the current outputs. The
    /// previous selection is kept if a candidate with the same `Ref` remains; otherwise the first
    /// candidate is chosen, or null when there are none. Candidate indices at or beyond
    /// `OutputRefs.Count` are skipped.
    /// </summary>
    private void RefreshTargets()
    {
        PushSettingsToSession();
        CoordRef? keep = SelectedTargetRef?.Ref;
        TargetRefCandidates.Clear();
        foreach (var (index, _) in _session.TargetRefCandidates)
        {
            if (index < OutputRefs.Count)
                TargetRefCandidates.Add(OutputRefs[index]);
        }
        SelectedTargetRef = TargetRefCandidates.FirstOrDefault(t => keep.HasValue && t.Ref == keep.Value)
            ?? TargetRefCandidates.FirstOrDefault();
        foreach (var name in new[]
        {
            "RequiresTargetRef", "IsCsvOutput", "IsCsvAppend", "IsCsvModeAppend", "IsCsvModeDirect", "CsvModeDetail",
            "AllowsEncodingChoice", "EncodingFixed", "OutputIsWgs84Fixed", "TargetCandidatesEmpty", "HasTargetCandidates",
            "NeedsCcqSidecar", "CcqNote", "IsEncAuto", "IsEncUtf8", "IsEncUtf8Bom", "IsEncSjis", "EncodingAutoNote",
            "UsesDxfXAxis", "OutputSidecarTitle", "ShowSimaLineNote",
        })
        {
            OnPropertyChanged(name);
        }
        RefreshDisplayedOutputRefs();
    }

    /// <summary>
    /// Pushes settings before reading, because the preview rows are derived from the current output
    /// choices. With no input the preview is left empty.
    /// </summary>
    private void RefreshOutputPreview()
    {
        PushSettingsToSession();
        OutputSidecarPreview.Clear();
        if (!HasInput) return;
        foreach (var row in _session.OutputSidecarPreview)
        {
            OutputSidecarPreview.Add(row);
        }
    }

    /// <summary>
    /// Completion is shown only when the session flag is set and an output path exists. The CCQ and
    /// sidecar lines additionally need their own paths, and all three go blank when completion is
    /// false.
    /// </summary>
    private void RefreshCompleted()
    {
        ConversionCompleted = _session.ConversionCompleted && _session.OutputFilePath != null;
        CompletedText = ConversionCompleted ? "変換完了: " + Path.GetFileName(_session.OutputFilePath) : "";
        HasCompletedCcq = ConversionCompleted && _session.CcqFilePath != null;
        CompletedCcqText = HasCompletedCcq
            ? "CCQ: " + Path.GetFileName(_session.CcqFilePath) + "\u3000合計 " + _session.TotalCcqDisplay
            : "";
        HasCompletedSidecar = ConversionCompleted && _session.SidecarFilePath != null;
        CompletedSidecarText = HasCompletedSidecar ? "補足ファイル: " + Path.GetFileName(_session.SidecarFilePath) : "";
    }

    /// <summary>
    /// Only the last 300 session messages are shown.
    /// </summary>
    private void RefreshLogs()
    {
        Logs.Clear();
        foreach (var line in _session.LogMessages.TakeLast(300))
        {
            Logs.Add(line);
        }
        OnPropertyChanged(nameof(HasLogs));
    }

    /// <summary>
    /// Passing null clears the message and every error flag together. The open-buttons follow the
    /// session's flags only while a message is present.
    /// </summary>
    private void SetError(string? message)
    {
        ErrorMessage = message;
        HasError = message != null;
        ErrorOpensAdditionalInfo = message != null && _session.ErrorOpensAdditionalInfo;
        ErrorOpensBook = message != null && _session.ErrorOpensBook;
    }

    /// <summary>
    /// Clears the session's error too, so a later `RefreshFromSession` does not bring the dismissed
    /// error back.
    /// </summary>
    [RelayCommand]
    private void CloseError()
    {
        _session.ErrorMessage = null;
        _session.ErrorOpensAdditionalInfo = false;
        _session.ErrorOpensBook = false;
        SetError(null);
    }

    [RelayCommand]
    private void OpenBook()
    {
        CloseError();
        AppPaths.OpenUrl("https://www.amazon.co.jp/dp/B0HRDW8RQM");
    }

    /// <summary>
    /// Skipped with no input and while `_syncingInputUi` is set. For CSV input the column check is
    /// rerun before the full refresh, because column validity depends on the input reference.
    /// </summary>
    private void InputRefChanged()
    {
        if (!HasInput || _syncingInputUi) return;
        PushSettingsToSession();
        if (InputIsCsv)
            _session.RunColumnCheck();
        RefreshFromSession();
    }

    /// <summary>
    /// Suppressed while `LoadFile` or `ApplyDraft` refresh the screen, so column setters assigned
    /// during that refresh do not push half-updated settings. Only the mesh flags, map state and
    /// auto-column note are refreshed, not the whole screen.
    /// </summary>
    private void ColumnsChanged()
    {
        if (!HasInput || !InputIsCsv || _refreshingColumns) return;
        PushSettingsToSession();
        HasMeshColumn = Col(MeshCodeColumn).Length > 0;
        HasMeshCandidate = !HasMeshColumn && _session.MeshCodeCandidate != null;
        UpdateInputMapState();
        RefreshAutoColumnNote();
    }

    private void RefreshAutoColumnNote()
    {
        AutoColumnNote = _session.AutoColumnNote ?? "";
        HasAutoColumnNote = AutoColumnNote.Length > 0;
    }

    /// <summary>
    /// The map is allowed only with a set input CRS and at least one feature. For CSV input it also
    /// needs a mesh column or both a latitude and a longitude column.
    /// </summary>
    private void UpdateInputMapState()
    {
        CanShowInputMap = !InputCrsIsUnset
            && _session.FeatureSet.Features.Count > 0
            && (!InputIsCsv
                || _session.MeshCodeColumn.Length > 0
                || (_session.LatitudeColumn.Length > 0 && _session.LongitudeColumn.Length > 0));
        InputMapSubtitle = CanShowInputMap
            ? "入力を地図で"
            : InputIsCsv ? "先に列と座標系を設定" : "先に座標系を設定";
    }

    [RelayCommand]
    private async Task OpenInputAsync()
    {
        // The picker and viewer delegates are null until a view supplies them, and these commands
        // do nothing in that case.
        if (PickInputFile is null) return;
        var path = await PickInputFile();
        if (path is null) return;
        LoadFile(path);
    }

    /// <summary>
    /// Clears any earlier session error before loading, so only this load's error can show.
    /// Settings are pushed first so loading uses the current column and reference choices.
    /// `LastFolder` is set only when it has no value yet.
    /// </summary>
    public void LoadFile(string path)
    {
        _session.ErrorMessage = null;
        _session.ErrorOpensAdditionalInfo = false;
        _session.ErrorOpensBook = false;
        PushSettingsToSession();
        _session.LoadFile(path, false);
        var error = _session.ErrorMessage;
        if (error is not null)
        {
            SetError(error);
            Status = error;
        }
        else
        {
            SetError(null);
            Status = _session.InputCRSIsUnset
                ? "入力座標系が未設定です。「不足情報設定」で座標参照系を指定してください。"
                : "読み込みました。出力を選んで［実行］を押してください。";
            _settings.LastFolder ??= Path.GetDirectoryName(path);
        }
        // Column handlers are suppressed during the refresh and re-enabled in `finally`, even if
        // the refresh throws.
        _refreshingColumns = true;
        try
        {
            RefreshFromSession();
        }
        finally
        {
            _refreshingColumns = false;
        }
    }

    [RelayCommand]
    private void LoadSample(Choice<string>? item)
    {
        if (item is not null)
            LoadFile(item.Value);
    }

    [RelayCommand]
    private async Task ViewAnyFileAsync()
    {
        if (ShowText is null) return;
        // Shows the loaded input when there is one; otherwise it falls back to asking for any
        // file.
        if (HasInput && _session.InputFilePath is { } inputPath)
        {
            ShowText("ファイルの内容", ReadTail(inputPath));
            return;
        }
        await ViewOtherFileAsync();
    }

    [RelayCommand]
    private async Task ViewOtherFileAsync()
    {
        if (PickAnyFile is null || ShowText is null) return;
        var path = await PickAnyFile();
        if (path is null) return;
        ShowText("ファイルの内容", ReadTail(path));
    }

    [RelayCommand]
    private void ViewOutputFile()
    {
        if (ShowText is null || _session.OutputFilePath is not { } outputPath) return;
        ShowText("出力プレビュー", ReadTail(outputPath));
    }

    /// <summary>ファイルの中身を文字で返す。GeoPackage は中身の要約、ZIP/KMZ は入っているファイルの一覧と
    /// テキストのファイルの中身、それ以外は末尾 limit バイトを文字コードを判定して読む。</summary>
    public static string ReadTail(string path, int limit = 102400)
    {
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // Size is in decimal megabytes with one digit, so 2,345,678 bytes shows as "2.3".
            var sizeMb = (new FileInfo(path).Length / 1e6).ToString("F1", CultureInfo.InvariantCulture);
            if (ext == ".gpkg")
            {
                return Path.GetFileName(path) + "（" + sizeMb + " MB・GeoPackage の中身）\n\n"
                    + GeoConverterJP.Engine.GeoPackageFormat.DumpText(path, 200);
            }

            if (ext is ".kmz" or ".zip")
            {
                List<MiniZip.Entry> entries;
                try
                {
                    // The whole archive is read into memory. Any failure to unzip becomes a
                    // one-line message instead of the outer error text.
                    entries = MiniZip.Unzip(File.ReadAllBytes(path));
                }
                catch
                {
                    return Path.GetFileName(path) + ": ZIP を開けません";
                }
                var sb = new StringBuilder($"{Path.GetFileName(path)}（{sizeMb} MB・ZIP の中のファイル {entries.Count} 個）\n\n");
                foreach (var entry in entries)
                {
                    sb.Append($"{entry.Name}（{entry.Data.Length} バイト）\n");
                }
                // Every entry is listed with its size, but only entries with these extensions have
                // their contents decoded and shown.
                string[] textExts = [".kml", ".prj", ".cpg", ".acrs", ".txt", ".xml", ".json", ".geojson", ".csv"];
                foreach (var entry in entries.Where(e => textExts.Contains(Path.GetExtension(e.Name).ToLowerInvariant())))
                {
                    // Each text entry is cut to its first 262144 bytes before decoding, bounding
                    // the preview size.
                    var data = entry.Data.Length > 262144 ? entry.Data[..262144] : entry.Data;
                    var text = TextEncodings.DecodeData(data).Item1;
                    sb.Append($"\n■ {entry.Name}\n{text}\n");
                }
                return sb.ToString();
            }

            var info = new FileInfo(path);
            using var stream = File.OpenRead(path);
            // For a 300,000-byte file with the default limit, start is 197,600 and the last
            // 102,400 bytes are read. Files no larger than the limit are read whole from offset 0.
            var start = Math.Max(0L, info.Length - limit);
            stream.Seek(start, SeekOrigin.Begin);
            var bytes = new byte[info.Length - start];
            var filled = 0;
            // Loops because `Read` may return fewer bytes than requested, and stops at end of
            // stream.
            while (filled < bytes.Length)
            {
                var count = stream.Read(bytes, filled, bytes.Length - filled);
                if (count <= 0) break;
                filled += count;
            }
            if (start > 0)
            {
                // 途中から読んだときは最初の改行までの欠けた行を捨てる
                var newline = Array.IndexOf(bytes, (byte)'\n');
                // If there is no newline, or it is the last byte, the bytes are kept as read.
                if (newline >= 0 && newline + 1 < bytes.Length)
                    bytes = bytes[(newline + 1)..];
            }
            var (decoded, encodingName) = TextEncodings.DecodeData(bytes);
            // `limit / 1024` turns the default 102400 into "100 KB". Whole files show the exact
            // byte count instead.
            var header = start > 0
                ? $"{Path.GetFileName(path)}（{info.Length / 1e6:F1} MB）の末尾 {limit / 1024} KB を表示しています（{encodingName}）\n\n"
                : $"{Path.GetFileName(path)}（{info.Length:N0} バイト・{encodingName}）\n\n";
            // A null decode result is shown as a fixed message rather than an empty preview.
            return header + (decoded ?? "（文字として読めませんでした）");
        }
        catch (Exception ex)
        {
            // Every failure, including a missing file or no access, becomes returned text, so
            // callers never receive an exception.
            return "読めませんでした: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ShowInputMap()
    {
        if (!CanShowInputMap) return;
        try
        {
            // Map errors are logged with full detail and shown briefly in the status line instead
            // of being thrown.
            ShowOnMap?.Invoke(new ConversionMapData(_session.InputFeatureSetForMap(), _session.EffectiveInputRef));
        }
        catch (Exception ex)
        {
            Log.Error($"入力の地図表示で例外: {ex}");
            Status = "地図に出せませんでした: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ApplyDraft()
    {
        if (!HasInput) return;
        // The order matters: settings go to the session first, then the draft, so
        // `_session.ApplyDraft` sees both up to date.
        PushSettingsToSession();
        PullDraftToSession();
        _session.ApplyDraft();
        Status = _session.InputCRSIsUnset ? "入力座標系がまだ未設定です。" : "追加情報を反映しました。";
        _refreshingColumns = true;
        try
        {
            RefreshFromSession();
        }
        finally
        {
            _refreshingColumns = false;
        }
    }

    [RelayCommand]
    private void ClearDraft()
    {
        if (!HasInput) return;
        // The empty draft is shown on screen and then applied at once, so clearing takes effect
        // without a separate apply.
        _session.Draft = new AdditionalInfoDraft();
        PushDraftToUi();
        ApplyDraft();
    }

    [RelayCommand]
    private void SaveDraftAsSidecar()
    {
        if (!HasInput) return;
        // Pulls the draft so the saved sidecar reflects the sheet as shown, and clears the session
        // error so only this save's outcome is reported. The file goes under the app data
        // directory.
        PullDraftToSession();
        _session.ErrorMessage = null;
        _session.SaveDraftAsSidecar(IxbeVoDesktop.AppDataDirectory);
        var error = _session.ErrorMessage;
        if (error is not null)
        {
            SetError(error);
            Status = error;
        }
        else
        {
            Status = "補足ファイルを保存しました: " + _session.SavedParameterSidecarPath;
        }
        // The saved-path display follows the session's path whether or not an error was reported.
        HasSavedSidecar = _session.SavedParameterSidecarPath is not null;
        var savedPath = _session.SavedParameterSidecarPath;
        SavedSidecarText = savedPath is not null ? "保存先: " + savedPath : "";
        RefreshLogs();
    }
}
