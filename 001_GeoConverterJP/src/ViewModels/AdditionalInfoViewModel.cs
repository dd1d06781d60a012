/*
 * The additional-information window's view model. It holds no state of its own: every member reads
 * and writes the FileConversionViewModel it is handed (its Draft*, Show*, *Required, output sidecar
 * and command members), under the names AdditionalInfoWindow.axaml binds. Change notices of the
 * wrapped model are passed on under those names.
 */
using System.Collections.Generic;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using GeoConverterJP.Formats;
using GeoConverterJP.ViewModels;

namespace GeoConverterJP.Views.Dialogs;

/// <summary>追加情報ウィンドウの表示用。値はすべてファイル変換画面のものを読み書きする。</summary>
public sealed class AdditionalInfoViewModel : ObservableObject
{
    /// <summary>
    /// The wrapped screen model. Every property below reads or writes through it, so this class
    /// stores no values of its own.
    /// </summary>
    private readonly FileConversionViewModel _vm;

    // ファイル変換画面の名前 → この画面の名前
    private static readonly Dictionary<string, string[]> Names = new()
    {
        [nameof(FileConversionViewModel.InfoSheetIntro)] = [nameof(Topic)],
        [nameof(FileConversionViewModel.HasRequiredItems)] = [nameof(HasItems)],
        [nameof(FileConversionViewModel.HasOptionalItems)] = [nameof(HasOptional)],
        [nameof(FileConversionViewModel.ShowCrs)] = [nameof(HasCrs)],
        [nameof(FileConversionViewModel.ShowAxis)] = [nameof(HasAxis)],
        [nameof(FileConversionViewModel.ShowHeight)] = [nameof(HasElevation)],
        [nameof(FileConversionViewModel.ShowEpoch)] = [nameof(HasEpoch)],
        [nameof(FileConversionViewModel.ShowEncoding)] = [nameof(HasEncoding)],
        [nameof(FileConversionViewModel.CrsRequired)] = [nameof(CrsRequired)],
        [nameof(FileConversionViewModel.AxisRequired)] = [nameof(AxisRequired)],
        [nameof(FileConversionViewModel.HeightRequired)] = [nameof(ElevationRequired)],
        [nameof(FileConversionViewModel.EpochRequired)] = [nameof(EpochRequired)],
        [nameof(FileConversionViewModel.EncodingRequired)] = [nameof(EncodingRequired)],
        [nameof(FileConversionViewModel.SelectedDraftDatum)] = [nameof(GeodeticKey)],
        [nameof(FileConversionViewModel.DraftIsJgd2024)] = [nameof(ShowCorrection)],
        [nameof(FileConversionViewModel.SelectedDraftVariant)] = [nameof(CorrectionKey)],
        [nameof(FileConversionViewModel.InputIsWgs84Fixed)] = [nameof(IsGeographic)],
        [nameof(FileConversionViewModel.SelectedDraftSystem)] = [nameof(CoordinateKey)],
        [nameof(FileConversionViewModel.DraftNeedsZone)] = [nameof(HasZone)],
        [nameof(FileConversionViewModel.DraftZoneLabel)] = [nameof(ZoneLabel)],
        [nameof(FileConversionViewModel.DraftZone)] = [nameof(ZoneNumber)],
        [nameof(FileConversionViewModel.SelectedDraftAxis)] = [nameof(OrderKey)],
        [nameof(FileConversionViewModel.SelectedDraftHeight)] = [nameof(ElevationReferenceKey)],
        [nameof(FileConversionViewModel.DraftIsSpecialHeight)] = [nameof(HasTpDelta)],
        [nameof(FileConversionViewModel.DraftOffsetToTP)] = [nameof(TpDeltaText)],
        [nameof(FileConversionViewModel.DraftHeightHasGeoid)] = [nameof(HasGeoid)],
        [nameof(FileConversionViewModel.SelectedDraftGeoid)] = [nameof(GeoidModelKey)],
        [nameof(FileConversionViewModel.SelectedDraftEpoch)] = [nameof(FrameKey)],
        [nameof(FileConversionViewModel.DraftSurveyDate)] = [nameof(ObservationDateText)],
        [nameof(FileConversionViewModel.SelectedDraftHeightRev)] = [nameof(ElevationFrameKey)],
        [nameof(FileConversionViewModel.SelectedDraftEncoding)] = [nameof(EncodingKey)],
        [nameof(FileConversionViewModel.IsConverting)] = [nameof(IsBusy)],
        [nameof(FileConversionViewModel.SavedSidecarText)] = [nameof(OutputButtonHint)],
        [nameof(FileConversionViewModel.HasSavedSidecar)] = [nameof(HasOutputButtonHint)],
        [nameof(FileConversionViewModel.WritesSidecar)] = [nameof(WriteSidecar)],
        [nameof(FileConversionViewModel.OutputSidecarTitle)] = [nameof(OutputTopic)],
        [nameof(FileConversionViewModel.OutputSurveyDate)] = [nameof(OutputObservationDateText)],
        [nameof(FileConversionViewModel.SelectedOutputHeightRev)] = [nameof(OutputElevationFrameKey)],
        [nameof(FileConversionViewModel.OutputNote)] = [nameof(Note)],
    };

