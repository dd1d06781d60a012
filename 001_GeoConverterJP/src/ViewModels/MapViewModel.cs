/*
 * Drives the map screen, which has two modes. Conversion mode pins a WGS84 point, its converted
 * counterpart and the raw input, joined by a route line. Simulation mode converts a preset centre
 * point from the settings. File-conversion results and imported item lists replace the pin view
 * until they are closed. Every drawing path builds a MapOverlay and sends it through Publish,
 * which stores it in LastOverlay and raises OverlayChanged. State is mirrored both ways with
 * AppSettings, and the _syncingSettings flag stops a write from echoing back through
 * OnSettingsChanged or the property change handlers.
 */
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using GeoConverterJP.Views.Dialogs;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxbeVo.Desktop;
using IxbeVo.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace GeoConverterJP.ViewModels;

/// <summary>
/// 地図画面のモデル。画面は「変換」と「シミュレーション」の 2 種類で、モード列で切り替える。
///
/// シミュレーション：設定のシミュレーション中心座標から、設定の表示座標系へ変換したものを地図中央に据える。
/// 変換：変換画面で読み込んだ座標（WGS84 と変換先）を載せる。画面を開いただけでは仮の位置を表示し、
/// 本物は変換画面の変換時に ShowConversionLocation で載せる。
/// </summary>
public partial class MapViewModel : ObservableObject
{
    /// <summary>
    /// Invariant culture keeps the decimal separator fixed in every formatted number and timestamp,
    /// whatever the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // 地図スタイル・結果件数の上限
    private static readonly string[] StyleKinds = ["std", "pale", "seamlessphoto", "osm", "g-road", "g-sat", "g-hybrid"];
    /// <summary>
    /// Matches StyleKinds index for index, because MapStyleIndex selects from both arrays; adding a
    /// style means adding it to both at the same position.
    /// </summary>
    private static readonly string[] StyleNames = ["標準", "淡色", "写真", "OSM", "Google", "G写真", "G混合"];
    /// <summary>
    /// Allowed values for the item limit. A stored value outside this list is read as the first
    /// entry, and CycleMaxItems wraps from the last entry back to the first.
    /// </summary>
    public static readonly int[] LimitChoices = [512, 1024, 2048, 4096, 8192];
    private readonly AppSettings _settings;
    private readonly IxbeVoTransformer _transformer = new();

    /// <summary>変換画面から届いた最新の表示要求。無ければ null。</summary>
    private MapDisplayRequest? _conversionRequest;
    /// <summary>地図に出しているファイル変換の結果。</summary>
    private ConversionMapData? _fileData;
    /// <summary>設定との同期中は true（設定を書き戻さない）。</summary>
    private bool _syncingSettings;
    /// <summary>
    /// Incremented by every ShowMessage call, so a delayed clear only removes the message it showed
    /// itself.
    /// </summary>
    private int _messageSerial;

    /// <summary>
    /// Assigns the generated backing fields directly rather than the properties, so
    /// OnSelectedRefChanged and OnMapStyleIndexChanged do not run during construction and nothing
    /// is written back to the settings.
    /// </summary>
    public MapViewModel(AppSettings settings)
    {
        _settings = settings;
        selectedRef = settings.MapSecondRef;
        isTrackingUser = settings.MapTrackingEnabled;
        mapStyleIndex = Math.Clamp(settings.MapStyleIndex, 0, StyleKinds.Length - 1);
        displayMode = settings.IsSimulationMode ? MapDisplayMode.Simulation : MapDisplayMode.Conversion;
        settings.PropertyChanged += OnSettingsChanged;
        // Not awaited: the constructor returns at once, and the first display appears after the
        // engine wait inside InitialShowAsync.
        InitialShowAsync();
    }

    public bool IsConversionMode => DisplayMode == MapDisplayMode.Conversion;
    public bool IsPanelVisible => !IsShowingFileConversion;
    public bool HasWgs84 => Wgs84Coordinate != null;
    public bool HasTarget => TargetCoordinate != null;
    public bool HasMessage => Message != null;
    /// <summary>
    /// ApplyRequest also stores the placeholder request built by ShowDefaultConversionIfNeeded, so
    /// after the first conversion-mode display this is true even before a real request has arrived.
    /// </summary>
    private bool IsShowingConversionData => IsConversionMode && _conversionRequest != null;

    /// <summary>モード列に出す短い略称。</summary>
    public string ModeLabel => IsConversionMode ? "CNV" : "SIM";

    public string ModeIcon => IsConversionMode ? "mdi-vector-polyline" : "mdi-crosshairs-gps";

    /// <summary>変換行の見出し。変換画面から来た表示には番号を付ける。</summary>
    public string Row1Title => IsShowingConversionData ? "入力(1) WGS84" : "WGS84";

    /// <summary>同：変換先の測地系。</summary>
    public string Row2Title =>
        IsShowingConversionData ? "変換(2) " + SelectedRef.Datum.DisplayName()
                                : SelectedRef.Datum.DisplayName();

    /// <summary>いま使っているジオイド（2024 / 2011）。</summary>
    public string GeoidName => _settings.GeoidModel == "2011" ? "ジオイド2011" : "ジオイド2024";

    /// <summary>
    /// Shows a placeholder until a WGS84 coordinate has been set; the target row below shows its
    /// own placeholder while TargetCoordinate is null, including after a failed conversion.
    /// </summary>
    public string Wgs84PositionText => Wgs84Coordinate is { } c ? PositionText(c) : "位置を準備中...";
    public string Wgs84HeightText => HeightText(Wgs84Coordinate);
    public string TargetPositionText => TargetCoordinate is { } c ? PositionText(c) : "変換中...";
    public string TargetHeightText => HeightText(TargetCoordinate);
    public string ZoneChipText
    {
        get
        {
            // Only a positive zone number from the converted result counts. The auto kinds show
            // the resolved zone, so JpAuto with a result in zone 9 reads "Auto(9系)", while fixed
            // kinds show the number stored in SelectedRef.
            int? z = TargetCoordinate is { ZoneNumber: > 0 } t ? t.ZoneNumber : null;
            return SelectedRef.Zone.Kind switch
            {
                ZoneKind.Geographic => "地理",
                ZoneKind.Jp => $"{SelectedRef.Zone.Number}系",
                ZoneKind.JpAuto => z is int jpZone ? $"Auto({jpZone}系)" : "Auto",
                ZoneKind.Utm => $"UTM{SelectedRef.Zone.Number}",
                ZoneKind.UtmAuto => z is int utmZone ? $"UTM Auto({utmZone})" : "UTM Auto",
                _ => "地理",
            };
        }
    }

