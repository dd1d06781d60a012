// 変換画面。

using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GeoConverterJP.Engine;
using System.Linq;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;

namespace GeoConverterJP.ViewModels;

public partial class FileConversionViewModel : ObservableObject
{
    /// <summary>
    /// Starts true, so before anything clears it InputZoneNumberEnabled depends only on the
    /// selected zone kind.
    /// </summary>
    private bool _inputRefUiEnabled = true;

    // ── 入力ファイル情報（〈入力ファイル〉パネル）──
    public ObservableCollection<OutputRefItem> DisplayedOutputRefs { get; } = new();
    /// <summary>
    /// The generated InputFileName feeds InputTileSubtitle and ViewFileSubtitle, which treat an
    /// empty name as no file loaded.
    /// </summary>
    [ObservableProperty] private string inputFileName = "";
    [ObservableProperty] private string inputFormatName = "";
    [ObservableProperty] private string inputCountText = "";
    [ObservableProperty] private string declaredRefText = "";
    [ObservableProperty] private string inputSidecarText = "";
    [ObservableProperty] private string effectiveInputRefText = "";
    [ObservableProperty] private string inputMapSubtitle = " ";
    [ObservableProperty] private string missingInfoSubtitle = " ";
    [ObservableProperty] private string otherFormatNote = "";
    [ObservableProperty] private string wgs84FixedNote = "";
    [ObservableProperty] private string detectedEncoding = "";

    // ── 〈CSV 列〉 ──
    [ObservableProperty] private string latColumnLabel = "緯度列";
    [ObservableProperty] private string lonColumnLabel = "経度列";
    [ObservableProperty] private string autoColumnNote = "";
    [ObservableProperty] private string meshCandidateText = "";

    [ObservableProperty] private string helmertButtonText = "位置合わせ（任意座標 → 公共座標・2 点以上の対応点）";

    /// <summary>対応点表。</summary>
    public ObservableCollection<HelmertPairRow> HelmertPairs { get; } = new();

    // ── 高さ列 ──
    public ObservableCollection<string> Headers { get; } = new();
    public ObservableCollection<string> OptionalHeaders { get; } = new();
    [ObservableProperty] private string heightColumn = "（なし）";
    [ObservableProperty] private string nameColumn = "（なし）";
    [ObservableProperty] private string meshCodeColumn = "（なし）";
    [ObservableProperty] private bool meshCodeCenter = true;

    // ── 座標表示形式（表示時のみ。内部の数値には影響しません）──
    [ObservableProperty] private string coordinateDisplayMode = "DD";   // DD / DMS

    /// <summary>
    /// Any CoordinateDisplayMode other than the exact string "DMS" counts as DD through IsDms and
    /// IsDd, so these spellings must match that comparison.
    /// </summary>
    public IReadOnlyList<string> DisplayModes { get; } = new[] { "DD", "DMS" };   // MainWindow.axaml の ListBox.ItemsSource

    // ── 列候補に当たりをつけて警告（否定的でない）──
    public ObservableCollection<string> ColumnWarnings { get; } = new();

    public ObservableCollection<SidecarStatusRow> InputSidecarStatus { get; } = new();

    // ── 補足情報（HD+V 等の WriteSidecar がある形式のみ使われる）──
    [ObservableProperty] private string draftDatum = "";
    [ObservableProperty] private string draftSystem = "";
    /// <summary>
    /// Held as a decimal and starting at 9; DraftNeedsZone decides when the value is relevant.
    /// </summary>
    [ObservableProperty] private decimal draftZone = 9;
    [ObservableProperty] private string draftVariant = "";
    [ObservableProperty] private string draftAxisOrder = "";
    [ObservableProperty] private string draftHeightDatum = "";
    [ObservableProperty] private string draftOffsetToTP = "";
    [ObservableProperty] private string draftGeoid = "";
    [ObservableProperty] private string draftEpoch = "";
    [ObservableProperty] private string draftSurveyDate = "";
    [ObservableProperty] private string draftHeightRev = "";
    [ObservableProperty] private string draftEncoding = "";