    /// <summary>
    /// The subscription is made once, here. Nothing is raised at construction, so a binding sees
    /// the current values only when it first reads them.
    /// </summary>
    public AdditionalInfoViewModel(FileConversionViewModel vm)
    {
        _vm = vm;
        // Only names listed in Names are passed on. The choice lists (DraftDatumChoices and the
        // rest), OutputSidecarPreview and SaveDraftAsSidecarCommand are not listed, so
        // GeodeticKeys, Rows or SaveCommand raise no notice here; a binding keeps the value it
        // read when it was attached.
        vm.PropertyChanged += (_, e) =>
        {
            // A null PropertyName fails the `{ } name` pattern, and an empty one has no key in
            // Names, so an "all properties changed" notice from the wrapped model is not passed
            // on. Example: SelectedDraftDatum changes, so GeodeticKey is raised.
            if (e.PropertyName is { } name && Names.TryGetValue(name, out var mine))
            {
                // Each table entry is an array, so one source name can raise several names here;
                // every entry shown lists exactly one.
                foreach (var n in mine) OnPropertyChanged(n);
            }
        };
    }

    // ── 入力: 不足情報 ──
    public string Topic => _vm.InfoSheetIntro;
    /// <summary>
    /// HasItems and HasOptional tell the window whether the wrapped model has any required or
    /// optional missing items to show.
    /// </summary>
    public bool HasItems => _vm.HasRequiredItems;
    public bool HasOptional => _vm.HasOptionalItems;

    /// <summary>
    /// Section visibility comes from the wrapped Show* flags. ShowHeight is exposed as
    /// HasElevation.
    /// </summary>
    public bool HasCrs => _vm.ShowCrs;
    public bool HasAxis => _vm.ShowAxis;
    public bool HasElevation => _vm.ShowHeight;
    public bool HasEpoch => _vm.ShowEpoch;
    public bool HasEncoding => _vm.ShowEncoding;

    /// <summary>
    /// These flags mark which shown sections are required. HeightRequired is exposed as
    /// ElevationRequired.
    /// </summary>
    public bool CrsRequired => _vm.CrsRequired;
    public bool AxisRequired => _vm.AxisRequired;
    public bool ElevationRequired => _vm.HeightRequired;
    public bool EpochRequired => _vm.EpochRequired;
    public bool EncodingRequired => _vm.EncodingRequired;

    // 座標参照系
    public IReadOnlyList<Choice<string>> GeodeticKeys => _vm.DraftDatumChoices;
    /// <summary>
    /// The value goes to the wrapped setter unchanged. The wrapped model raises SelectedDraftDatum,
    /// which comes back through Names as GeodeticKey.
    /// </summary>
    public Choice<string> GeodeticKey { get => _vm.SelectedDraftDatum; set => _vm.SelectedDraftDatum = value; }
    public bool ShowCorrection => _vm.DraftIsJgd2024;
    public IReadOnlyList<Choice<string>> CorrectionKeys => _vm.DraftVariantChoices;
    public Choice<string> CorrectionKey { get => _vm.SelectedDraftVariant; set => _vm.SelectedDraftVariant = value; }
    /// <summary>WGS84 経緯度固定の形式は座標系（平面直角・UTM）を選ばない。</summary>
    public bool IsGeographic => _vm.InputIsWgs84Fixed;
    public IReadOnlyList<Choice<string>> CoordinateKeys => _vm.DraftSystemChoices;
    public Choice<string> CoordinateKey { get => _vm.SelectedDraftSystem; set => _vm.SelectedDraftSystem = value; }
    public bool HasZone => _vm.DraftNeedsZone;
    /// <summary>
    /// ZoneLabel is read only. It follows DraftZoneLabel through the Names table.
    /// </summary>
    public string ZoneLabel => _vm.DraftZoneLabel;
    /// <summary>NumericUpDown は空にできるので null は元の値のまま。</summary>
    public decimal? ZoneNumber { get => _vm.DraftZone; set { if (value is { } v) _vm.DraftZone = v; } }