    /// <summary>
    /// Indexes with MapStyleIndex unchecked. The constructor and the settings handler clamp the
    /// index, and SetMapStyleKind and CycleMapStyle only produce valid indices.
    /// </summary>
    public string MapStyleKind => StyleKinds[MapStyleIndex];
    public string MapStyleName => StyleNames[MapStyleIndex];
    public bool IsGoogleStyle => GoogleMapTiles.IsGoogleKind(MapStyleKind);

    /// <summary>地図下部のクレジット表記（Google のスタイルのとき）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Attribution))]
    private string googleAttribution = "© Google";
    /// <summary>
    /// Google styles use the attribution text supplied from outside; the "osm" kind gets the
    /// OpenStreetMap credit and every other kind gets the GSI tile credit.
    /// </summary>
    public string Attribution => !IsGoogleStyle ? (MapStyleKind == "osm" ? "© OpenStreetMap contributors" : "地理院タイル") : GoogleAttribution;

    public string GoogleMapsApiKey => EmbeddedGoogleMapsKey.Value;

    /// <summary>Google のタイルを使えるか（API キーの有無）。</summary>
    public bool HasGoogleKey => GoogleMapsApiKey.Length > 0;

    /// <summary>追従の表示。</summary>
    public IBrush TrackingBrush => IsTrackingUser && !IsConversionMode
        ? new SolidColorBrush(Color.Parse("#1E78DC"))
        : ThemeInk.Text;

    /// <summary>
    /// Builds a new brush on every read, with one colour for errors and another for normal
    /// messages.
    /// </summary>
    public IBrush MessageBrush => new SolidColorBrush(Color.Parse(MessageIsError ? "#DC1E1E" : "#1E963C"));

    /// <summary>地図へ重ねる内容が変わったときに通知する。</summary>
    public event Action<MapOverlay>? OverlayChanged;
    /// <summary>
    /// Holds the overlay most recently passed to Publish, so a consumer can read the current
    /// drawing without waiting for the next event.
    /// </summary>
    public MapOverlay? LastOverlay { get; private set; }
    /// <summary>地図の画像を取り出す処理（ビュー側で設定する）。</summary>
    public Func<byte[]>? CaptureMap { get; set; }

    /// <summary>表示座標系の切り替え。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("Row2Title")]
    [NotifyPropertyChangedFor("ZoneChipText")]
    private CoordRef selectedRef;

    /// <summary>
    /// Tracking only affects the display in simulation mode; in conversion mode TrackingBrush stays
    /// the theme text colour even while this is true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("TrackingBrush")]
    private bool isTrackingUser;

    /// <summary>地図に出す WGS84 座標。SIM ではシミュレーション中心、CNV では変換入力を表示する。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("Wgs84PositionText")]
    [NotifyPropertyChangedFor("Wgs84HeightText")]
    [NotifyPropertyChangedFor("HasWgs84")]
    private MapCoordinate? wgs84Coordinate;

    /// <summary>表示座標系へ変換した結果。変換できないときは null。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("TargetPositionText")]
    [NotifyPropertyChangedFor("TargetHeightText")]
    [NotifyPropertyChangedFor("HasTarget")]
    [NotifyPropertyChangedFor("ZoneChipText")]
    private MapCoordinate? targetCoordinate;

    /// <summary>変換前の入力座標。CNV でだけ使い、SIM では null。</summary>
    [ObservableProperty]
    private MapCoordinate? inputCoordinate;

    /// <summary>
    /// Returns early while ApplyRequest sets the value under the sync flag, because ApplyRequest
    /// converts and publishes on its own. Otherwise it persists the new system, converts the
    /// current WGS84 point into it, and redraws the pins unless file-conversion results are being
    /// shown.
    /// </summary>
    partial void OnSelectedRefChanged(CoordRef value)
    {
        if (_syncingSettings) return;
        // When the change came from OnSettingsChanged the setting already equals the value, so
        // nothing is written and no loop forms.
        if (_settings.MapSecondRef != value) WriteSettings(() => _settings.MapSecondRef = value);
        if (Wgs84Coordinate is { } wgs)
            TargetCoordinate = Convert(wgs, value);
        if (!IsShowingFileConversion) PublishPins(focus: false);
    }

    /// <summary>地図スタイル（設定 MapStyleIndex の写し）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MapStyleKind))]
    [NotifyPropertyChangedFor(nameof(MapStyleName))]
    [NotifyPropertyChangedFor(nameof(Attribution))]
    private int mapStyleIndex;

    /// <summary>
    /// Writes only when the value differs, which breaks the loop with the MapStyleIndex case in
    /// OnSettingsChanged.
    /// </summary>
    partial void OnMapStyleIndexChanged(int value)
    {
        if (_settings.MapStyleIndex != value) WriteSettings(() => _settings.MapStyleIndex = value);
    }

    /// <summary>
    /// Always returns a member of LimitChoices. For example, a stored value of 3000 is shown and
    /// used as 512.
    /// </summary>
    public int MaxItems =>
        LimitChoices.Contains(_settings.MapMaxItems) ? _settings.MapMaxItems : LimitChoices[0];
    public string MaxItemsLabel => MaxItems.ToString(Inv);

    /// <summary>表示件数の上限を次の段へ進める。</summary>
    public void CycleMaxItems()
    {
        // MaxItems is always in LimitChoices, so the index is valid. For example, 8192 is at index
        // 4, and (4 + 1) % 5 = 0 selects 512.
        var i = Array.IndexOf(LimitChoices, MaxItems);
        WriteSettings(() => _settings.MapMaxItems = LimitChoices[(i + 1) % LimitChoices.Length]);
        // MaxItems is computed from the settings, and the settings handler has no case for it, so
        // the dependent labels are notified here by hand.
        OnPropertyChanged(nameof(MaxItems));
        OnPropertyChanged(nameof(MaxItemsLabel));
        // Redraws without refitting the view; the call does nothing unless file-conversion results
        // are on the map.
        RebuildFileOverlay(false);
    }

    /// <summary>短いメッセージ（通常は約 3 秒、エラーは約 5 秒で消える）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    private string? message;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MessageBrush))]
    private bool messageIsError;

    /// <summary>ファイル変換結果を地図に出しているとき true。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPanelVisible))]
    private bool isShowingFileConversion;