    // ComboBox の候補。値は C# の raw 値（engine の正本）。
    public IReadOnlyList<Choice<string>> DraftDatumChoices { get; } = new[]
    {
        new Choice<string>("", "未指定"),
        new Choice<string>("Tokyo", "Tokyo"),
        new Choice<string>("JGD2000", "JGD2000"),
        new Choice<string>("JGD2011", "JGD2011"),
        new Choice<string>("JGD2024", "JGD2024"),
        new Choice<string>("WGS84", "WGS84"),
    };

    // JGD2024 の補正系。表示名で説明します。値は engine の正本。使える補正系だけを並べる。
    public IReadOnlyList<Choice<string>> DraftVariantChoices { get; } = new[]
    {
        new Choice<string>("",        "既定（補足ファイルの補正系。無く観測日あり→jgd2024d）"),
        new Choice<string>("jgd2024", "jgd2024"),
        new Choice<string>("jgd2024b", "jgd2024b（地震時）"),
        new Choice<string>("jgd2024c", "jgd2024c（セミダイナミック）"),
        new Choice<string>("jgd2024d", "jgd2024d（定常時）"),
        new Choice<string>("jgd2024bc", "jgd2024bc（地震→セミ）"),
        new Choice<string>("jgd2024bd", "jgd2024bd（地震→定常）"),
    }.Where(c => GeoConverterJP.Formats.DatumExtensions.FromRawValue(c.Value) is not { } d || PointConverter.IsAvailable(d)).ToList();

    /// <summary>
    /// DraftIsPlane and DraftIsUtm compare DraftSystem against "plane_rectangular" and "utm", so
    /// these raw values cannot change without changing those checks.
    /// </summary>
    public IReadOnlyList<Choice<string>> DraftSystemChoices { get; } = new[]
    {
        new Choice<string>("", "未指定"),
        new Choice<string>("geographic", "緯度経度"),
        new Choice<string>("plane_rectangular", "平面直角"),
        new Choice<string>("utm", "UTM"),
    };

    // 補足ファイルの軸順の値と同じ綴りで保存する。"north,east"＝DXF で x に北。綴りを違えると
    // 保存時に捨てられるので、この GUI だけの綴りにしてはいけない。
    public IReadOnlyList<Choice<string>> DraftAxisChoices { get; } = new[]
    {
        new Choice<string>("", "未指定"),
        new Choice<string>("north,east", "北, 東（DXF: x＝北・測量 CAD）"),
        new Choice<string>("east,north", "東, 北（DXF: x＝東・一般）"),
        new Choice<string>("lat,lon", "1 つ目＝緯度・2 つ目＝経度"),
        new Choice<string>("lon,lat", "1 つ目＝経度・2 つ目＝緯度"),
    };

    /// <summary>
    /// The empty value means the height datum is unspecified, while "none" states that the data has
    /// no height.
    /// </summary>
    public IReadOnlyList<Choice<string>> DraftHeightChoices { get; } = new[]
    {
        new Choice<string>("", "未指定"),
        new Choice<string>("ellipsoidal", "楕円体高"),
        new Choice<string>("TP", "標高（T.P.）"),
        new Choice<string>("AP", "特殊基準面 AP"),
        new Choice<string>("OP", "特殊基準面 OP"),
        new Choice<string>("YP", "特殊基準面 YP"),
        new Choice<string>("none", "高さ無し"),
    };

    public IReadOnlyList<Choice<string>> DraftGeoidChoices { get; } = new[]
    {
        new Choice<string>("", "未指定"),
        new Choice<string>("2011", "2011"),
        new Choice<string>("2024", "2024"),
    };

    public IReadOnlyList<Choice<string>> DraftEpochChoices { get; } = new[]
    {
        new Choice<string>("", "未指定"),
        new Choice<string>("2000", "2000"),
        new Choice<string>("2011", "2011"),
        new Choice<string>("2024", "2024"),
    };

