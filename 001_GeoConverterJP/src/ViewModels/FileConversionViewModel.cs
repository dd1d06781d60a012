/*
 * Keeps the input coordinate-system controls and the output coordinate-system lists in step with
 * references passed in from outside. SyncInputRef fills the datum and zone controls from a
 * reference, unless a declared reference is present, and raises _syncingInputUi only while that
 * fill runs. SyncOutputRefs rebuilds the full output list and selects its first item. When an
 * input is loaded it also refreshes the targets and preview, and it then rebuilds the displayed
 * list. The displayed list holds either every output reference or only the selected target,
 * depending on RequiresTargetRef.
 */
using System.Collections.Generic;
using System.Linq;
using GeoConverterJP.Services;
using GeoConverterJP.Formats;
using Avalonia.Platform.Storage;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GeoConverterJP.ViewModels;
public partial class FileConversionViewModel : ObservableObject
{
  private bool _syncingAxis;
  /// <summary>
  /// True only while ShowInputRefInUi writes the input controls, and reset in its finally block.
  /// </summary>
  private bool _syncingInputUi;
  private readonly AppSettings _settings;
  private readonly FileConversionSession _session;

  [ObservableProperty] private DatumOption selectedInputDatum;
  [ObservableProperty] private Choice<ZoneKind> selectedInputZoneKind;
  [ObservableProperty] private decimal inputZoneNumber;
  [ObservableProperty] private bool hasDeclaredRef;
  [ObservableProperty] private bool hasInputSidecar;
  [ObservableProperty] private bool hasInput;
  [ObservableProperty] private bool inputCrsIsUnset;
  [ObservableProperty] private bool canShowInputMap;
  [ObservableProperty] private bool missingInfoIsOrange;
  [ObservableProperty] private int unfilledInfoCount;
  [ObservableProperty] private bool hasMapResult;
  [ObservableProperty] private bool inputIsCsv;
  [ObservableProperty] private bool inputIsDxf;
  [ObservableProperty] private bool inputIsFgd;
  [ObservableProperty] private bool inputIsOther;
  [ObservableProperty] private bool inputIsWgs84Fixed;
  [ObservableProperty] private bool showDisplayMode;
  [ObservableProperty] private bool dxfXAxisNorth;
  [ObservableProperty] private bool fgdReadAll;
  [ObservableProperty] private int skippedCount;
  [ObservableProperty] private bool hasSkipped;
  [ObservableProperty] private bool hasDetectedEncoding;
  [ObservableProperty] private bool hasAutoColumnNote;
  [ObservableProperty] private bool showSwapButton;
  [ObservableProperty] private bool hasMeshCandidate;
  [ObservableProperty] private bool hasMeshColumn;
  [ObservableProperty] private bool needsAlignment;
  [ObservableProperty] private bool hasHelmert;

  public const string NoColumn = "（なし）";

  [ObservableProperty] private string latitudeColumn;
  [ObservableProperty] private string longitudeColumn;
  [ObservableProperty] private bool showCrs;
  [ObservableProperty] private bool showAxis;
  [ObservableProperty] private bool showHeight;
  [ObservableProperty] private bool showEpoch;
  [ObservableProperty] private bool showEncoding;
  [ObservableProperty] private bool crsRequired;
  [ObservableProperty] private bool axisRequired;
  [ObservableProperty] private bool heightRequired;
  [ObservableProperty] private bool epochRequired;
  [ObservableProperty] private bool encodingRequired;
  [ObservableProperty] private bool hasRequiredItems;
  [ObservableProperty] private bool hasOptionalItems;
  [ObservableProperty] private bool hasSavedSidecar;

  private AdditionalInfoDraft _draftSnapshot;

  [ObservableProperty] private OutputRefItem selectedOutputRef;
  [ObservableProperty] private Choice<GeoFileFormat> selectedOutputFormat;
  [ObservableProperty] private Choice<CsvWriteMode> selectedCsvMode;
  [ObservableProperty] private Choice<OutputEncodingChoice> selectedEncodingChoice;
  [ObservableProperty] private Choice<int> selectedMeshDigits;
  [ObservableProperty] private Choice<string> selectedOutputHeightRev;
  [ObservableProperty] private bool writesSidecar;
  [ObservableProperty] private bool isConverting;
  [ObservableProperty] private bool cancelRequested;
  [ObservableProperty] private double progress;
  [ObservableProperty] private string errorMessage;
  [ObservableProperty] private bool hasError;
  [ObservableProperty] private bool errorOpensAdditionalInfo;
  [ObservableProperty] private bool errorOpensBook;
  [ObservableProperty] private string lastOutputPath;
  [ObservableProperty] private bool conversionCompleted;
  [ObservableProperty] private bool hasCompletedCcq;
  [ObservableProperty] private bool hasCompletedSidecar;