    /// <summary>入力と出力を重ねて描いているとき true。</summary>
    [ObservableProperty]
    private bool fileOverlaid;
    /// <summary>
    /// FileInputSolid is the inverse of FileOverlaid and is not a generated property, so its change
    /// is raised here.
    /// </summary>
    partial void OnFileOverlaidChanged(bool value) => OnPropertyChanged(nameof(FileInputSolid));
    public bool FileInputSolid => !FileOverlaid;

    /// <summary>表示する側（0 = 入力、1 = 出力、2 = 両方）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FileSideIsInput))]
    [NotifyPropertyChangedFor(nameof(FileSideIsOutput))]
    [NotifyPropertyChangedFor(nameof(FileSideIsBoth))]
    private int fileSide = ViewModels.FileSide.Both;

    /// <summary>
    /// Every side change redraws without refitting the view. ShowFileConversion sets FileSide under
    /// the sync flag, so this redraw returns early there and only that method's fitted redraw runs.
    /// </summary>
    partial void OnFileSideChanged(int value) => RebuildFileOverlay(false);
    /// <summary>
    /// These work like a radio group: only setting true changes FileSide, and a radio button being
    /// cleared (false) is ignored, so the previously chosen side stays.
    /// </summary>
    public bool FileSideIsInput
    {
        get => FileSide == ViewModels.FileSide.Input;
        set { if (value) FileSide = ViewModels.FileSide.Input; }
    }
    public bool FileSideIsOutput
    {
        get => FileSide == ViewModels.FileSide.Output;
        set { if (value) FileSide = ViewModels.FileSide.Output; }
    }
    public bool FileSideIsBoth
    {
        get => FileSide == ViewModels.FileSide.Both;
        set { if (value) FileSide = ViewModels.FileSide.Both; }
    }

    [ObservableProperty] private bool fileHasOutputs;

    /// <summary>表示件数（間引きの有無を含む）と、種別ごとの件数。</summary>
    [ObservableProperty] private string fileCountText = "";
    [ObservableProperty] private string filePointLabel = "点";
    [ObservableProperty] private string fileLineLabel = "線";
    [ObservableProperty] private string filePolygonLabel = "面";

    /// <summary>
    /// Toggling a feature kind redraws the thinned set at the current view, without refitting.
    /// </summary>
    partial void OnShowPointsChanged(bool value) => RebuildFileOverlay(false);
    partial void OnShowLinesChanged(bool value) => RebuildFileOverlay(false);
    partial void OnShowPolygonsChanged(bool value) => RebuildFileOverlay(false);

    /// <summary>凡例（入力・出力の座標系）。</summary>
    [ObservableProperty] private string fileInputLegend = "";
    [ObservableProperty] private string fileOutputLegend = "";