    /// <summary>
    /// Uses the same raw spellings as HeightRevChoices in the constructor, except that the empty
    /// entry here means unspecified.
    /// </summary>
    public IReadOnlyList<Choice<string>> DraftHeightRevChoices { get; } = new[]
    {
        new Choice<string>("", "未指定"),
        new Choice<string>("before_2025-04", "2025-04 より前"),
        new Choice<string>("after_2025-04", "2025-04 以降"),
    };

    /// <summary>
    /// The empty value leaves the encoding to detection instead of forcing one.
    /// </summary>
    public IReadOnlyList<Choice<string>> DraftEncodingChoices { get; } = new[]
    {
        new Choice<string>("", "自動判定"),
        new Choice<string>("Shift_JIS", "Shift_JIS"),
        new Choice<string>("UTF-8", "UTF-8"),
        new Choice<string>("UTF-8-BOM", "UTF-8（BOM 付き）"),
    };

    /// <summary>
    /// DraftTouched reloads this from _session.Draft.IsEmpty after every pull, so it reflects the
    /// session's draft rather than the fields on screen.
    /// </summary>
    [ObservableProperty] private bool draftIsEmpty = true;
    [ObservableProperty] private string infoSheetIntro = "";
    [ObservableProperty] private string savedSidecarText = "";

    // ── 〈出力座標系〉──
    public ObservableCollection<OutputRefItem> OutputRefs { get; } = new();
    /// <summary>
    /// Filled in once by the constructor from OutputRefs.Count.
    /// </summary>
    [ObservableProperty] private string outputRefCountText = "";

    public ObservableCollection<OutputRefItem> TargetRefCandidates { get; } = new();

    // ── 〈出力〉 ──
    [ObservableProperty] private string outputFolder = "";
    [ObservableProperty] private string outputFolderName = "未選択";
    [ObservableProperty] private string outputFileName = "";
    [ObservableProperty] private string outputSurveyDate = "";
    [ObservableProperty] private string outputNote = "";
    public ObservableCollection<SidecarStatusRow> OutputSidecarPreview { get; } = new();

    // ── 進捗・ログ ──
    [ObservableProperty] private string progressText = "0%";
    /// <summary>
    /// Initial prompt shown before any file is chosen.
    /// </summary>
    [ObservableProperty] private string status = "入力ファイルを選んでください。";
    [ObservableProperty] private string completedText = "";
    [ObservableProperty] private string completedCcqText = "";
    [ObservableProperty] private string completedSidecarText = "";

    /// <summary>
    /// Log lines are added to the session first. ApplyHelmert, for example, calls _session.AddLog
    /// and then RefreshLogs.
    /// </summary>
    public ObservableCollection<string> Logs { get; } = new();

    /// <summary>サンプルファイル。</summary>
    public ObservableCollection<Choice<string>> SampleFiles { get; } = new();