  private bool _pushingDraft;
  private bool _refreshingColumns;

  // 宣言された座標系があるときは、入力座標系の UI へ反映しない。
  public void SyncInputRef(CoordRef r)
  {
    // A declared reference takes priority, so the controls keep whatever they already show.
    if (HasDeclaredRef)
    {
      return;
    }
    ShowInputRefInUi(r);
  }
  [ObservableProperty] private OutputRefItem selectedTargetRef;

  public bool InputRefUiEnabled
  {
    get => _inputRefUiEnabled;
    // Both dependent properties are derived from this value, so their change notices are raised
    // only when SetProperty reports an actual change.
    private set
    {
      if (SetProperty(ref _inputRefUiEnabled, value))
      {
        OnPropertyChanged(nameof(InputRefUiNote));
        OnPropertyChanged(nameof(InputZoneNumberEnabled));
      }
    }
  }
  public string InputRefUiNote => InputRefUiEnabled
    ? "（変換画面の行 1 と同じ。変えられます）"
    : "（宣言が優先。変えるには追加情報で）";

  // 入力座標系の UI（測地系・ゾーン欄）を、この値で埋める。
  private void ShowInputRefInUi(CoordRef r)
  {
    // Set before any property write, so every change raised during the fill happens with the flag
    // on.
    _syncingInputUi = true;
    try
    {
      // When no datum option matches r.Datum, the current selection is left unchanged.
      var datum = InputDatums.FirstOrDefault(o => o.Value == r.Datum);
      if (datum is not null) SelectedInputDatum = datum;
      // UTM zones (fixed or auto) map to the Utm choice, and every other kind except Geographic
      // becomes Jp. For example, a UtmAuto zone shows the Utm choice.
      var kind = r.Zone.Kind switch
      {
        ZoneKind.Geographic => ZoneKind.Geographic,
        ZoneKind.Utm or ZoneKind.UtmAuto => ZoneKind.Utm,
        _ => ZoneKind.Jp
      };
      // First throws if ZoneKinds has no entry for the mapped kind. The finally block still clears
      // the flag in that case.
      SelectedInputZoneKind = ZoneKinds.First(z => z.Value == kind);
      // A fixed zone number wins. A plane-rectangular reference without one falls back to the
      // default zone from settings. For Geographic or Utm without a fixed number, InputZoneNumber
      // keeps its previous value.
      if (r.Zone.FixedNumber is { } fixedNo)
      {
        InputZoneNumber = fixedNo;
      }
      else if (kind == ZoneKind.Jp)
      {
        InputZoneNumber = _settings.DefaultZone;
      }
    }
    finally
    {
      _syncingInputUi = false;
    }
  }

  public void SyncOutputRefs(IReadOnlyList<CoordRef> refs)
  {
    // An empty list leaves the existing output references, selection and count text untouched.
    if (refs.Count == 0)
    {
      return;
    }
    OutputRefs.Clear();
    foreach (var r in refs)
    {
      OutputRefs.Add(new OutputRefItem(r));
    }
    // The selection is reset to the first item on every sync, so an earlier choice is not kept.
    SelectedOutputRef = OutputRefs.FirstOrDefault();
    // RefreshDisplayedOutputRefs, called below, overwrites this text when RequiresTargetRef is
    // true.
    OutputRefCountText = $"出力座標系 ({OutputRefs.Count}系)";
    // Targets and preview are refreshed only when an input is loaded.
    if (HasInput)
    {
      RefreshTargets();
      RefreshOutputPreview();
    }
    // Runs last so the displayed list reflects the rebuilt OutputRefs and any target chosen by
    // RefreshTargets.
    RefreshDisplayedOutputRefs();
  }

  // 表示する出力座標系を、RequiresTargetRef のときは「書き出す座標系」の単一選択に合わせる。
  private void RefreshDisplayedOutputRefs()
  {
    // Rebuilt from scratch on each call, so no earlier entries remain.
    DisplayedOutputRefs.Clear();
    if (RequiresTargetRef)
    {
      // With a target required but none selected, the displayed list stays empty. With three
      // references and a selected target, only that one item is shown.
      if (SelectedTargetRef is not null)
      {
        DisplayedOutputRefs.Add(SelectedTargetRef);
      }
      OutputRefCountText = "書き出す座標系（他の系は書きません）";
    }
    else
    {
      foreach (var r in OutputRefs)
      {
        DisplayedOutputRefs.Add(r);
      }
      OutputRefCountText = $"出力座標系 ({OutputRefs.Count}系)";
    }
  }
}
