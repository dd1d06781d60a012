/*
 * Holds the conversion screen's state as plain fields, with no methods. The CommunityToolkit.Mvvm
 * source generator turns each [ObservableProperty] field into a public property that raises change
 * notifications, so bindings update when a value changes. That is why the class must stay partial.
 * Only the starting values are set here.
 */
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GeoConverterJP.ViewModels;

public partial class FileConversionViewModel : ObservableObject
{
    [ObservableProperty]
    private string draftEncoding = "Shift_JIS";

    /// <summary>
    /// Starts true, so the screen opens in its empty state.
    /// </summary>
    [ObservableProperty]
    private bool draftIsEmpty = true;

    /// <summary>
    /// The Show flags and the Required flags below all default to false, so no optional or required
    /// setting is shown or demanded at first.
    /// </summary>
    [ObservableProperty]
    private bool showCrs;

    [ObservableProperty]
    private bool showAxis;

    [ObservableProperty]
    private bool showHeight;

    [ObservableProperty]
    private bool showEpoch;

    [ObservableProperty]
    private bool showEncoding;

    [ObservableProperty]
    private bool crsRequired;

    [ObservableProperty]
    private bool axisRequired;

    [ObservableProperty]
    private bool heightRequired;

    [ObservableProperty]
    private bool epochRequired;

    [ObservableProperty]
    private bool encodingRequired;

    /// <summary>
    /// Both summary flags start false, which agrees with the all-false flags above.
    /// </summary>
    [ObservableProperty]
    private bool hasRequiredItems;

    [ObservableProperty]
    private bool hasOptionalItems;

    [ObservableProperty]
    private string infoSheetIntro = GeoInfoStrings.NoReferenceRecovery;

    [ObservableProperty]
    private string savedSidecarText = "原本はありません。";

    [ObservableProperty]
    private bool hasSavedSidecar;

    [ObservableProperty]
    private OutputRefItem? selectedOutputRef;

    [ObservableProperty]
    private string outputRefCountText = $"候補：{GeoInfoStrings.DefaultOutputRefCandidateCount}件";

    /// <summary>
    /// Each Choice pairs a display label with its value; the defaults select SIMA output, standard
    /// CSV mode, Shift-JIS encoding, mesh digits 10 and height revision "1.0000".
    /// </summary>
    [ObservableProperty]
    private Choice<GeoFileFormat> selectedOutputFormat = new("SIMA 標準.sim", GeoFileFormat.Sim);

    [ObservableProperty]
    private Choice<CsvWriteMode> selectedCsvMode = new("標準", CsvWriteMode.Standard);

    [ObservableProperty]
    private Choice<OutputEncodingChoice> selectedEncodingChoice = new("Shift-JIS", OutputEncodingChoice.ShiftJis);

    [ObservableProperty]
    private Choice<int> selectedMeshDigits = new("10cm", 10);

    [ObservableProperty]
    private Choice<string> selectedOutputHeightRev = new("水準値改定なし", "1.0000");

    [ObservableProperty]
    private OutputRefItem? selectedTargetRef;

    [ObservableProperty]
    private string outputFolder = "出力先フォルダが未設定です";

    [ObservableProperty]
    private string outputFolderName = "—";

    [ObservableProperty]
    private string outputFileName = "未設定";

    /// <summary>
    /// Starts true, so sidecar output is on by default.
    /// </summary>
    [ObservableProperty]
    private bool writesSidecar = true;

    [ObservableProperty]
    private string outputSurveyDate = string.Empty;

    [ObservableProperty]
    private string outputNote = string.Empty;

    /// <summary>
    /// Starts with nothing converting, no cancel request and progress at 0.
    /// </summary>
    [ObservableProperty]
    private bool isConverting;

    [ObservableProperty]
    private bool cancelRequested;

    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private string progressText = "待機中";
}