    /// <summary>
    /// Builds the conversion session from the given transformer and from sidecar defaults backed by
    /// the settings, then picks the initial entry of every picker. Defaults are assigned to the
    /// generated backing fields, which raises no change notifications, so this only works while
    /// nothing is bound yet.
    /// </summary>
    public FileConversionViewModel(AppSettings settings, ICoordinateTransformer transformer)
    {
        _settings = settings;
        // The session reads its sidecar defaults through SettingsSidecarDefaults, and the next two
        // lines copy the sidecar and DXF axis flags from the same settings object.
        _session = new FileConversionSession(transformer, new SettingsSidecarDefaults(settings));
        _session.WritesSidecar = settings.WriteSidecar;
        _session.DxfXAxisNorth = settings.DxfXAxisNorth;
        // The session's progress callback does not set Progress directly. Dispatcher.UIThread.Post
        // queues the update on the Avalonia UI thread, so it can be called from any thread, and
        // Progress changes only after the callback has already returned.
        _session.Progress = p => Avalonia.Threading.Dispatcher.UIThread.Post(() => Progress = p);

        InputDatums = PointConverter.Options();
        // First throws if PointConverter.Options() offers no JGD2024 entry, so that datum must
        // always be in the list.
        selectedInputDatum = InputDatums.First(o => o.Value == Datum.Jgd2024);

        ZoneKinds = new[] { new Choice<ZoneKind>(ZoneKind.Geographic, "地理座標（緯度経度）"), new Choice<ZoneKind>(ZoneKind.Jp, "平面直角座標（系番号を指定）"), new Choice<ZoneKind>(ZoneKind.Utm, "UTM（帯番号を指定）") };   // ReferenceScreen.swift の InputReference.ZoneKind ピッカー（この並び）に合わせる
        // ZoneKinds[1] is the plane-rectangular entry, so a fresh screen assumes projected input
        // in the settings' default zone.
        selectedInputZoneKind = ZoneKinds[1];
        // 設定の既定の系番号を起動時に反映する。
        inputZoneNumber = settings.DefaultZone;
        // The screen's field and the session (set above) both start from settings.DxfXAxisNorth.
        dxfXAxisNorth = settings.DxfXAxisNorth;

        OutputFormats = GeoFileFormatInfo.OutputCases
                                         .Select(f => new Choice<GeoFileFormat>(f, GeoFileFormatInfo.DisplayName(f))).ToList();   // 出力できる形式だけ（OutputCases の順）
        // Indexing [0] throws if OutputCases is empty, so at least one output format must exist.
        selectedOutputFormat = OutputFormats[0];
        CsvModes = new[] { new Choice<CsvWriteMode>(CsvWriteMode.Append, CsvWriteMode.Append.DisplayName()), new Choice<CsvWriteMode>(CsvWriteMode.Direct, CsvWriteMode.Direct.DisplayName()) };
        selectedCsvMode = CsvModes[0];
        // Enum.GetValues returns the values sorted by their numeric value, so the picker order and
        // the default at index 0 follow the enum's numbering.
        EncodingChoices = System.Enum.GetValues<OutputEncodingChoice>().Select(c => new Choice<OutputEncodingChoice>(c, c.DisplayName())).ToList();   // default, Shift_JIS, UTF-8, UTF-8-BOM — ReferenceScreen.swift の「文字コード」ピッカー（この順）に合わせる
        selectedEncodingChoice = EncodingChoices[0];
        // The value 0 means no mesh code is added. Each other digit count gets its label from
        // MeshCode.Label; for example, 8 is shown as MeshCode.Label(8).
        var digits = new List<Choice<int>> { new Choice<int>(0, "付けない") };
        // ReferenceScreen.swift の「メッシュコードの加工」ピッカー（この順）に合わせる
        digits.AddRange(new[] { 4, 6, 8, 9, 10, 11 }.Select(d => new Choice<int>(d, MeshCode.Label(d))));
        MeshDigitChoices = digits;
        selectedMeshDigits = MeshDigitChoices[0];
        // Here the empty value means no height revision is written to the output.
        HeightRevChoices = new[] { new Choice<string>("", "書かない"), new Choice<string>("before_2025-04", "before_2025-04"), new Choice<string>("after_2025-04", "after_2025-04") };   // ReferenceScreen.swift の「高さ改定（出力）」ピッカー（この順）に合わせる
        selectedOutputHeightRev = HeightRevChoices[0];

        // 既定: JGD2011 の緯度経度と JGD2024 の公共座標（既定の系）
        OutputRefs.Add(new OutputRefItem(new CoordRef(Datum.Jgd2011)));
        // With DefaultZone 9, this adds JGD2024 zone 9 after JGD2011 geographic, giving two output
        // references.
        OutputRefs.Add(new OutputRefItem(new CoordRef(Datum.Jgd2024, Zone.Jp(settings.DefaultZone))));
        // With the two default references, this reads "出力座標系 (2系)".
        outputRefCountText = $"出力座標系 ({OutputRefs.Count}系)";

        // Like the session flag set earlier, this starts from settings.WriteSidecar.
        writesSidecar = settings.WriteSidecar;

        // 補足情報の入力 ComboBox の候補（値は C# の raw 値＝engine の正本。UI では日本語表示）
        DraftDatums = new[] { "", "Tokyo", "JGD2000", "JGD2011", "JGD2024", "WGS84" };
        DraftSystems = new[] { "", "geographic", "plane_rectangular", "utm" };
        // 使える補正系だけにする。
        DraftVariants = new[] { "", "jgd2024", "jgd2024b", "jgd2024c", "jgd2024d", "jgd2024bc", "jgd2024bd" }  // 表示名は DraftVariantChoices
            .Where(v => GeoConverterJP.Formats.DatumExtensions.FromRawValue(v) is not { } d
                        || PointConverter.IsAvailable(d)).ToList();
        DraftAxisOrders = new[] { "", "north,east", "east,north", "lat,lon", "lon,lat" };
        DraftHeightDatums = new[] { "", "ellipsoidal", "TP", "AP", "OP", "YP", "none" };
        DraftGeoids = new[] { "", "2011", "2024" };
        DraftEpochs = new[] { "", "2000", "2011", "2024" };
        DraftHeightRevs = new[] { "", "before_2025-04", "after_2025-04" };
        DraftEncodings = new[] { "", "Shift_JIS", "UTF-8", "UTF-8-BOM" };

        // Runs last, after every default above is in place.
        SetupDefaultExportFolder();
    }

