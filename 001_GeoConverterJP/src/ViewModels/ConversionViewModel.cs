/*
 * Drives the single-point conversion screen. A typed-in or simulated point becomes one WGS84 base
 * coordinate, and every output row (row 2 plus up to 14 extra rows) is converted from that base
 * independently. Row 1 and row 2 hold the input and main target systems. The extra rows are kept
 * numbered consecutively from 3, because both the saved settings file and lookups by row number
 * depend on that. Settings changes, license changes and the engine start-up all feed back into the
 * same pipeline: ConvertAllCoordinates, then the gap notes, then a MapDisplayRequest raised
 * through MapUpdated.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using IxbeVo.Desktop;
using IxbeVo.Logging;

// 変換ページにあたる画面。手入力（系・座標）→ WGS84 → 行 2 の系、が主経路で、
// シミュレーション（GPS）も同じ画面を使う。
// 基準の座標は BaseCoordinate（WGS84）一つに持ち、各行の結果はそこから求める。
// 表示と地図は、オーナーに渡す MapDisplayRequest を作って渡す。

namespace GeoConverterJP.ViewModels;

/// <summary>変換画面の状態と計算。真値は IxbeVo、表示は呼び出し側。</summary>
public partial class ConversionViewModel : ObservableObject
{
    private readonly AppSettings _settings;

    /// <summary>
    /// Row1 and Row2 must exist before LoadConversionSettings runs, because loading writes into
    /// their CoordRef. While _initializing is still true, OnInputModeChanged ignores changes. The
    /// inputHeight field is set directly, so no change notification is raised for it during
    /// construction.
    /// </summary>
    public ConversionViewModel(AppSettings settings)
    {
        _settings = settings;
        Row1 = new ConversionRowDisplay(1, AppSettings.DefaultInputRef);
        Row2 = new ConversionRowDisplay(2, AppSettings.DefaultSelectedRef);
        LoadConversionSettings();       // 行 3 以降（ファイルがあれば）
        SetManualInputText(AppSettings.DefaultManualLatitude, AppSettings.DefaultManualLongitude);
        inputHeight = "0";
        _settings.PropertyChanged += OnSettingsChanged;
        // ライセンスの状態が変わると 行 3 以降の追加の可否が変わる。
        App.License.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(LicenseManager.State)) { OnPropertyChanged(nameof(IsPremium)); OnPropertyChanged(nameof(CanAddSystem)); } };
        // From here on, mode changes take effect. The input labels are refreshed once, because the
        // stored row 1 system may be projected rather than geographic.
        _initializing = false;
        RefreshInputLabels();
    }

    public AppSettings Settings => _settings;
    public string Credit => GsiAttribution.ShortCredit;

    /// <summary>
    /// Supplies the longitude used to pick a UTM zone automatically. It prefers the last converted
    /// input point, then the WGS84 base, and returns null when neither has a position.
    /// </summary>
    private double? CurrentInputLongitudeForAuto()
    {
        if (InputCoordinate is { HasPosition: true } i) return i.Longitude;
        if (BaseCoordinate is { HasPosition: true } b) return b.Longitude;
        return null;
    }

    /// <summary>
    /// With rows starting at 3, the highest extra row number is 16.
    /// </summary>
    public const int MaxAdditionalSystems = 14;   // 追加行（行 3 以降）の上限

    public void AddAdditionalSystem(Datum datum) => AddAdditionalSystem(new CoordRef(datum));

    // 追加は ライセンス（無料試用を含む）開放後（無料では「WGS84 → 行 2」の 1 行だけ）。
    public void AddAdditionalSystem(CoordRef r)
    {
        // The license is checked before capacity, so an unlicensed user always sees the license
        // message. The new row's number is 3 plus the current count; for example, with rows 3 and
        // 4 present, the new row is 5. Every row is reconverted, not only the new one.
        Log.Info($"cmdConvAddRef {r.ShortName}");
        if (!IsPremium) { Status = "変換先の追加（行 3 以降）はライセンス（試用を含む）でご利用いただけます。行 2 の変換先はどの座標系でも無料で選べます。"; return; }
        if (!CanAddSystem) { Status = $"追加座標系は最大 {MaxAdditionalSystems} 行です。"; return; }
        var row = 3 + AdditionalSystems.Count;
        AdditionalSystems.Add(new ConversionRowDisplay(row, Sanitized(r)));
        OnPropertyChanged(nameof(CanAddSystem));
        ConvertAllCoordinates();
    }

    public void RemoveAdditionalSystem(int row)
    {
        // An unknown row number is ignored. Results are not recomputed, because each remaining row
        // keeps its own result and only its number changes; removing row 4 from rows 3, 4, 5
        // leaves rows 3 and 4.
        Log.Info($"cmdConvRemoveRef {row}");
        var item = AdditionalSystems.FirstOrDefault(r => r.Row == row);
        if (item is null) return;
        AdditionalSystems.Remove(item);
        // 行番号を振り直す（保存の形式が「行 3 以降は連番」のため）。
        for (var i = 0; i < AdditionalSystems.Count; i++) AdditionalSystems[i].Row = 3 + i;
        OnPropertyChanged(nameof(CanAddSystem));
    }

    // ---- 保存（GeoConversionSettings.xml） ----

    /// <summary>表示中の座標系構成（行 1 + 行 2 + 追加行）を保存する。</summary>
    [RelayCommand]
    private void SaveConversionSettings()
    {
        // Row 1 is written with the tag "gps" in simulation mode and "input" otherwise. Rows 2 and
        // up are tagged "conversion", with the extra rows in row order. If the old file was
        // unreadable, the status also names the path where it was kept.
        Log.Info("cmdConvSaveSettings");
        if (!LicenseGate.IsOpen)   // 未登録なら保存しない
        {
            Status = "結果のファイル保存はライセンス（試用を含む）でご利用いただけます。1 点の座標変換と画面での確認はそのまま使えます。設定の「ライセンス」から登録してください。";
            return;
        }
        var settings = new ConversionSettings
        {
            Systems = { ConversionSystemConfig.From(InputMode == InputMode.Simulation ? "gps" : "input", 1, InputRef) },
        };
        settings.Systems.Add(ConversionSystemConfig.From("conversion", 2, SelectedRef));
        foreach (var row in AdditionalSystems.OrderBy(r => r.Row))
            settings.Systems.Add(ConversionSystemConfig.From("conversion", row.Row, row.CoordRef));
        Status = ConversionStore.SaveSettings(settings, out var broken)
            ? $"設定を保存しました（{settings.Systems.Count} 行）: {AppPaths.ConversionSettingsFile()}" + (broken is null ? "" : $"。前のファイルは壊れていたので {broken} に残しました")
            : "設定を保存できませんでした。";
    }

    /// <summary>保存済みの座標系構成を行 1・行 2 と追加行へ復元する。ファイルがなければ既定どおり。</summary>
    private void LoadConversionSettings()
    {
        // Entries are applied in row order. An entry whose system cannot be rebuilt is skipped
        // with a warning. If several entries share row 1 or row 2, the last one wins. The row
        // numbers stored for extra rows are not reused: each kept entry is renumbered to 3 plus
        // the current count, and entries beyond 14 are dropped.
        var loaded = ConversionStore.LoadSettings();
        if (loaded is null) { LoadDefaultSettings(); return; }

        AdditionalSystems.Clear();
        foreach (var c in loaded.Systems.OrderBy(c => c.Row))
        {
            if (c.ToCoordRef() is not { } r) { Log.Warn($"不明な座標系: {c.SystemType}"); continue; }
            switch (c.Row)
            {
                case 1:
                    // 自動判別の系はファイルからは復元せず、系番号 12 にする。
                    if (r.Zone.Kind == ZoneKind.JpAuto) r = r with { Zone = Zone.Jp(AppSettings.DefaultZoneNumber) };
                    Row1.CoordRef = Sanitized(r);
                    break;
                case 2: Row2.CoordRef = Sanitized(r); break;
                default:
                    // Extra rows whose datum has no data in this build are dropped here instead of
                    // being sanitized to JGD2024.
                    if (!PointConverter.IsAvailable(r.Datum)) { Log.Info($"この版では使えない座標系の行を外しました: {r.ShortName}"); break; }
                    if (AdditionalSystems.Count < MaxAdditionalSystems) AdditionalSystems.Add(new ConversionRowDisplay(3 + AdditionalSystems.Count, Sanitized(r)));
                    break;
            }
        }

        // 行 3 以降に JGD2024（地理）がなければ先頭に足す。既にあれば触らない。
        var jgd2024Geo = new CoordRef(Datum.Jgd2024);
        // Equality is tested on the whole CoordRef, so a JGD2024 row in a plane zone does not
        // count. Nothing is inserted when 14 rows are already present, so the count never goes
        // past the cap. The rows are rebuilt so that numbering restarts at 3 with JGD2024 first.
        if (!AdditionalSystems.Any(r => r.CoordRef == jgd2024Geo) && AdditionalSystems.Count < MaxAdditionalSystems)
        {
            var refs = AdditionalSystems.Select(r => r.CoordRef).ToList();
            refs.Insert(0, jgd2024Geo);
            AdditionalSystems.Clear();
            for (var i = 0; i < refs.Count; i++) AdditionalSystems.Add(new ConversionRowDisplay(3 + i, refs[i]));
        }
        Log.Info($"座標変換設定を復元: 行1={Row1.CoordRef.ShortName} 行2={Row2.CoordRef.ShortName} 追加={AdditionalSystems.Count}");
    }

    /// <summary>保存された座標系構成がないとき、行 1 + 行 2 と追加行に既定を置く。</summary>
    private void LoadDefaultSettings()
    {
        // Before filtering, the list holds 14 systems, seven geographic and seven automatic-zone,
        // which matches MaxAdditionalSystems. Row numbers are assigned after filtering, so they
        // stay consecutive even when some datums are dropped.
        Row1.CoordRef = AppSettings.DefaultInputRef;
        Row2.CoordRef = AppSettings.DefaultSelectedRef;
        AdditionalSystems.Clear();
        var additions = new[]
        {
            new CoordRef(Datum.Jgd2024),
            new CoordRef(Datum.Jgd2011),
            new CoordRef(Datum.Jgd2000),
            new CoordRef(Datum.Tokyo),
            new CoordRef(Datum.Jgd2024, Zone.JpAuto),
            new CoordRef(Datum.Jgd2011, Zone.JpAuto),
            new CoordRef(Datum.Jgd2000, Zone.JpAuto),
            new CoordRef(Datum.Tokyo, Zone.JpAuto),
        }.Where(r => PointConverter.IsAvailable(r.Datum)).ToList();   // この版に無い系（セミ・ダイナミック補正）は並べない
        for (var i = 0; i < additions.Count; i++)
            AdditionalSystems.Add(new ConversionRowDisplay(3 + i, additions[i]));
        Log.Info("座標変換設定: 既定を適用");
    }

    // ---- 入力モードの切り替え ----

    partial void OnInputModeChanged(InputMode value)
    {
        // Switching to simulation resets the input system to WGS84 before the preset point is
        // converted. Switching to manual keeps the current input system and fields. Only when
        // either coordinate box is blank does it fall back to WGS84 at the default point with
        // height 0; it then converts straight away if the engine is ready.
        if (_initializing) return;
        if (value == InputMode.Simulation)
        {
            InputRef = CoordRef.Wgs84;      // inputRef を WGS84 にしてからシミュレーション経路へ入る
            UpdateSimulationLocation();
            return;
        }
        if (string.IsNullOrWhiteSpace(InputLatitude) || string.IsNullOrWhiteSpace(InputLongitude))
        {
            InputRef = CoordRef.Wgs84;
            SetManualInputText(AppSettings.DefaultManualLatitude, AppSettings.DefaultManualLongitude);
            InputHeight = "0";
        }
        if (IsReady) ApplyManualInput();
    }

    // 準備前やシミュレーション時は「変換」できない。
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConvertCommand), nameof(MoveMapCommand), nameof(SaveCommand))]
    private bool isReady;

    /// <summary>
    /// Changing the mode re-evaluates Convert and MoveMap, which are allowed only in manual mode,
    /// and refreshes IsManual and IsSimulation.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConvertCommand), nameof(MoveMapCommand)), NotifyPropertyChangedFor(nameof(IsManual), nameof(IsSimulation))]
    private InputMode inputMode = InputMode.Simulation;

    public bool IsManual => InputMode == InputMode.Manual;
    public bool IsSimulation => InputMode == InputMode.Simulation;

    // 系を値でいじるときは Row1 / Row2 を直接編集する（Datum + Zone の連動を保つ）。
    public ConversionRowDisplay Row1 { get; }
    /// <summary>
    /// Row 1 and row 2 always exist; only the extra rows can be added or removed.
    /// </summary>
    public ConversionRowDisplay Row2 { get; }

    // 追加行（行 3 から連番）。
    public System.Collections.ObjectModel.ObservableCollection<ConversionRowDisplay> AdditionalSystems { get; } = new();
    /// <summary>
    /// IsPremium is read from LicenseGate on each access. The constructor's license subscription
    /// raises notifications for both properties, so bindings update when the license state changes.
    /// </summary>
    public bool CanAddSystem => IsPremium && AdditionalSystems.Count < MaxAdditionalSystems;   // 無料では追加（行 3 以降）不可

    // 無料では行 1 と行 2 だけ。
    public bool IsPremium => LicenseGate.IsOpen;

    public CoordRef InputRef
    {
        get => Row1.CoordRef;
        // Notification and the label refresh happen only when the value actually differs, because
        // the labels depend on whether the input system is projected or geographic.
        private set { if (Row1.CoordRef == value) return; Row1.CoordRef = value; OnPropertyChanged(); RefreshInputLabels(); }
    }

    public CoordRef SelectedRef
    {
        get => Row2.CoordRef;
        // Unlike InputRef, this setter does not touch the input labels.
        private set { if (Row2.CoordRef == value) return; Row2.CoordRef = value; OnPropertyChanged(); }
    }

    // ---- 入力欄 ----

    /// <summary>手入力の座標。</summary>
    [ObservableProperty] private string inputLatitude = "";
    /// <summary>
    /// The coordinate boxes hold raw text and are parsed only in ApplyManualInput. In projected
    /// systems, the latitude box holds the first plane value and the longitude box the second.
    /// </summary>
    [ObservableProperty] private string inputLongitude = "";
    [ObservableProperty] private string inputHeight = "0";          // 空欄 = 高さを扱わない
    [ObservableProperty] private string firstLabel = "緯度（度 分 秒）";
    [ObservableProperty] private string secondLabel = "経度（度 分 秒）";
    [ObservableProperty] private string firstPlaceholder = "例: 35 40 52.45";
    [ObservableProperty] private string secondPlaceholder = "例: 139 46 1.65";

    /// <summary>変換状態。</summary>
    [ObservableProperty] private string status = "変換データを準備しています…";

    /// <summary>変換詳細の本文。</summary>
    [ObservableProperty] private string detailText = "";

    /// <summary>選んでいるジオイドモデル（2011 / 2024）。</summary>
    public string GeoidLabel => "ジオイド: ジオイド" + _settings.GeoidModel;

    /// <summary>
    /// Resolves the jgd2024d steady-state model from the settings. If the stored version makes the
    /// chooser throw ArgumentException, it retries with all arguments null, so an unknown setting
    /// does not stop conversions or the label.
    /// </summary>
    private Pos2JgdChoice CurrentPos2Jgd()
    {
        try
        {
            return Pos2JgdChooser.Resolve(_settings.Pos2JgdVersion, null, null);
        }
        catch (ArgumentException)
        {
            return Pos2JgdChooser.Resolve(null, null, null);
        }
    }

    /// <summary>
    /// Called before each conversion pass, so that a settings change reaches the transformer before
    /// it is used.
    /// </summary>
    private void ApplyPos2Jgd() => _transformer.Pos2JgdVersion = CurrentPos2Jgd().Id;

    /// <summary>定常時補正モデルの表示。</summary>
    public string Pos2JgdLabel
    {
        get
        {
            // The chooser's note, when present, goes on its own line after a warning sign.
            var choice = CurrentPos2Jgd();
            return "定常時補正（jgd2024d）: " + choice.Label + "・" + choice.Source
                + (choice.Note is { } note ? "\n⚠\uFE0F " + note : "");
        }
    }

    /// <summary>入力欄のラベルと例を、入力の系（平面 / 地理）と表示形式に合わせる。</summary>
    private void RefreshInputLabels()
    {
        var dms = _settings.IsDms;
        // A projected input always gets metre labels and returns early, whatever the DMS setting.
        // UTM uses Northing/Easting wording, and Japanese plane zones use X/Y.
        if (InputRef.Zone.IsProjected)
        {
            var utm = InputRef.Zone.IsUtm;
            FirstLabel = utm ? "Northing（m）" : "X座標（m）";
            SecondLabel = utm ? "Easting（m）" : "Y座標（m）";
            FirstPlaceholder = utm ? "例: 3949267.944" : "例: -116195.662";
            SecondPlaceholder = utm ? "例: 388424.047" : "例: -50807.066";
            return;
        }
        FirstLabel = dms ? "緯度（度 分 秒）" : "緯度";
        SecondLabel = dms ? "経度（度 分 秒）" : "経度";
        FirstPlaceholder = dms ? "例: 35 40 52.45" : "例: 35.681236";
        SecondPlaceholder = dms ? "例: 139 46 1.65" : "例: 139.767125";
    }

    private void SetManualInputText(double lat, double lon)
    {
        // Formatting with eight decimals in the invariant culture keeps the text parseable by
        // TryParseDouble; for example, 35.6745 becomes "35.67450000".
        InputLatitude = lat.ToString("F8", CultureInfo.InvariantCulture);
        InputLongitude = lon.ToString("F8", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// MapUpdated fires after every successful conversion pass. MapRequested fires only when the
    /// user asks to move the map.
    /// </summary>
    public event Action<MapDisplayRequest>? MapUpdated;
    public event Action<MapDisplayRequest>? MapRequested;
    public event Action<CoordRef, IReadOnlyList<CoordRef>>? FileConversionRequested;

    [RelayCommand]
    private void OpenFileConversion()
    {
        Log.Info("cmdNavFileConverter");
        FileConversionRequested?.Invoke(InputRef, CurrentOutputRefs());
    }

    /// <summary>出力側の座標系（行 2 と追加行。この版で使えるものだけ）。</summary>
    public IReadOnlyList<CoordRef> CurrentOutputRefs()
    {
        // Row 2 comes first, then the extra rows in row order. Rows whose datum has no data in
        // this build are filtered out.
        var refs = new List<CoordRef> { SelectedRef };
        refs.AddRange(AdditionalSystems.OrderBy(r => r.Row).Select(r => r.CoordRef));
        return refs.Where(r => PointConverter.IsAvailable(r.Datum)).ToList();
    }

    private readonly IxbeVoTransformer _transformer = new();
    private bool _initializing = true;                 // 初期化中の発火を抑える

    /// <summary>エンジン（測地データ）を初期化し、シミュレーションモードの座標を求める。</summary>
    public async Task InitializeEngineAsync()
    {
        // Engine initialisation runs on the thread pool. If it throws, IsReady stays false and
        // every conversion path keeps refusing. Datasets that fail to open are listed in the
        // status, and the rest are still used.
        IReadOnlyList<string> failed;
        try
        {
            failed = await Task.Run(() => EngineService.Initialize());
        }
        catch (Exception e)
        {
            Log.Error($"変換データの準備に失敗: {e.Message}");
            Status = $"変換データを準備できませんでした: {e.Message}";
            return;
        }
        IsReady = true;
        Status = failed.Count == 0
            ? "準備できました。"
            : $"一部の変換データを開けませんでした（{string.Join("・", failed)}）。その変換は結果が出ません。";
        try
        {
            // The first simulated point is converted only now, because UpdateSimulationLocation
            // returns early until IsReady is true.
            UpdateSimulationLocation();
        }
        catch (Exception e)
        {
            Log.Error($"起動時の SIM 変換に失敗: {e}");
            Status = $"起動時の変換に失敗しました: {e.Message}";
        }
    }

    // ---- 入力モード（シミュレーション／手入力の切替） ----

    [RelayCommand] private void SetSimulationMode() { Log.Info("cmdConvMode sim"); InputMode = InputMode.Simulation; }
    [RelayCommand] private void SetManualMode() { Log.Info("cmdConvMode manual"); InputMode = InputMode.Manual; }

    /// <summary>シミュレーションモードの座標を、設定で選んでいる現在地に合わせる。</summary>
    private void UpdateSimulationLocation()
    {
        // Does nothing outside simulation mode or before the engine is ready. If no valid geoid
        // height exists at the preset point, 40 m is used.
        if (InputMode != InputMode.Simulation || !IsReady) return;
        var preset = _settings.SimulationPreset;
        var geoid = _transformer.ValidGeoid(_settings.Geoid, preset.Latitude, preset.Longitude) ?? 40;
        BaseCoordinate = new MapCoordinate(
            CoordRef.Wgs84, preset.Latitude, preset.Longitude,
            null, null, preset.Height, geoid, 0);
        // The typed-input state is cleared so that saving and the detail report fall back to the
        // WGS84 base coordinate.
        InputCoordinate = null;
        _originalInputFirst = _originalInputSecond = _originalInputHeight = null;
        ConvertAllCoordinates();
        Status = $"現在地(SIM): {preset.Name}";
        FireMapUpdated();
    }

    private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // A display-format change needs no recalculation; the stored results are only redrawn.
            case nameof(AppSettings.CoordinateDisplayMode):
                // 入力欄のラベルも表示形式しだいで変わるので一緒に引き直す。
                RefreshInputLabels();
                RefreshAllDisplays();
                break;
            // In simulation mode the geoid affects the base coordinate itself, so the preset is
            // rebuilt; in manual mode only a redraw happens.
            case nameof(AppSettings.GeoidModel):
                OnPropertyChanged(nameof(GeoidLabel));
                if (InputMode == InputMode.Simulation) UpdateSimulationLocation(); else RefreshAllDisplays();
                break;
            case nameof(AppSettings.SimulationPresetId):
                if (InputMode == InputMode.Simulation) UpdateSimulationLocation();
                break;
            case nameof(AppSettings.Pos2JgdVersion):
                // 定常時補正モデルが変わったら、全行を引き直す
                OnPropertyChanged(nameof(Pos2JgdLabel));
                ConvertAllCoordinates();
                break;
        }
    }

    /// <summary>
    /// Any value other than "2011" switches to "2011". The resulting settings change is handled in
    /// OnSettingsChanged.
    /// </summary>
    [RelayCommand] private void ToggleGeoidModel() => _settings.GeoidModel = _settings.GeoidModel == "2011" ? "2024" : "2011";

    /// <summary>行番号で座標系（1 = 入力、2 = 選択、3 以降 = 追加）を返す。</summary>
    public CoordRef? RefForRow(int row) => row switch
    {
        1 => InputRef,
        2 => SelectedRef,
        _ => AdditionalSystems.FirstOrDefault(r => r.Row == row)?.CoordRef,
    };

    /// <summary>選択に並べる測地系（この版にデータの無い系は除く）。</summary>
    public static IReadOnlyList<Datum> AvailableDatums => DatumExtensions.AllCases.Where(PointConverter.IsAvailable).ToList();

    /// <summary>
    /// Works on r and returns it. The datum is fixed first, so the zone check sees the final datum.
    /// For example, an unavailable datum with a plane zone becomes JGD2024, and if JGD2024 does not
    /// allow that zone, the zone becomes geographic.
    /// </summary>
    private static CoordRef Sanitized(CoordRef r)
    {
        if (!PointConverter.IsAvailable(r.Datum)) { r = r with { Datum = Datum.Jgd2024 }; }   // この版にデータがない→JGD2024
        if (!r.IsValidCombination) { r = r with { Zone = Zone.Geographic }; }    // 組み合わせが不正なら地理系
        return r;
    }

    /// <summary>入力の測地系だけを変える（行 1 の操作）。</summary>
    public void SetInputDatum(Datum datum)
    {
        // Changing the input datum only updates row 1's header. The displayed results stay as they
        // are until the next Convert.
        Log.Info($"cmdConvInputDatum {datum.RawValue()}");
        InputRef = Sanitized(InputRef with { Datum = datum });
        Row1.RefreshHeader();
    }

    /// <summary>行 2 の測地系だけを変え、直ちに変換し直す。</summary>
    public void SetSelectedDatum(Datum datum)
    {
        Log.Info($"cmdConvTargetDatum {datum.RawValue()}");
        // Changing a target, unlike the input, is reconverted immediately, because all targets are
        // derived from the existing base coordinate.
        SelectedRef = Sanitized(SelectedRef with { Datum = datum });
        ConvertAllCoordinates();
    }

    /// <summary>追加行（行 3 以降）の測地系を変える。</summary>
    public void UpdateAdditionalDatum(int row, Datum datum)
    {
        // An unknown row number is ignored without logging.
        var item = AdditionalSystems.FirstOrDefault(r => r.Row == row);
        if (item is null) return;
        item.CoordRef = Sanitized(item.CoordRef with { Datum = datum });
        ConvertAllCoordinates();
    }

    /// <summary>行の系番号（帯）を設定する。</summary>
    public void UpdateZone(int row, Zone zone)
    {
        Log.Info($"cmdConvZone {row} {zone.StorageString}");
        switch (row)
        {
            // Row 1 never keeps an automatic zone. JP automatic uses the default zone when it lies
            // in 1..19, otherwise 12; for example, a default of 0 gives Jp(12). UTM automatic is
            // resolved from the current longitude, falling back to 139.538, and becomes geographic
            // if no UTM zone is found.
            case 1:   // 行 1（入力側）。自動判別は既定の系番号に、既定が範囲外なら 12 にする
            {
                var z = zone;
                if (zone.Kind == ZoneKind.JpAuto)
                {
                    var number = _settings.DefaultZone;
                    z = Zone.Jp(number is >= 1 and <= 19 ? _settings.DefaultZone : AppSettings.DefaultZoneNumber);
                }
                if (zone.Kind == ZoneKind.UtmAuto)
                {
                    var lon = CurrentInputLongitudeForAuto();
                    z = UtmProjection.AutoDetectZone(lon ?? AppSettings.DefaultManualLongitude) is { } n ? Zone.Utm(n) : Zone.Geographic;   // 基準の経度
                }
                InputRef = Sanitized(InputRef with { Zone = z });
                Row1.RefreshHeader();
                break;
            }
            case 2:
            {
                // Target rows keep automatic zones as they are and are reconverted at once. Row 1,
                // by contrast, waits for the next Convert.
                SelectedRef = Sanitized(SelectedRef with { Zone = zone });
                ConvertAllCoordinates();
                break;
            }
            default:   // 追加行（行 3 以降）
            {
                var item = AdditionalSystems.FirstOrDefault(r => r.Row == row);
                if (item is null) return;
                item.CoordRef = Sanitized(item.CoordRef with { Zone = zone });
                ConvertAllCoordinates();
                break;
            }
        }
    }

    // ---- 基準座標と入力座標 ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBase))] private MapCoordinate? baseCoordinate;  // WGS84
    /// <summary>
    /// Kept in the input system, with both latitude/longitude and X/Y when the input is projected.
    /// Only manual conversions set it; simulation sets it to null.
    /// </summary>
    [ObservableProperty] private MapCoordinate? inputCoordinate;          // 入力の系での座標
    public bool HasBase => BaseCoordinate is not null;

    // 最後に変換した手入力の値（保存と変換詳細に使う）
    private double? _originalInputFirst, _originalInputSecond, _originalInputHeight;

    /// <summary>
    /// Conversion from the text boxes is allowed only in manual mode after the engine is ready.
    /// </summary>
    private bool CanConvert() => IsReady && IsManual;

    [RelayCommand(CanExecute = nameof(CanConvert))]
    private void Convert() => ApplyManualInput();

    /// <summary>
    /// Trims the text, parses it in the invariant culture and rejects NaN and infinities. An
    /// exponent such as "1e3" is accepted, but a decimal comma such as "1,5" fails.
    /// </summary>
    private static bool TryParseDouble(string text, out double value)
        => double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    /// <summary>入力の系の平面座標を緯度経度へ戻す。平面でなければ null。</summary>
    private (double lat, double lon)? InverseProjectInput(double x, double y) => InputRef.Zone.Kind switch
    {
        ZoneKind.Jp => GaussKrugerProjection.ToGeodetic(x, y, InputRef.Zone.Number, InputRef.Ellipsoid),
        ZoneKind.Utm => UtmProjection.ToGeodetic(x, y, InputRef.Zone.Number, InputRef.Ellipsoid),
        _ => null,
    };

    /// <summary>手入力の値を WGS84 へ変換し、全行を求め直す。</summary>
    public bool ApplyManualInput()
    {
        // Every failure path sets Status and returns false before any state changes, so the
        // previous base coordinate and row results stay on screen.
        if (!IsReady)
        {
            Status = "変換データの準備ができていません。";
            return false;
        }
        var projected = InputRef.Zone.IsProjected;
        double first, second;
        // Degrees-minutes-seconds parsing applies only to geographic input with the DMS display
        // setting. Two readers are tried in turn, and either box failing rejects the whole input.
        if (_settings.IsDms && !projected)
        {
            var lat = DmsFormatter.Parse(InputLatitude) ?? CoordinateFormatter.ParseDms(InputLatitude);
            var lon = DmsFormatter.Parse(InputLongitude) ?? CoordinateFormatter.ParseDms(InputLongitude);
            if (lat is null || lon is null)
            {
                Status = "度分秒を読めません（例: 35 40 52.45／35°40'52.45\"／354052.45）。";
                return false;
            }
            first = lat.Value;
            second = lon.Value;
        }
        else if (!TryParseDouble(InputLatitude, out first) || !TryParseDouble(InputLongitude, out second))
        {
            Status = "座標は数値で入力してください。";
            return false;
        }

        double? height = null;
        // A blank height box means the height is null rather than zero, and the conversion then
        // runs without height.
        if (!string.IsNullOrWhiteSpace(InputHeight))
        {
            if (!TryParseDouble(InputHeight, out var parsedHeight))
            {
                Status = "高さは数値で入力してください（空なら高さを扱いません）。";
                return false;
            }
            height = parsedHeight;
        }

        // Projected input is turned back into latitude/longitude here. That position is used for
        // the geoid lookup and for InputCoordinate, while ToWgs84 below still receives the typed
        // plane values.
        var geodetic = projected ? InverseProjectInput(first, second) : (first, second);
        if (geodetic is not { } g)
        {
            Status = "X/Y を緯度経度に戻せませんでした（系番号を確かめてください）。";
            return false;
        }

        // The 40 m default is replaced only when a height was typed and a valid geoid height
        // exists at the point.
        var geoid = 40.0;
        if (height.HasValue && _transformer.ValidGeoid(InputRef.GeoidModel, g.lat, g.lon) is { } gh) geoid = gh;

        (double, double, double?, double?)? wgs;
        try
        {
            ApplyPos2Jgd();
            wgs = _transformer.ToWgs84(first, second, height, geoid, InputRef);
        }
        catch (GeoFileException e)
        {
            Status = e.Message;
            return false;
        }
        if (wgs is not { } w)
        {
            Status = InputRef.DisplayName() + " から WGS84 への変換に失敗しました（緯度経度の範囲・系番号を確かめてください）。";
            return false;
        }

        _originalInputFirst = first;
        _originalInputSecond = second;
        _originalInputHeight = height;
        InputCoordinate = projected
            ? new MapCoordinate(InputRef, g.lat, g.lon, first, second, height, geoid, InputRef.Zone.Number)
            : new MapCoordinate(InputRef, first, second, null, null, height, geoid, 0);
        // The tuple from ToWgs84 is read as latitude, longitude, height and geoid height, in that
        // order.
        BaseCoordinate = new MapCoordinate(CoordRef.Wgs84, w.Item1, w.Item2, null, null, w.Item3, w.Item4, 0);
        ConvertAllCoordinates();
        Log.Info($"cmdConvApply {InputRef.ShortName} {first.ToString("F8", CultureInfo.InvariantCulture)} {second.ToString("F8", CultureInfo.InvariantCulture)}");
        Status = $"変換しました: {InputRef.DisplayName()} → WGS84 → {Row2.CoordRef.DisplayName(Row2.ResolvedZone)} ほか {AdditionalSystems.Count} 行";
        FireMapUpdated();
        return true;
    }

    /// <summary>定常時補正を使う行があるか（入力・行 2・追加行）。</summary>
    public bool HasPos2JgdRow =>
        FileConversionSession.UsesPos2Jgd(InputRef.Datum)
        || FileConversionSession.UsesPos2Jgd(Row2.CoordRef.Datum)
        || (IsPremium && AdditionalSystems.Any(r => FileConversionSession.UsesPos2Jgd(r.CoordRef.Datum)));

    /// <summary>基準座標（WGS84）から全行の結果と地震補正の注記を求め直す。</summary>
    public void ConvertAllCoordinates()
    {
        ApplyPos2Jgd();
        OnPropertyChanged(nameof(HasPos2JgdRow));
        OnPropertyChanged(nameof(Pos2JgdLabel));
        var format = _settings.Format;
        // Row 1 shows the WGS84 base coordinate itself. Without a positioned base, every result
        // and gap note is cleared so that no stale values remain.
        Row1.SetResult(BaseCoordinate, format, null);
        if (BaseCoordinate is not { HasPosition: true } b)
        {
            Row2.SetResult(null, format, null);
            foreach (var row in AdditionalSystems) row.SetResult(null, format, null);
            Row1.GapText = Row2.GapText = "";
            foreach (var row in AdditionalSystems) row.GapText = "";
            return;
        }
        var (result2, error2) = ConvertOne(b, Row2.CoordRef);
        Row2.SetResult(result2, format, error2);
        // ConvertOne catches its own failures, so one bad row records an error and the other rows
        // are still converted.
        foreach (var row in AdditionalSystems)
        {
            var (result, error) = ConvertOne(b, row.CoordRef);
            row.SetResult(result, format, error);
        }
        // Gap notes are computed only after all results are set, because GapText skips rows that
        // have no result.
        Row1.GapText = "";
        Row2.GapText = GapText(b, Row2);
        foreach (var row in AdditionalSystems) row.GapText = GapText(b, row);
    }

    /// <summary>入力の系から行の系への経路にある地震補正の対象外区域の注記。</summary>
    private string GapText(MapCoordinate b, ConversionRowDisplay row)
    {
        // Looks up the earthquake-correction gaps between the input datum and the row's datum at
        // the WGS84 base position, one warning line per gap. A lookup failure only logs a warning
        // and shows no note.
        if (row.Result is null) return "";
        try
        {
            var gaps = QuakeLookup.GapsOnPathWgs84(InputRef.Datum, row.CoordRef.Datum, b.Latitude!.Value, b.Longitude!.Value);
            return string.Join("\n", gaps.Select(g => "⚠\uFE0F " + g.Message));
        }
        catch (Exception e)
        {
            Log.Warn($"地震補正の対象外の区域を引けませんでした（{e.Message}）");
            return "";
        }
    }

    private (MapCoordinate? Result, string? Error) ConvertOne(MapCoordinate b, CoordRef target)
    {
        // Unavailable datums are answered with a message without calling the transformer. A null
        // result means the point lies outside that system's range, and any exception becomes the
        // row's error text.
        if (!PointConverter.IsAvailable(target.Datum))
            return (null, $"この版は {target.Datum.RawValue()}（セミ・ダイナミック補正）のデータを含みません");
        try
        {
            var value = _transformer.ConvertFromWgs84(b.Latitude!.Value, b.Longitude!.Value, b.Height, b.GeoidHeight, target);
            if (value is null) return (null, "この地点はこの座標系に変換できません（範囲の外）");
            return (new MapCoordinate(value.Ref, value.Latitude, value.Longitude, value.X, value.Y, value.EllipsoidalHeight, value.GeoidHeight, value.ZoneNumber), null);
        }
        catch (Exception e)
        {
            Log.Error($"座標変換失敗: WGS84 → {target.DisplayName()}: {e.Message}");
            return (null, e.Message);
        }
    }

    /// <summary>表示形式だけが変わったとき、求め済みの結果を描き直す。</summary>
    private void RefreshAllDisplays()
    {
        // Re-applies each row's stored result and error with the new format, with no conversion
        // work.
        var format = _settings.Format;
        Row1.SetResult(Row1.Result, format, Row1.ErrorText);
        Row2.SetResult(Row2.Result, format, Row2.ErrorText);
        foreach (var row in AdditionalSystems) row.SetResult(row.Result, format, row.ErrorText);
    }

    /// <summary>登録地点を入力欄へ入れて変換する（平面の系なら系番号を地点に合わせる）。</summary>
    public void ApplyPresetCoordinate(PresetCoordinate preset)
    {
        Log.Info($"cmdConvPreset {preset.Name.Replace(' ', '_')}");
        // For a projected input, the zone is first moved to suit the preset: a JP plane zone takes
        // the preset's detected zone, and a UTM zone takes the zone found from its longitude,
        // otherwise staying as it is. The plane values are then written with three decimals, that
        // is, to the millimetre.
        if (InputRef.Zone.IsProjected)
        {
            if (InputRef.Zone.IsJp)
            {
                InputRef = InputRef with { Zone = Zone.Jp(preset.DetectedZone) };
            }
            else if (UtmProjection.AutoDetectZone(preset.Longitude) is { } utmZone)
            {
                InputRef = InputRef with { Zone = Zone.Utm(utmZone) };
            }
            (double, double)? plane = InputRef.Zone.Kind switch
            {
                ZoneKind.Jp => PointConverter.ToPlane(InputRef.Datum, preset.Latitude, preset.Longitude, InputRef.Zone.Number),
                ZoneKind.Utm => UtmProjection.ToUtm(preset.Latitude, preset.Longitude, InputRef.Zone.Number, InputRef.Ellipsoid),
                _ => null,
            };
            if (plane is { } p)
            {
                InputLatitude = p.Item1.ToString("F3", CultureInfo.InvariantCulture);
                InputLongitude = p.Item2.ToString("F3", CultureInfo.InvariantCulture);
            }
            else SetManualInputText(preset.Latitude, preset.Longitude);
            Row1.RefreshHeader();
        }
        else SetManualInputText(preset.Latitude, preset.Longitude);
        // The preset height is not used; height is reset to 0 before the point is converted like a
        // typed one.
        InputHeight = "0";
        ApplyManualInput();
    }

    public void ApplyExternalPoint(CoordRef from, IReadOnlyList<CoordRef> targets, double v1, double v2,
        double? height, bool heightIsEllipsoidal)
    {
        // Switching to manual first runs OnInputModeChanged, which may convert whatever is in the
        // boxes. The point passed in here is converted afterwards, once the systems and boxes are
        // set.
        Log.Info($"cmdConvUgcOpen {from.ShortName} → {string.Join(",", targets.Select(t => t.ShortName))}");
        InputMode = InputMode.Manual;
        InputRef = Sanitized(from); Row1.RefreshHeader();                       // 入力の座標系
        // The first target always goes to row 2. Further targets are added as extra rows only with
        // a license, only when they are not already present, and only while there is room. Each
        // addition reconverts all rows.
        if (targets.Count > 0) { SelectedRef = Sanitized(targets[0]); }         // 先頭の変換先を行 2 に
        Row2.RefreshHeader();

        // 2 つ目以降の変換先は追加行に足す（ライセンスがあるときだけ）
        if (IsPremium) foreach (var t in targets.Skip(1))
            if (!AdditionalSystems.Any(r => r.CoordRef == t) && CanAddSystem) AddAdditionalSystem(t);

        // 座標を入力欄へ入れる（平面なら X / Y）
        if (InputRef.Zone.IsProjected) { InputLatitude = v1.ToString("F4", CultureInfo.InvariantCulture); InputLongitude = v2.ToString("F4", CultureInfo.InvariantCulture); }
        else SetManualInputText(v1, v2);

        // 高さ（楕円体高なら標高に直す）
        var note = "";
        // An orthometric height is used as given. An ellipsoidal height is turned into an
        // orthometric one by subtracting the geoid height at the point; for example, 100.0 with a
        // geoid height of 36.7 becomes "63.3000". If no geoid height exists, the height box is
        // left empty and a note is appended.
        if (height is { } hv)
        {
            if (!heightIsEllipsoidal)
                InputHeight = hv.ToString("F4", CultureInfo.InvariantCulture);   // 標高
            else
            {
                var geodetic = InputRef.Zone.IsProjected ? InverseProjectInput(v1, v2) : (v1, v2);
                if (geodetic is { } w && _transformer.ValidGeoid(InputRef.GeoidModel, w.lat, w.lon) is { } gh)
                    InputHeight = (hv - gh).ToString("F4", CultureInfo.InvariantCulture);
                else { InputHeight = ""; note = "（楕円体高を標高に直せないので高さは使いません）"; }
            }
        }
        else InputHeight = "";

        // The command prefix and any height note are added only after a successful conversion; on
        // failure, ApplyManualInput's own message stays.
        if (ApplyManualInput()) Status = "コマンド（ugc point -open）から: " + Status + note;
    }

    /// <summary>地図へ渡す表示要求を作る。基準座標がなければ null。</summary>
    private MapDisplayRequest? MakeMapDisplayRequest()
    {
        // The request carries the WGS84 base, row 2's result and system, and the typed input
        // point.
        if (BaseCoordinate is not { HasPosition: true } b)
        {
            return null;
        }
        return new MapDisplayRequest(b, Row2.Result, Row2.CoordRef, InputCoordinate);
    }

    private void FireMapUpdated()
    {
        // Nothing is raised when there is no positioned base coordinate.
        if (MakeMapDisplayRequest() is { } r) MapUpdated?.Invoke(r);
    }

    [RelayCommand(CanExecute = nameof(CanConvert))]
    private void MoveMap()
    {
        // The fields are always converted again first, so the map shows what is typed now. MapMode
        // is set before MapRequested is raised.
        Log.Info("cmdConvMoveMap");
        if (!ApplyManualInput())   // 手入力の値を変換してから地図へ
            return;
        if (MakeMapDisplayRequest() is not { } req) return;
        _settings.MapMode = "conversion";
        MapRequested?.Invoke(req);
    }

    /// <summary>
    /// Only readiness is checked here; the license and the presence of a result are checked inside
    /// SaveConversionResult, which reports them in Status.
    /// </summary>
    private bool CanSave() => IsReady;
    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
        => SaveConversionResult();

    /// <summary>変換結果を GeoConversionResult.xml へ書き足す。</summary>
    public void SaveConversionResult()
    {
        // Nothing is appended without a license, without a positioned base, or when no output row
        // has a result. Rows that failed are skipped, and the saved count covers only converted
        // rows.
        Log.Info("cmdConvSave");
        if (!LicenseGate.IsOpen)   // 未登録なら書き足さない
        {
            Status = "結果のファイル保存はライセンス（試用を含む）でご利用いただけます。1 点の座標変換と画面での確認はそのまま使えます。設定の「ライセンス」から登録してください。";
            return;
        }
        if (BaseCoordinate is not { HasPosition: true } b)
        {
            Status = "基準座標がありません。先に変換してください。"; return;
        }
        // 行 2 と追加行
        var rows = new List<ConversionRowDisplay> { Row2 }.Concat(AdditionalSystems.OrderBy(r => r.Row)).ToList();
        if (rows.All(r => r.Result is null)) { Status = "変換結果がありません。"; return; }

        // Local time is used both as the record's timestamp and when choosing the file to append
        // to.
        var timestamp = DateTime.Now;
        SavedCoordinateData input;
        // With a manual conversion on record, the typed first and second values are stored as
        // given, in Latitude and Longitude, with the typed height falling back to the base height.
        // Otherwise the WGS84 base is stored as the input.
        if (InputMode == InputMode.Manual && _originalInputFirst is { } of1 && _originalInputSecond is { } of2)
        {
            input = new SavedCoordinateData
            {
                Type = ConversionStore.RefTag(InputRef),
                Latitude = SavedCoordinateData.Round(of1, 8), Longitude = SavedCoordinateData.Round(of2, 8),
                X = null, Y = null,
                Altitude = SavedCoordinateData.Round(_originalInputHeight ?? b.Height, 3),
                GeoidHeight = SavedCoordinateData.Round(b.GeoidHeight, 4), ZoneNumber = null,
                Datum = InputRef.Datum.RawValue(), Zone = InputRef.Zone.StorageString,
            };
        }
        else  // シミュレーションなど手入力の値がないときは WGS84 の基準座標を入力として残す
        {
            input = new SavedCoordinateData
            {
                Type = "wgs84",
                Latitude = SavedCoordinateData.Round(b.Latitude, 8), Longitude = SavedCoordinateData.Round(b.Longitude, 8),
                X = null, Y = null,
                Altitude = SavedCoordinateData.Round(b.Height, 3),
                GeoidHeight = SavedCoordinateData.Round(b.GeoidHeight, 4), ZoneNumber = null,
                Datum = "wgs84", Zone = Zone.Geographic.StorageString,
            };
        }

        var converted = new List<SavedCoordinateData>();
        foreach (var row in rows)
        {
            if (row.Result is not { } r) continue;
            // Angles are rounded to 8 decimals, plane values and heights to 3, and geoid heights
            // to 4. A zone number is written only for projected target systems.
            converted.Add(new SavedCoordinateData
            {
                Type = ConversionStore.RefTag(row.CoordRef),
                Latitude = SavedCoordinateData.Round(r.Latitude, 8), Longitude = SavedCoordinateData.Round(r.Longitude, 8),
                X = SavedCoordinateData.Round(r.X, 3), Y = SavedCoordinateData.Round(r.Y, 3),
                Altitude = SavedCoordinateData.Round(r.Height, 3),
                GeoidHeight = SavedCoordinateData.Round(r.GeoidHeight, 4),
                ZoneNumber = row.CoordRef.IsProjected ? r.ZoneNumber : null,
                Datum = row.CoordRef.Datum.RawValue(), Zone = row.CoordRef.Zone.StorageString,
            });
        }

        var saved = new SavedConversionData { Timestamp = ConversionStore.Timestamp(timestamp), InputCoordinate = input, ConvertedCoordinates = converted };
        var file = ConversionStore.AppendResult(saved, timestamp, out var broken);
        Status = file is null ? "保存に失敗しました。"
            : $"保存しました（{converted.Count} 行）: {file}" + (broken is null ? "" : $"。前のファイルは読めなかったので {broken} に残しました");
    }

    /// <summary>変換詳細に添える地震時の補正の節。求められないときは空。</summary>
    private static string QuakeSection(double lat, double lon)
    {
        try
        {
            // The quake lines are computed for the WGS84 point, and the source credit is appended.
            // The section starts after a blank line with a "■" heading, and any failure leaves the
            // detail text without it.
            var spot = SpotReport.Build(Datum.Wgs84, lat, lon);
            var lines = SpotReport.QuakeLines(spot.Quakes, spot.Excluded);
            lines.Add("出典: 国土地理院の地震時地殻変動補正パラメータ（PatchJGD）を加工して作成");
            return "\n\n■ " + string.Join("\n", lines) + "\n";
        }
        catch (Exception e)
        {
            Log.Warn($"変換詳細: 地震時の補正を引けませんでした（{e.Message}）");
            return "";
        }
    }

    /// <summary>「変換詳細を保存」の既定のファイル名（入力系-変換先系-日時）。</summary>
    public string DetailDefaultFilename => $"{ConversionStore.RefTag(InputRef).ToUpperInvariant()}-{ConversionStore.RefTag(SelectedRef).ToUpperInvariant()}-{DateTime.Now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture)}";

    /// <summary>「変換詳細」の本文を DetailText に用意する。手入力で変換済みのときだけ。</summary>
    public bool RequestDetail()
    {
        // The detail needs a manual conversion with a positioned base; simulation mode returns
        // false without touching DetailText.
        Log.Info("cmdConvDetail");
        if (InputMode != InputMode.Manual || BaseCoordinate is not { HasPosition: true } b) return false;

        // 行 2 の系番号が自動なら、求めた系番号で確定させる
        var selected = SelectedRef;
        // An automatic row 2 zone is replaced by the zone actually resolved, when it is positive.
        // For example, a JP automatic zone resolved as 9 becomes Jp(9), so the report names a
        // definite zone.
        var zone = Row2.ResolvedZone;
        if (selected.Zone.IsAuto && zone > 0)
            selected = selected with { Zone = selected.Zone.IsUtm ? Zone.Utm(zone) : Zone.Jp(zone) };

        // 入力の緯度経度（平面入力なら元の X / Y も渡す）
        double v1; double v2;
        double? originalX = null, originalY = null;
        // For projected input, the typed X/Y are passed on and also inverse-projected for
        // latitude/longitude, falling back to the base if that fails. For geographic input, the
        // typed values in the input datum are used, or the base when nothing was typed.
        if (InputRef.Zone.IsProjected && _originalInputFirst is { } x && _originalInputSecond is { } y)
        {
            originalX = x;
            originalY = y;
            var inverseInput = InverseProjectInput(x, y);
            v1 = inverseInput?.lat ?? b.Latitude!.Value;
            v2 = inverseInput?.lon ?? b.Longitude!.Value;
        }
        else
        {
            v1 = _originalInputFirst ?? b.Latitude!.Value;
            v2 = _originalInputSecond ?? b.Longitude!.Value;
        }
        // Without a row 2 result, the target position falls back to the WGS84 base. X/Y are given
        // only for projected targets, and the zone number defaults to 0.
        var row2 = Row2.Result;
        var rV1 = row2?.Latitude ?? b.Latitude!.Value;
        var rV2 = row2?.Longitude ?? b.Longitude!.Value;

        var input = new ConversionDetailInput(InputRef, selected, v1, v2,
            originalX, originalY,
            b.Latitude!.Value, b.Longitude!.Value, rV1, rV2,
            selected.IsProjected ? row2?.X : null, selected.IsProjected ? row2?.Y : null,
            row2?.ZoneNumber ?? 0,
            _originalInputHeight);

        try
        {
            // Building the report can throw. In that case DetailText keeps its previous text,
            // Status carries the message, and false is returned.
            DetailText = ConversionDetailText.Build(input, _transformer)
                         + QuakeSection(b.Latitude!.Value, b.Longitude!.Value);
        }
        catch (Exception e)
        {
            Log.Error($"変換詳細の作成に失敗: {e.Message}");
            Status = $"変換詳細を作れませんでした: {e.Message}";
            return false;
        }

        Log.Info($"[詳細] {InputRef.DisplayName()}->{SelectedRef.DisplayName()} 変換詳細\n{DetailText}");
        return true;
    }
}