    // 軸
    public IReadOnlyList<Choice<string>> OrderKeys => _vm.DraftAxisChoices;
    public Choice<string> OrderKey { get => _vm.SelectedDraftAxis; set => _vm.SelectedDraftAxis = value; }

    // 高さ
    public IReadOnlyList<Choice<string>> ElevationReferenceKeys => _vm.DraftHeightChoices;
    public Choice<string> ElevationReferenceKey { get => _vm.SelectedDraftHeight; set => _vm.SelectedDraftHeight = value; }
    public bool HasTpDelta => _vm.DraftIsSpecialHeight;
    /// <summary>
    /// A cleared text box can send null; it is stored as "", so the wrapped string is never set to
    /// null from here. The same rule holds for the other text setters below.
    /// </summary>
    public string TpDeltaText { get => _vm.DraftOffsetToTP; set => _vm.DraftOffsetToTP = value ?? ""; }
    public bool HasGeoid => _vm.DraftHeightHasGeoid;
    public IReadOnlyList<Choice<string>> GeoidModelKeys => _vm.DraftGeoidChoices;
    public Choice<string> GeoidModelKey { get => _vm.SelectedDraftGeoid; set => _vm.SelectedDraftGeoid = value; }

    // 元期
    public IReadOnlyList<Choice<string>> FrameKeys => _vm.DraftEpochChoices;
    public Choice<string> FrameKey { get => _vm.SelectedDraftEpoch; set => _vm.SelectedDraftEpoch = value; }
    /// <summary>
    /// Survey date text goes to DraftSurveyDate, with null stored as "".
    /// </summary>
    public string ObservationDateText { get => _vm.DraftSurveyDate; set => _vm.DraftSurveyDate = value ?? ""; }
    public IReadOnlyList<Choice<string>> ElevationFrameKeys => _vm.DraftHeightRevChoices;
    public Choice<string> ElevationFrameKey { get => _vm.SelectedDraftHeightRev; set => _vm.SelectedDraftHeightRev = value; }

    // 文字コード
    public IReadOnlyList<Choice<string>> EncodingKeys => _vm.DraftEncodingChoices;
    public Choice<string> EncodingKey { get => _vm.SelectedDraftEncoding; set => _vm.SelectedDraftEncoding = value; }

    // 補足ファイルとして保存
    public ICommand SaveCommand => _vm.SaveDraftAsSidecarCommand;
    /// <summary>
    /// IsBusy mirrors IsConverting, so the window can tell when a conversion is running.
    /// </summary>
    public bool IsBusy => _vm.IsConverting;
    public string OutputButtonHint => _vm.SavedSidecarText;
    public bool HasOutputButtonHint => _vm.HasSavedSidecar;

    // ── 出力: 補足ファイル ──
    public bool WriteSidecar { get => _vm.WritesSidecar; set => _vm.WritesSidecar = value; }
    public string OutputTopic => _vm.OutputSidecarTitle;
    /// <summary>
    /// Rows is not in Names, so the preview list is read only when the binding is set up.
    /// </summary>
    public IReadOnlyList<SidecarStatusRow> Rows => _vm.OutputSidecarPreview;
    public string OutputObservationDateText { get => _vm.OutputSurveyDate; set => _vm.OutputSurveyDate = value ?? ""; }
    /// <summary>
    /// The output side uses the wrapped HeightRevChoices, not the DraftHeightRevChoices list used
    /// for input at ElevationFrameKeys.
    /// </summary>
    public IReadOnlyList<Choice<string>> OutputElevationFrameKeys => _vm.HeightRevChoices;
    public Choice<string> OutputElevationFrameKey { get => _vm.SelectedOutputHeightRev; set => _vm.SelectedOutputHeightRev = value; }
    /// <summary>
    /// Note writes OutputNote, with null stored as "".
    /// </summary>
    public string Note { get => _vm.OutputNote; set => _vm.OutputNote = value ?? ""; }
}