    /// <summary>入力ファイル選択ダイアログ（View から渡す）。</summary>
    public Func<Task<string?>>? PickInputFile { get; set; }

    /// <summary>出力フォルダ選択ダイアログ（View から渡す）。</summary>
    public Func<System.Threading.Tasks.Task<string?>>? PickOutputFolder { get; set; }

    /// <summary>確認ダイアログ等のファイル選択（View から渡す）。汎用。</summary>
    public Func<Task<string?>>? PickAnyFile { get; set; }

    /// <summary>テキスト表示ウィンドウ（title, text）。View から渡す。</summary>
    public Action<string, string>? ShowText { get; set; }

    /// <summary>地図モードへ渡す入力データ。出力したファイルを読み直し、入出力の対応が取れていれば出力側も渡す。</summary>
    public (ConversionMapData Data, string? Note) MapDataWithOutput(string outputPath)
    {
        // The input side always comes from this screen's session, so it can still be drawn if
        // re-reading the output fails.
        var input = _session.InputFeatureSetForMap();
        var inputRef = _session.EffectiveInputRef;
        try
        {
            // 出力ファイルは画面が指定した系のはず。補足ファイルがあれば座標系は引き継がれる。
            var re = new FileConversionSession(new Engine.IxbeVoTransformer(), null);
            re.LoadFile(outputPath);
            // Output is drawn only when the read reported no error, found a format and resolved a
            // coordinate reference. Otherwise control falls through to the input-only result
            // below.
            if (re.ErrorMessage is null && re.InputFormat is not null && !re.InputCRSIsUnset)
            {
                var output = re.InputFeatureSetForMap();
                // Pairs are drawn only when feature counts match. For example, 120 input and 118
                // output features give input only, plus a note naming both counts.
                if (output.Features.Count == input.Features.Count)
                    return (new ConversionMapData(input, inputRef, output, re.EffectiveInputRef), null);
                return (new ConversionMapData(input, inputRef),
                    $"出力の地物の数（{output.Features.Count}）が入力（{input.Features.Count}）と違うので、入力だけ描きました");
            }
        }
        catch (Exception e)
        {
            // The exception is logged as a warning and not rethrown, so the method still returns
            // the input-only map below.
            IxbeVo.Logging.Log.Warn($"ugc -open: 出力の読み直しに失敗: {e.Message}");
        }
        // Reached both after an exception and when the re-read output lacks a format, a reference
        // or has an error.
        return (new ConversionMapData(input, inputRef), "出力のファイルを読み直せないので、入力だけ描きました");
    }

    /// <summary>出力形式 ComboBox を指定の形式に合わせる。</summary>
    public void SelectOutputFormat(GeoFileFormat f)
    {
        // A format missing from OutputFormats leaves the current selection unchanged.
        if (OutputFormats.FirstOrDefault(c => c.Value == f) is { } choice) SelectedOutputFormat = choice;
    }