    [ObservableProperty]
    private bool showPoints = true;
    [ObservableProperty]
    private bool showLines = true;
    [ObservableProperty]
    private bool showPolygons = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShowingUgcHeader))]
    private bool isShowingUgc;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShowingUgcHeader))]
    private bool ugcListOnly;

    /// <summary>一覧の見出しを出す（一覧だけで開いたときは出さない）。</summary>
    public bool IsShowingUgcHeader => IsShowingUgc && !UgcListOnly;

    [ObservableProperty]
    private string ugcTitle = "";
    [ObservableProperty]
    private string ugcSummary = "";
    [ObservableProperty]
    private bool ugcHasArrows;
    /// <summary>
    /// Index into ArrowScales and UgcArrowScales; the default of 2 selects the factor 100.
    /// </summary>
    [ObservableProperty]
    private int ugcArrowScaleIndex = 2;      // 既定は ×100
    public IReadOnlyList<string> UgcArrowScales { get; } =
        new[] { "矢印 ×1", "矢印 ×10", "矢印 ×100", "矢印 ×1000", "矢印 ×10000" };
    /// <summary>
    /// Must stay the same length and order as the UgcArrowScales labels; UgcScale clamps the index
    /// against this array.
    /// </summary>
    private static readonly double[] ArrowScales = [1, 10, 100, 1000, 10000];

    /// <summary>取り込んだ項目の一覧。各行で地図がその位置へ飛ぶ。</summary>
    public ObservableCollection<UgcListItem> UgcItems { get; } = [];

    /// <summary>一覧で選んだ件のマーカー。地図を描き直しても残す。</summary>
    public MapPin? SpotMark => _spotMark;
    /// <summary>
    /// Publish adds this pin to every overlay until CloseUgc or ShowFileConversion clears it.
    /// </summary>
    private MapPin? _spotMark;

    /// <summary>ファイル変換ページを開く処理（ビュー側で設定する）。</summary>
    public Action? OpenFileConversion { get; set; }

    /// <summary>指定した位置を調べる処理（ビュー側で設定する）。</summary>
    public Action<double, double>? InspectRequested { get; set; }

    /// <summary>矢印の倍率を替えたとき、図形を作り直す関数。</summary>
    private Func<double, MapOverlay>? _ugcBuild;

    /// <summary>
    /// Leaves file-conversion mode, stores the builder so scale changes and item focus can rebuild
    /// the shapes, and replaces the list contents.
    /// </summary>
    public void ShowUgc(string title, string summary, IEnumerable<UgcListItem> items,
        Func<double, MapOverlay> build, bool arrows, bool listOnly = false, MapPin? mark = null)
    {
        IsShowingFileConversion = false;
        // Set before Publish is called below, so the first overlay already includes the marker.
        _spotMark = mark;
        UgcListOnly = listOnly;
        _ugcBuild = build;
        UgcTitle = title;
        UgcSummary = summary;
        UgcHasArrows = arrows;
        UgcItems.Clear();
        foreach (var it in items) UgcItems.Add(it);
        IsShowingUgc = true;
        // The first build keeps whatever Box the builder sets; later scale changes clear it.
        Publish(build(UgcScale));
    }

    /// <summary>
    /// Clamps the selection index, so -1 gives the factor 1 and 7 gives 10000.
    /// </summary>
    private double UgcScale => ArrowScales[Math.Clamp(UgcArrowScaleIndex, 0, ArrowScales.Length - 1)];

    partial void OnUgcArrowScaleIndexChanged(int value)
    {
        // Does nothing once the list is closed or no builder is held.
        if (!IsShowingUgc || _ugcBuild == null) return;
        var o = _ugcBuild(UgcScale);
        // Clearing Box keeps the current view instead of refitting when only the arrow length
        // changes.
        o.Box = null;
        Publish(o);
    }

    [RelayCommand]
    private void FocusUgcItem(UgcListItem? item)
    {
        // Needs both an item with a Box and a stored builder. It rebuilds at the current scale so
        // the arrows keep their chosen length.
        if (item?.Box is not { } b || _ugcBuild == null) return;
        var o = _ugcBuild(UgcScale);
        o.Box = b;      // 飛び先を指定したときは全景で上書きしない
        Publish(o);
    }

    [RelayCommand]
    private void CloseUgc()
    {
        _spotMark = null;       // 一覧で選んだ件のマーカーは一覧と一緒に消す
        IsShowingUgc = false;
        _ugcBuild = null;
        // Returns to the pin view for the current mode without moving the map.
        PublishPins(focus: false);
    }

    /// <summary>表示する側・種別・上限の各設定を反映してファイル変換の表示を組み立てて Publish する。</summary>
    private void RebuildFileOverlay(bool fit)
    {
        // Returns when no results are held, when the file view is closed, or during a settings
        // sync. The sync case is what lets ShowFileConversion change FileSide without a second
        // rebuild.
        var data = _fileData;
        if (data == null || !IsShowingFileConversion || _syncingSettings) return;

        // FileSide 0 shows input only, 1 output only and 2 both. Output also needs at least one
        // output system, so side 1 with no outputs draws nothing.
        var showsInput = FileSide != ViewModels.FileSide.Output;
        var showsOutput = FileSide != ViewModels.FileSide.Input && data.OutputRefs.Count > 0;
        // Clamps the chosen output, so an OutputIndex of 3 with two output systems uses index 1.
        var oi = data.OutputRefs.Count > 0 ? Math.Clamp(data.OutputIndex, 0, data.OutputRefs.Count - 1) : 0;
        var visibleKinds = new HashSet<MapFeatureKind>();
        if (ShowPoints) visibleKinds.Add(MapFeatureKind.Point);
        if (ShowLines) visibleKinds.Add(MapFeatureKind.Line);
        if (ShowPolygons) visibleKinds.Add(MapFeatureKind.Polygon);
        var kinds = data.Records.Select(r => r.Kind).ToList();
        // Each record's extent joins its input box (when input is shown) with its selected output
        // box (when present). The result is null when neither applies. These extents feed both the
        // thinning and the fit range.
        var boxes = data.Records.Select(r =>
        {
            var box = showsInput ? r.Input.Box : null;
            if (showsOutput && oi < r.Outputs.Count && r.Outputs[oi].Box is { } ob)
                box = box is { } a ? a.Union(ob) : ob;
            return box;
        }).ToList();
        // Chooses which records to draw from their kinds, extents and the visible kinds, limited
        // to MaxItems. It returns the chosen Indices and the VisibleCount used for the count text.
        var thinned = MapThinning.Select(kinds, boxes, null, visibleKinds, MaxItems);

        // 入力と出力の両方を出すときは入力側を中抜き、出力側を小さく描いて 2 組を見分ける。
        var overlay = new MapOverlay { ShowLabels = false };
        var union = (GeoBox?)null;
        // When both sides are drawn, input shapes are hollow and output points are small, so the
        // two sets can be told apart.
        var overlaid = showsInput && showsOutput;
        FileOverlaid = overlaid;
        if (showsInput)
        {
            foreach (var i in thinned.Indices)
            {
                var r = data.Records[i];
                AddShape(overlay, r.Input, MapInk.Blue, CalloutText(r.Number, r.Name, "入力 " + data.InputRef.DisplayName(), r.Input), overlaid);
            }
        }
        foreach (var i in thinned.Indices)
        {
            var r = data.Records[i];
            if (showsOutput && oi < r.Outputs.Count)
                AddShape(overlay, r.Outputs[oi], MapInk.Red, CalloutText(r.Number, r.Name, "出力 " + data.OutputRefs[oi].DisplayName(), r.Outputs[oi]), small: overlaid);
            // The extent is gathered only over records that survived thinning, so fitting frames
            // what is actually drawn.
            if (boxes[i] is { } b)
                union = union is { } u ? u.Union(b) : b;
        }
        // fit のときだけ、表示する地物の範囲へ合わせる。
        if (fit) overlay.Box = union;
        // Mentions thinning only when records were dropped. For example, 3000 visible records with
        // 2048 drawn at a limit of 2048 read "3000 件（2048 件に間引き・最大 2048）".
        FileCountText = thinned.Indices.Count < thinned.VisibleCount
            ? $"{thinned.VisibleCount} 件（{thinned.Indices.Count} 件に間引き・最大 {MaxItems}）"
            : $"{thinned.VisibleCount} 件";
        Log.Info($"[地図] ファイル変換の表示: side={FileSide} 点{ShowPoints} 線{ShowLines} 面{ShowPolygons} 上限{MaxItems} → ピン{overlay.Pins.Count} 線{overlay.Paths.Count} 面{overlay.Areas.Count}");
        Publish(overlay);
    }

    /// <summary>番号・名前・座標系と、先頭の座標値（吹き出し用）。</summary>
    private static string CalloutText(int number, string name, string header, MapShape s)
    {
        var sb = new System.Text.StringBuilder();
        // An empty name becomes "（名前なし）". The first vertex text follows the header, and the vertex
        // count is added when the shape has more than one vertex; a 12-vertex line ends with
        // "（先頭の頂点・頂点 12）".
        sb.Append(number).Append(". ").Append(name.Length > 0 ? name : "（名前なし）").Append('\n')
            .Append(header);
        if (s.VertexTexts.Count > 0)
        {
            sb.Append('\n').Append(s.VertexTexts[0]);
            if (s.Vertices.Count > 1) sb.Append("（先頭の頂点・頂点 ").Append(s.Vertices.Count).Append("）");
        }
        return sb.ToString();
    }

    /// <summary>種別に従って 1 件の形をオーバーレイへ足す。線と面の頂点は 1000 までに間引く。</summary>
    private static void AddShape(MapOverlay o, MapShape s, MapInk ink, string label, bool hollow = false, bool small = false)
    {
        // Only points receive the small flag, because paths and areas take just hollow. Each line,
        // outer ring and hole is thinned on its own to at most 1000 vertices.
        foreach (var (lat, lon) in s.Points)
            o.Pins.Add(new MapPin(lat, lon, ink, label, hollow, small, false));
        foreach (var line in s.Lines)
            o.Paths.Add(new MapPath(MapThinning.ThinVertices(line, 1000), ink, label, hollow));
        foreach (var (outer, holes) in s.Polygons)
            o.Areas.Add(new MapArea(MapThinning.ThinVertices(outer, 1000),
                holes.Select(h => MapThinning.ThinVertices(h, 1000)).ToList(), ink, label, hollow));
    }

    /// <summary>設定のジオイドでジオイド高を求める。求められなければ null。</summary>
    private double? ValidGeoid(double lat, double lon)
    {
        // Any failure gives null, and callers store that null as the geoid height instead of
        // stopping.
        try { return _transformer.ValidGeoid(_settings.Geoid, lat, lon); }
        catch { return null; }
    }

    private MapCoordinate? Convert(MapCoordinate wgs, CoordRef target)
    {
        // Returns null without a position, when the transformer returns null, or when it throws.
        // The exception is logged, and the target row then shows its placeholder.
        if (!wgs.HasPosition) return null;
        try
        {
            var v = _transformer.ConvertFromWgs84(wgs.Latitude!.Value, wgs.Longitude!.Value,
                wgs.Height, wgs.GeoidHeight, target);
            return v == null ? null
                : new MapCoordinate(v.Ref, v.Latitude, v.Longitude, v.X, v.Y,
                    v.EllipsoidalHeight, v.GeoidHeight, v.ZoneNumber);
        }
        catch (Exception e)
        {
            Log.Error("[地図] 変換に失敗: " + e.Message);
            return null;
        }
    }

    private string PositionText(MapCoordinate c)
    {
        // Projected systems with both X and Y use the plane-rectangular format. Anything else with
        // a position uses latitude and longitude in the settings format, and "---" covers the
        // remaining case.
        if (c.Ref.IsProjected && c.X != null && c.Y != null)
            return CoordinateFormatter.FormatPlaneRectangular(c.X, c.Y);
        if (c.HasPosition)
            return CoordinateFormatter.Format(c.Latitude!.Value, c.Longitude!.Value, _settings.Format);
        return "---";
    }

    /// <summary>
    /// Empty when there is no height, with two decimals otherwise.
    /// </summary>
    private static string HeightText(MapCoordinate? c)
        => c?.Height is { } h ? h.ToString("F2", Inv) + " m" : "";

    /// <summary>吹き出しに足す標高とジオイド高の行。</summary>
    private static string HeightLine(MapCoordinate c)
    {
        // The geoid height is appended only when a height is present, so a geoid value alone adds
        // nothing.
        if (c.Height is not { } h) return "";
        return "\n標高 " + h.ToString("F2", Inv) + " m"
            + (c.GeoidHeight is { } g ? "・ジオイド " + g.ToString("F2", Inv) + " m" : "");
    }

    /// <summary>平面直角座標系第 I～XIX 系の名称。系選択の各行に出す。</summary>
    private static string ZoneDisplayName(int zone)
    {
        var name = zone switch
        {
            1 => "長崎県・鹿児島県",
            2 => "福岡・佐賀・長崎・熊本・大分・宮崎・鹿児島",
            3 => "山口・広島",
            4 => "香川・徳島・愛媛・高知",
            5 => "兵庫・岡山",
            6 => "京都・大阪・和歌山・奈良・滋賀・福井・三重",
            7 => "石川・富山",
            8 => "新潟・長野",
            9 => "東京・神奈川・千葉・埼玉・茨城・栃木・群馬・福島",
            10 => "青森・秋田・岩手・山形・宮城",
            11 => "北海道（西・南・中央部）",
            12 => "北海道（北・東部）",
            13 => "鹿児島県（離島部）",
            14 => "沖縄県（本島周辺）",
            15 => "沖縄県（先島諸島）",
            16 => "沖縄県（大東島周辺）",
            17 => "東京都（小笠原村部）",
            18 => "東京都（南鳥島）",
            19 => "東京都（沖ノ鳥島）",
            _ => null,
        };
        // Numbers outside 1 to 19 get no region name, so 20 gives "20系".
        return name == null ? $"{zone}系" : $"{zone}系（{name}）";
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor("IsConversionMode")]
    [NotifyPropertyChangedFor("ModeLabel")]
    [NotifyPropertyChangedFor("ModeIcon")]
    [NotifyPropertyChangedFor("Row1Title")]
    [NotifyPropertyChangedFor("Row2Title")]
    [NotifyPropertyChangedFor("TrackingBrush")]
    private MapDisplayMode displayMode;

    /// <summary>エンジンの準備（最長 60 秒）を待ってから、変換画面の値が届いていなければ初期表示を出す。</summary>
    private async Task InitialShowAsync()
    {
        // Continues after the engine is ready or after 60 seconds, whichever comes first. WhenAny
        // does not rethrow, so the display is attempted even if the readiness task failed.
        await Task.WhenAny(EngineService.Ready, Task.Delay(TimeSpan.FromSeconds(60)));
        // A conversion request that arrived during the wait has already been drawn, so the
        // placeholder must not replace it.
        if (_conversionRequest != null) return;
        RefreshMode(focus: true);
    }

    /// <summary>設定の変更を画面へ反映する（自分で書いた変更は無視する）。</summary>
    private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Ignores changes this class made itself through WriteSettings or ShowFileConversion.
        if (_syncingSettings) return;
        switch (e.PropertyName)
        {
            case "GeoidModel":
                OnPropertyChanged(nameof(GeoidName));
                // Recomputes the current display. In simulation mode the geoid height is read
                // again for the preset, while conversion mode redraws the stored request.
                RefreshMode(focus: false);
                break;
            case "CoordinateDisplayMode":
                OnPropertyChanged(nameof(Wgs84PositionText));
                OnPropertyChanged(nameof(TargetPositionText));
                break;
            case "MapMode":
                var mode = _settings.IsSimulationMode ? MapDisplayMode.Simulation : MapDisplayMode.Conversion;
                // Switches only on a real change, because SwitchMode clears the file and list
                // views and redraws.
                if (mode != DisplayMode) SwitchMode(mode);
                break;
            case "SimulationPresetId":
                // A preset change only matters in simulation mode; conversion mode keeps its
                // request.
                if (!IsConversionMode) RefreshMode(focus: true);
                break;
            case "MapSecondRef":
            case "MapSecondDatum":
            case "MapSecondZone":
                // All three ref-related names resync SelectedRef. Its change handler then finds
                // the setting already equal and does not write it back.
                if (_settings.MapSecondRef != SelectedRef) SelectedRef = _settings.MapSecondRef;
                break;
            case "MapTrackingEnabled":
                IsTrackingUser = _settings.MapTrackingEnabled;
                break;
            case "MapStyleIndex":
                MapStyleIndex = Math.Clamp(_settings.MapStyleIndex, 0, StyleKinds.Length - 1);
                break;
        }
    }

    /// <summary>地図を保存する。画角のスクリーンショットと座標値を書き出す（ライセンスが要る）。</summary>
    public void SaveMapScreenshot()
    {
        // Without the licence the save is refused with an error message; the map itself stays
        // usable.
        if (!LicenseGate.IsOpen)
        {
            ShowMessage("結果のファイル保存はライセンス（試用を含む）でご利用いただけます。1 点の座標変換と画面での確認はそのまま使えます。設定の「ライセンス」から登録してください。", true);
            return;
        }

        // One timestamp is read once and passed to both the file save and the coordinate text, so
        // they carry the same time.
        var snapshotAt = DateTime.Now;
        try
        {
            // Both a missing capture delegate and a null image end here with an error message.
            var png = CaptureMap?.Invoke();
            if (png == null) { ShowMessage("画像の変換に失敗しました", true); return; }
            var path = MapSnapshot.Save(png, BuildCoordinateText(snapshotAt), snapshotAt);
            Log.Info("[地図画面・保存ボタン] 保存しました: " + path);
            ShowMessage("地図を保存しました", false);
        }
        catch (Exception e)
        {
            Log.Error("[地図画面・保存ボタン] 保存に失敗: " + e.Message);
            ShowMessage("地図の保存に失敗しました", true);
        }
    }

    /// <summary>スクリーンショットに添える座標値。時刻と、WGS84・表示座標系の座標を書く。</summary>
    private string BuildCoordinateText(DateTime now)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("地図スクリーンショット");
        // ISO-style local time with the UTC offset, formatted with the invariant culture.
        sb.AppendLine("時刻: " + now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", Inv));
        sb.AppendLine();
        if (Wgs84Coordinate is { } wgs84)
        {
            sb.AppendLine("WGS84座標:");
            sb.AppendLine(PositionText(wgs84));
            if (wgs84.Height is { } h) sb.AppendLine("標高: " + h.ToString("F3", Inv) + " m");
            // A geoid height is written only when it is below 999.
            if (wgs84.GeoidHeight is { } g && g < 999) sb.AppendLine("ジオイド高: " + g.ToString("F3", Inv) + " m");
            sb.AppendLine();
        }
        if (TargetCoordinate is { } target)
        {
            // Passes the zone number only when it is positive, matching ZoneChipText.
            sb.AppendLine(SelectedRef.DisplayName(target.ZoneNumber > 0 ? target.ZoneNumber : null) + ":");
            sb.AppendLine(PositionText(target));
        }
        return sb.ToString();
    }

    /// <summary>短いメッセージを出す。後から別のメッセージが出たときは消さない。</summary>
    private async void ShowMessage(string text, bool error)
    {
        // Message A gets serial 1 and message B serial 2 a second later. When A's 3-second delay
        // ends, 1 ≠ 2, so B stays until its own delay ends.
        var serial = ++_messageSerial;
        MessageIsError = error;
        Message = text;
        await Task.Delay(error ? 5000 : 3000);
        if (serial == _messageSerial) Message = null;
    }

    /// <summary>追従の切り替え。CNV モードでは変換対象へ寄せるだけ。</summary>
    public void ToggleTracking()
    {
        // In conversion mode the tracking state is left as it is; the map only recentres on the
        // WGS84 pin.
        if (IsConversionMode) { PublishPins(focus: true); return; }
        IsTrackingUser = !IsTrackingUser;
        WriteSettings(() => _settings.MapTrackingEnabled = IsTrackingUser);
        PublishPins(focus: true);
    }

    /// <summary>地図スタイルを kind 名で選ぶ。</summary>
    public void SetMapStyleKind(string kind)
    {
        // Unknown kind names are ignored and the style stays unchanged.
        var i = Array.IndexOf(StyleKinds, kind);
        if (i >= 0) MapStyleIndex = i;
    }

    /// <summary>地図スタイルを切り替える。Google は API キーが無ければ飛ばす。</summary>
    public void CycleMapStyle()
    {
        // Steps forward with wraparound and skips Google kinds when there is no key. The loop runs
        // at most once around the list, so if every other kind is skipped it ends back on the
        // starting index.
        var next = MapStyleIndex;
        for (int i = 0; i < StyleKinds.Length; i++)
        {
            next = (next + 1) % StyleKinds.Length;
            if (!GoogleMapTiles.IsGoogleKind(StyleKinds[next]) || HasGoogleKey) break;
        }
        MapStyleIndex = next;
    }

    /// <summary>短いメッセージを出す。</summary>
    public void Notify(string text, bool isError) => ShowMessage(text, isError);

    /// <summary>ジオイド 2024 ⇄ 2011 を切り替える。</summary>
    public void ToggleGeoidModel() =>
        _settings.GeoidModel = _settings.GeoidModel == "2024" ? "2011" : "2024";

    /// <summary>表示座標系の測地系を選ばせる。</summary>
    public async Task PickDatumAsync(Window owner)
    {
        // Only datums the converter reports as available are offered, and the current one is
        // marked.
        var items = DatumExtensions.AllCases.Where(PointConverter.IsAvailable).Select(DatumItem).ToList();
        var (ok, datum) = await ListPickerWindow.PickAsync<Datum>(owner, "測地系を選択", items, "キャンセル");
        if (!ok) return;
        var next = SelectedRef with { Datum = datum };
        // A datum that does not fit the current zone resets the zone to geographic instead of
        // rejecting the pick.
        if (!next.IsValidCombination) next = next with { Zone = Zone.Geographic };
        SelectedRef = next;
    }

    /// <summary>平面直角系では I～XIX から、UTM では 6°帯の番号から選ばせる。</summary>
    public async Task PickZoneAsync(Window owner)
    {
        var sections = new List<PickerSection>
        {
            new() { Items = [Item(Zone.Geographic, "地理座標（緯度経度）")] },
            new()
            {
                Title = "平面直角座標系",
                Items = [Item(Zone.JpAuto, "Auto（座標から自動判定）"), .. Enumerable.Range(1, 19).Select(JpItem)],
            },
        };
        // The UTM section is offered only when the datum is not Tokyo; it lists zones 51 to 56.
        if (SelectedRef.Datum != Datum.Tokyo)
            sections.Add(new PickerSection
            {
                Title = "UTM座標系",
                Items = [Item(Zone.UtmAuto, "UTM Auto（経度から自動判定）"),
                    .. Enumerable.Range(51, 6).Select(UtmItem)],
            });
        var (ok, zone) = await ListPickerWindow.PickAsync<Zone>(owner, "系（投影）を選択", sections, "キャンセル");
        if (!ok) return;
        var next = SelectedRef with { Zone = zone };
        // As in PickDatumAsync, an invalid datum and zone pair falls back to geographic.
        if (!next.IsValidCombination) next = next with { Zone = Zone.Geographic };
        SelectedRef = next;
    }

    /// <summary>表示する位置（変換画面の入力か、シミュレーション中心の都道府県）を選ばせる。</summary>
    public async Task PickModeAsync(Window owner)
    {
        var sections = new List<PickerSection>
        {
            new() { Items = [new PickerItem { Label = "CNV（変換画面の入力座標）", Value = "cnv", IsSelected = IsConversionMode }] },
            new()
            {
                Title = "SIM（シミュレーション中心座標）",
                Items = PresetCoordinate.PrefecturePoints.Select(p => new PickerItem
                {
                    Label = p.DisplayNameWithZone,
                    Value = p,
                    IsSelected = !IsConversionMode && p.Id == _settings.SimulationPresetId,
                }).ToList(),
            },
        };
        // The picker returns either a PresetCoordinate or the "cnv" string, so the result is typed
        // as object.
        var (ok, value) = await ListPickerWindow.PickAsync<object>(owner, "位置を選択", sections, "閉じる");
        if (!ok) return;
        if (value is PresetCoordinate preset)
        {
            // Writes the preset and the mode together under one sync, so SwitchMode then finds the
            // mode already saved and does not write it again.
            WriteSettings(() =>
            {
                _settings.SimulationPresetId = preset.Id;
                _settings.MapMode = "simulation";
            });
            SwitchMode(MapDisplayMode.Simulation);
        }
        else
        {
            // Any value that is not a preset selects conversion mode.
            SwitchMode(MapDisplayMode.Conversion);
        }
    }

    private PickerItem DatumItem(Datum d)
        => new() { Label = d.DisplayName(), Value = d, IsSelected = d == SelectedRef.Datum };

    private PickerItem Item(Zone z, string label)
        => new() { Label = label, Value = z, IsSelected = SelectedRef.Zone == z };

    private PickerItem JpItem(int n) => Item(Zone.Jp(n), ZoneDisplayName(n));

    /// <summary>
    /// The central meridian is cast to int, which truncates any fractional part in the label.
    /// </summary>
    private PickerItem UtmItem(int z)
        => Item(Zone.Utm(z), $"UTM {z}N（中央経線 {(int)UtmProjection.CentralMeridian(z)}°E）");

    /// <summary>地図モードを変え、設定にも書く。</summary>
    private void SwitchMode(MapDisplayMode mode)
    {
        // Writes the mode only when the setting disagrees, so calls that come from
        // OnSettingsChanged write nothing.
        if (_settings.IsSimulationMode != (mode == MapDisplayMode.Simulation))
            WriteSettings(() => _settings.MapMode = mode == MapDisplayMode.Simulation ? "simulation" : "conversion");
        DisplayMode = mode;
        // Leaving any mode always closes the file-conversion and imported-list views.
        IsShowingFileConversion = false;
        IsShowingUgc = false;
        if (mode == MapDisplayMode.Simulation)
        {
            // Dropping the request means a later return to conversion mode shows the placeholder
            // again until a new request arrives.
            _conversionRequest = null;
            InputCoordinate = null;     // SIM では入力座標を出さない
        }
        RefreshMode(focus: true);
        // The row titles depend on _conversionRequest, which has no change notification of its
        // own, so they are raised here after the refresh.
        OnPropertyChanged(nameof(Row1Title));
        OnPropertyChanged(nameof(Row2Title));
    }

    /// <summary>設定のシミュレーション中心座標を表示する。</summary>
    private void UpdateSimulation(bool focus)
    {
        var preset = _settings.SimulationPreset;
        var geoid = ValidGeoid(preset.Latitude, preset.Longitude);
        // The WGS84 point has no plane X/Y and zone 0, so only latitude, longitude and heights are
        // shown.
        var wgs = new MapCoordinate(CoordRef.Wgs84, preset.Latitude, preset.Longitude,
            null, null, preset.Height, geoid, 0);
        Wgs84Coordinate = wgs;
        InputCoordinate = null;
        TargetCoordinate = Convert(wgs, SelectedRef);
        PublishPins(focus);
    }

    /// <summary>変換モードを開いたのに変換画面の値がまだ無いとき、仮の位置を表示する
    /// （本物は変換画面の変換時に ShowConversionLocation で届く）。</summary>
    private void ShowDefaultConversionIfNeeded()
    {
        // Runs only in conversion mode and only while no request is stored.
        if (!IsConversionMode || _conversionRequest != null) return;
        double lat = AppSettings.DefaultManualLatitude, lon = AppSettings.DefaultManualLongitude;
        var wgs = new MapCoordinate(CoordRef.Wgs84, lat, lon, null, null, null, ValidGeoid(lat, lon), 0);
        var target = Convert(wgs, SelectedRef);
        // The placeholder uses the WGS84 point as its own input. ApplyRequest stores it as the
        // current request, so later refreshes redraw it instead of building it again.
        ApplyRequest(new MapDisplayRequest(wgs, target, SelectedRef, wgs), focus: true);
    }

    /// <summary>変換画面から変換座標値を受け取り、変換モードで表示する。</summary>
    public void ShowConversionLocation(MapDisplayRequest req, bool activate)
    {
        // Requests without a WGS84 position are ignored and the current display is kept.
        if (!req.Wgs84.HasPosition) return;
        _conversionRequest = req;

        // Persists conversion mode under the sync flag, so OnSettingsChanged does not run
        // SwitchMode and reset the views a second time.
        if (_settings.MapMode != "conversion")
            WriteSettings(() => _settings.MapMode = "conversion");
        DisplayMode = MapDisplayMode.Conversion;
        IsShowingFileConversion = false;
        IsShowingUgc = false;

        ApplyRequest(req, focus: true);
    }

    private void ApplyRequest(MapDisplayRequest req, bool focus)
    {
        _conversionRequest = req;
        // Showing a conversion always turns tracking off.
        IsTrackingUser = false;
        Wgs84Coordinate = req.Wgs84;
        InputCoordinate = req.Input;

        if (SelectedRef != req.TargetRef)
        {
            // The flag makes OnSelectedRefChanged return early, so the point is not converted
            // twice and the pins are not published early. The setting is then written separately
            // below.
            _syncingSettings = true;
            try { SelectedRef = req.TargetRef; }
            finally { _syncingSettings = false; }
            WriteSettings(() => _settings.MapSecondRef = req.TargetRef);
        }
        // Uses the target sent with the request when there is one, and otherwise converts the
        // WGS84 point into the request's system.
        TargetCoordinate = req.Target ?? Convert(req.Wgs84, req.TargetRef);
        OnPropertyChanged(nameof(Row1Title));
        OnPropertyChanged(nameof(Row2Title));
        PublishPins(focus);
    }

    /// <summary>設定へ書く（書いている間の変更通知は自分へ返さない）。</summary>
    private void WriteSettings(Action write)
    {
        // The finally block resets the flag even if the write throws. While the flag is set,
        // OnSettingsChanged, OnSelectedRefChanged and RebuildFileOverlay all do nothing.
        _syncingSettings = true;
        try { write(); }
        finally { _syncingSettings = false; }
    }

    /// <summary>モードに合った現在の座標を地図へ出し直す。</summary>
    private void RefreshMode(bool focus)
    {
        // Conversion mode redraws the stored request or shows the placeholder; simulation mode
        // recomputes from the preset.
        if (IsConversionMode)
        {
            if (_conversionRequest != null) ApplyRequest(_conversionRequest, focus);
            else ShowDefaultConversionIfNeeded();
        }
        else
        {
            UpdateSimulation(focus);
        }
    }

    /// <summary>WGS84・変換先・入力の各座標をピンにし、変換表示では道筋の線も引いて配信する。</summary>
    private void PublishPins(bool focus)
    {
        var overlay = new MapOverlay();
        // Route points are added in the order input, WGS84, target. The line is drawn only in
        // conversion view and only when at least two of them have positions.
        var route = new List<(double, double)>();
        var conversion = IsShowingConversionData;
        if (conversion && InputCoordinate is { HasPosition: true } source)
            route.Add((source.Latitude!.Value, source.Longitude!.Value));
        if (Wgs84Coordinate is { HasPosition: true } wgs)
        {
            overlay.Pins.Add(new MapPin(wgs.Latitude!.Value, wgs.Longitude!.Value, MapInk.Blue,
                (conversion ? "入力(1) WGS84" : "WGS84") + "\n" + PositionText(wgs) + HeightLine(wgs), false, false, false));
            route.Add((wgs.Latitude.Value, wgs.Longitude.Value));
            // The map recentres only when focus is requested and a WGS84 position exists;
            // otherwise the view stays.
            if (focus) overlay.Center = (wgs.Latitude.Value, wgs.Longitude.Value);
        }
        if (TargetCoordinate is { HasPosition: true } target)
        {
            overlay.Pins.Add(new MapPin(target.Latitude!.Value, target.Longitude!.Value, MapInk.Red,
                (conversion ? "変換(2) " : "") + SelectedRef.DisplayName(target.ZoneNumber) + "\n" + PositionText(target) + HeightLine(target), false, false, false));
            route.Add((target.Latitude.Value, target.Longitude.Value));
        }
        // The green pin for the raw input appears only in conversion view.
        if (conversion && InputCoordinate is { HasPosition: true } raw)
            overlay.Pins.Add(new MapPin(raw.Latitude!.Value, raw.Longitude!.Value, MapInk.Green,
                "入力の生座標 " + raw.Ref.DisplayName(raw.ZoneNumber) + "\n" + PositionText(raw) + HeightLine(raw), false, false, false));
        if (conversion && route.Count >= 2)
            overlay.Paths.Add(new MapPath(route, MapInk.Gray, "変換の道筋（入力 → WGS84 → 変換先）", false));
        Publish(overlay);
    }

    /// <summary>オーバーレイを配信する。一覧で選んだ件のマーカーは常に足す。</summary>
    private void Publish(MapOverlay o)
    {
        // The list marker is added only when it is not already in the overlay, so the marker
        // survives redraws without being doubled.
        if (_spotMark != null && !o.Pins.Contains(_spotMark)) o.Pins.Add(_spotMark);
        LastOverlay = o;
        OverlayChanged?.Invoke(o);
    }

    /// <summary>表示する側を選ぶ。同じ側を選び直したときは描き直す。</summary>
    public void SetFileSide(int side)
    {
        // Choosing the current side again would not raise a change, so it triggers a redraw
        // directly.
        if (FileSide == side) RebuildFileOverlay(fit: false);
        else FileSide = side;
    }

    /// <summary>表示する地物の範囲へ地図を合わせる。</summary>
    public void FitFileConversion() => RebuildFileOverlay(fit: true);

    /// <summary>ファイル変換の結果を地図へ出す。</summary>
    public void ShowFileConversion(ConversionMapData data)
    {
        // An empty result shows an error and leaves the current map as it is.
        if (data.IsEmpty)
        {
            ShowMessage("地図に描ける地物がありません", true);
            return;
        }

        _fileData = data;
        FileHasOutputs = data.OutputRefs.Count > 0;
        FilePointLabel = $"点 {data.Count(MapFeatureKind.Point)}";
        FileLineLabel = $"線 {data.Count(MapFeatureKind.Line)}";
        FilePolygonLabel = $"面 {data.Count(MapFeatureKind.Polygon)}";
        FileInputLegend = "入力 " + data.InputRef.DisplayName();
        FileOutputLegend = FileHasOutputs
            ? "出力 " + data.OutputRefs[Math.Clamp(data.OutputIndex, 0, data.OutputRefs.Count - 1)].DisplayName()
            : "";
        // The list marker is cleared before drawing, so Publish does not add it to the file view.
        _spotMark = null;                 // ファイル変換を開き直したら、前に出していたマーカーは消す
        IsShowingFileConversion = true;
        IsShowingUgc = false;

        _syncingSettings = true;
        // Setting FileSide under the sync flag blocks its change handler's redraw, so only the
        // fitted redraw below runs.
        try { FileSide = FileHasOutputs ? ViewModels.FileSide.Both : ViewModels.FileSide.Input; }   // 出力があるときだけ両方を出す
        finally { _syncingSettings = false; }
        RebuildFileOverlay(fit: true);
    }
}
