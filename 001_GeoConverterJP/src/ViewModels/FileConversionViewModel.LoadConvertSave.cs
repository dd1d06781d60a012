using CommunityToolkit.Mvvm.ComponentModel;

namespace GeoConverterJP.ViewModels;

/// <summary>
/// ファイル変換モード ViewModel。ファイル読込・座標変換・保存を担当。
/// </summary>
public partial class FileConversionViewModel : ObservableObject
{
    /// <summary>DXF 出力で X 軸を北方向に取るか。</summary>
    [ObservableProperty]
    private bool dxfXAxisNorth = false;

    /// <summary>FGD 読込時にすべての要素を読み込むか。</summary>
    [ObservableProperty]
    private bool fgdReadAll = false;

    /// <summary>読込時に除外した件数。</summary>
    [ObservableProperty]
    private int skippedCount;

    /// <summary>除外が 1 件以上あるか（UI 表示制御用）。</summary>
    [ObservableProperty]
    private bool hasSkipped;

    /// <summary>自動判別した入力ファイルのエンコーディング名（例: "UTF-8 with BOM", "Shift_JIS"）。</summary>
    [ObservableProperty]
    private string detectedEncoding = "UTF-8";

    /// <summary>エンコーディングの判別結果があるか（UI 表示制御用）。</summary>
    [ObservableProperty]
    private bool hasDetectedEncoding;

    /// <summary>CSV 入力パネルの緯度列ラベル。</summary>
    [ObservableProperty]
    private string latColumnLabel = "緯度[degree](WGS-84)";

    /// <summary>CSV 入力パネルの経度列ラベル。</summary>
    [ObservableProperty]
    private string lonColumnLabel = "経度[degree](WGS-84)";

    /// <summary>CSV ファイル選択時の自動判別結果を表示するための注記。</summary>
    [ObservableProperty]
    private string autoColumnNote = "";

    /// <summary>AutoColumnNote を表示するか（UI 表示制御用）。</summary>
    [ObservableProperty]
    private bool hasAutoColumnNote = true;

    /// <summary>列の入れ替えボタンの表示制御フラグ。</summary>
    [ObservableProperty]
    private bool showSwapButton;

    /// <summary>メッシュコード列のヘッダ候補ラベル。</summary>
    [ObservableProperty]
    private string meshCandidateText = "";

    /// <summary>候補ラベルが 1 件以上あるか（UI 表示制御用）。</summary>
    [ObservableProperty]
    private bool hasMeshCandidate;

    /// <summary>メッシュコード列が見つかったか。</summary>
    [ObservableProperty]
    private bool hasMeshColumn;

    /// <summary>メッシュコードを中心座標として扱うか。</summary>
    [ObservableProperty]
    private bool meshCodeCenter;

    /// <summary>位置合わせが必要か。</summary>
    [ObservableProperty]
    private bool needsAlignment;

    /// <summary>直近の座標変換で実施した Helmert 変換の有無。</summary>
    [ObservableProperty]
    private bool hasHelmert;

    /// <summary>座標変換ボタンのラベル。</summary>
    [ObservableProperty]
    private string helmertButtonText = "座標変換";

    /// <summary>座標の表示形式。</summary>
    [ObservableProperty]
    private string coordinateDisplayMode = "0";

    /// <summary>CSV 入力時の緯度列番号。</summary>
    [ObservableProperty]
    private string? latitudeColumn = "0";

    /// <summary>CSV 入力時の経度列番号。</summary>
    [ObservableProperty]
    private string? longitudeColumn = "1";

    /// <summary>CSV 入力時の高さ列番号。</summary>
    [ObservableProperty]
    private string heightColumn = "0";

    /// <summary>CSV 入力時の名前列番号。</summary>
    [ObservableProperty]
    private string nameColumn = "0";

    /// <summary>CSV 入力時のメッシュコード列番号。</summary>
    [ObservableProperty]
    private string meshCodeColumn = "0";

    /// <summary>下書き: 出力測地系。</summary>
    [ObservableProperty]
    private string draftDatum = "JGD2011";

    /// <summary>下書き: 平面直角座標系。</summary>
    [ObservableProperty]
    private string draftSystem = "1";

    /// <summary>下書き: UTM ゾーン。</summary>
    [ObservableProperty]
    private decimal draftZone = 54;

    /// <summary>下書き: バリアント。</summary>
    [ObservableProperty]
    private string draftVariant = "Np";

    /// <summary>下書き: 軸順序。</summary>
    [ObservableProperty]
    private string draftAxisOrder = "standard";

    /// <summary>下書き: 出力高さ基準。</summary>
    [ObservableProperty]
    private string draftHeightDatum = "Np";

    /// <summary>下書き: T.P. へのオフセット。</summary>
    [ObservableProperty]
    private string draftOffsetToTP = "0";

    /// <summary>下書き: ジオイドモデル。</summary>
    [ObservableProperty]
    private string draftGeoid = "Gsigeo2011";

    /// <summary>下書き: エポック。</summary>
    [ObservableProperty]
    private string draftEpoch = "2011.0";

    /// <summary>下書き: 測量日。</summary>
    [ObservableProperty]
    private string draftSurveyDate = "";

    /// <summary>下書き: 高さの改定。</summary>
    [ObservableProperty]
    private string draftHeightRev = "2011.0";
}