    /// <summary>地図に描く（View から渡す）。入力と出力を並べて描く。</summary>
    public Action<ConversionMapData>? ShowOnMap { get; set; }

    /// <summary>補足情報の確認シートを開く別ウィンドウ（View から渡す）。</summary>
    public Action? RequestAdditionalInfo { get; set; }

    // ── CRS 選択欄の値 ──

    /// <summary>入力ファイルの基準系欄に並べるデータム（既定は JGD2024）。</summary>
    public IReadOnlyList<GeoConverterJP.Services.DatumOption> InputDatums { get; }

    /// <summary>投影法の種類。</summary>
    public IReadOnlyList<Choice<ZoneKind>> ZoneKinds { get; }   // ReferenceScreen.swift の InputReference.ZoneKind ピッカー（地理座標・平面直角座標・UTM）

    /// <summary>系番号欄は平面直角か UTM のときだけ効く（地理座標を選んだときは要らない）。</summary>
    public bool InputZoneNumberEnabled => InputRefUiEnabled && SelectedInputZoneKind.Value != ZoneKind.Geographic;

    /// <summary>入力欄の件名。</summary>
    public string InputTileSubtitle => InputFileName.Length != 0 ? InputFileName : "未選択";

    /// <summary>「ファイルを選んで中身を見る」の行。</summary>
    public string ViewFileSubtitle => InputFileName.Length != 0 ? "読み込んだファイルの中身" : "ファイルを選んで中身を見る";

    /// <summary>位置合わせ（未設定なら null）。</summary>
    public Helmert2D? Helmert => _session.Helmert;

    /// <summary>対応点の候補（地物の最初の 200 点）。</summary>
    public List<Choice<HelmertPairRow>> FeaturePointChoices() => _session.FeatureSet.Points.Take(200)
        .Select(p => new Choice<HelmertPairRow>(
            new HelmertPairRow { Name = p.Name, X = (p.X ?? p.Lat)?.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                                 Y = (p.Y ?? p.Lon)?.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) ?? "" },
            p.Name.Length == 0 ? "(無名)" : p.Name)).ToList();

    /// <summary>対応点表から位置合わせを求める。</summary>
    public Helmert2D? FitHelmert() => Helmert2D.Fit(HelmertPairs.Select(r => r.ToPair()));

    /// <summary>
    /// Saves the current pair table into the session together with h, even when h is null, which
    /// removes the alignment. The session is updated before RefreshHelmertText and RefreshLogs so
    /// that both show the new state.
    /// </summary>
    public void ApplyHelmert(Helmert2D? h)
    {
        _session.HelmertPairs = HelmertPairs.Select(r => r.ToPair()).ToList();
        _session.Helmert = h;
        RefreshHelmertText();
        // MaxResidual is formatted with three decimals in the invariant culture; for example,
        // 0.01234 becomes "0.012".
        _session.AddLog(h is null ? "位置合わせを外しました" : $"位置合わせを適用: 最大残差 {h.MaxResidual.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} m");
        RefreshLogs();
    }

    /// <summary>DMS 表示。</summary>
    public bool IsDms => CoordinateDisplayMode == "DMS";

    /// <summary>DD 表示。</summary>
    public bool IsDd => !IsDms;

    /// <summary>列候補の警告が 1 件でもあるか。</summary>
    public bool HasColumnWarnings => ColumnWarnings.Count > 0;

    /// <summary>補足情報の入力欄（値は C# の raw 値＝engine の正本、UI では日本語表示）。</summary>
    public IReadOnlyList<string> DraftDatums { get; }
    public IReadOnlyList<string> DraftSystems { get; }
    /// <summary>
    /// Built in the constructor with the same availability filter as DraftVariantChoices, so both
    /// lists hold the same raw values.
    /// </summary>
    public IReadOnlyList<string> DraftVariants { get; }
    public IReadOnlyList<string> DraftAxisOrders { get; }
    public IReadOnlyList<string> DraftHeightDatums { get; }
    public IReadOnlyList<string> DraftGeoids { get; }
    public IReadOnlyList<string> DraftEpochs { get; }
    public IReadOnlyList<string> DraftHeightRevs { get; }
    public IReadOnlyList<string> DraftEncodings { get; }

    /// <summary>
    /// Falls back to the first entry, the empty one in every draft list, without changing the
    /// stored string. For example, a DraftDatum of "xyz" shows as 未指定 but stays "xyz" until the
    /// user picks a choice.
    /// </summary>
    static Choice<string> Find(IReadOnlyList<Choice<string>> list, string raw)
        => list.FirstOrDefault(c => c.Value == raw) ?? list[0];

    // ComboBox の SelectedItem へ Binding できる形。
    public Choice<string> SelectedDraftDatum
    {
        // Computed on every read with no backing field of its own, so it refreshes only when a
        // PropertyChanged for this name is raised, for example through DraftTouched.
        get => Find(DraftDatumChoices, DraftDatum);
        // A null selection from the ComboBox stores the empty string, meaning unspecified.
        set => DraftDatum = value?.Value ?? "";
    }

    public Choice<string> SelectedDraftVariant
    {
        // A variant filtered out of DraftVariantChoices displays as the default entry, while
        // DraftVariant keeps its raw value.
        get => Find(DraftVariantChoices, DraftVariant);
        set => DraftVariant = value?.Value ?? "";
    }

    public Choice<string> SelectedDraftSystem
    {
        get => Find(DraftSystemChoices, DraftSystem);
        set => DraftSystem = value?.Value ?? "";
    }

    public Choice<string> SelectedDraftAxis
    {
        get => Find(DraftAxisChoices, DraftAxisOrder);
        set => DraftAxisOrder = value?.Value ?? "";
    }

    public Choice<string> SelectedDraftHeight
    {
        get => Find(DraftHeightChoices, DraftHeightDatum);
        set => DraftHeightDatum = value?.Value ?? "";
    }

    public Choice<string> SelectedDraftGeoid
    {
        get => Find(DraftGeoidChoices, DraftGeoid);
        set => DraftGeoid = value?.Value ?? "";
    }

    public Choice<string> SelectedDraftEpoch
    {
        get => Find(DraftEpochChoices, DraftEpoch);
        set => DraftEpoch = value?.Value ?? "";
    }

    public Choice<string> SelectedDraftHeightRev
    {
        get => Find(DraftHeightRevChoices, DraftHeightRev);
        set => DraftHeightRev = value?.Value ?? "";
    }

    public Choice<string> SelectedDraftEncoding
    {
        get => Find(DraftEncodingChoices, DraftEncoding);
        set => DraftEncoding = value?.Value ?? "";
    }

    // 下書き欄が変わったら選択を通知し、セッションへ反映する
    private void DraftTouched(string? selectedName)
    {
        // The Selected* wrappers are computed, so their change must be raised by name here for the
        // ComboBox to follow the raw field.
        OnPropertyChanged(selectedName);
        // While _pushingDraft is set, only the notification goes out: the draft is not pulled into
        // the session and DraftIsEmpty is left as it is.
        if (_pushingDraft) return;
        PullDraftToSession();
        // Read after the pull so it reflects the session's draft as just updated.
        DraftIsEmpty = _session.Draft.IsEmpty;
    }

    /// <summary>JGD2024 のときだけ補正系の欄を見せる。</summary>
    public bool DraftIsJgd2024 => DraftDatum == "JGD2024";

    /// <summary>平面直角を選んでいるか。</summary>
    public bool DraftIsPlane => DraftSystem == "plane_rectangular";

    /// <summary>UTM を選んでいるか。</summary>
    public bool DraftIsUtm => DraftSystem == "utm";

    /// <summary>系番号欄が意味を持つとき（平面直角か UTM）。</summary>
    public bool DraftNeedsZone => DraftIsPlane || DraftIsUtm;
}
