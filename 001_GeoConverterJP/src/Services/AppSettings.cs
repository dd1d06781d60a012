/*
 * Holds the user settings as observable properties: each setter goes through SetProperty, so
 * bindings see changes, and SettingsStore serializes the plain stored values. Modes, datums, zones
 * and presets are stored as strings or ids, and the JsonIgnore properties turn them into typed
 * values on read, falling back to defaults when a stored string is not recognised. MapSecondRef
 * writes back through the same string properties, so the stored strings and the typed value are
 * never kept apart.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GeoConverterJP.Formats;
using System.Text.Json.Serialization;

namespace GeoConverterJP.Services;

/// <summary>
/// アプリ設定。SettingsStore が settings.json に保存する。
/// </summary>
public sealed class AppSettings : ObservableObject
{
    public const int MaxAdditionalSystems = 14;
    public const int DefaultZoneNumber = 12;

    /// <summary>手入力の既定の緯度経度。</summary>
    public const double DefaultManualLatitude = 35.6745;
    public const double DefaultManualLongitude = 139.538;

    // ---- 変換条件 ----
    private string _coordinateDisplayMode = "DMS";
    public string CoordinateDisplayMode
    {
        get => _coordinateDisplayMode;
        set => SetProperty(ref _coordinateDisplayMode, value);
    }

    /// <summary>
    /// Read through Geoid: "2011" picks Jgd2011, and any other value picks Jgd2024.
    /// </summary>
    private string _geoidModel = "2024";
    public string GeoidModel
    {
        get => _geoidModel;
        set => SetProperty(ref _geoidModel, value);
    }

    private string _pos2JgdVersion = "";
    public string Pos2JgdVersion
    {
        get => _pos2JgdVersion;
        // A null value is stored as an empty string, so readers never see null here.
        set => SetProperty(ref _pos2JgdVersion, value ?? "");
    }

    private string _mapMode = "conversion";
    public string MapMode
    {
        get => _mapMode;
        set => SetProperty(ref _mapMode, value);
    }

    private string _simulationPresetId = "p13";
    public string SimulationPresetId
    {
        get => _simulationPresetId;
        set => SetProperty(ref _simulationPresetId, value);
    }

    // ---- 変換条件（地図上）----
    private string _mapSecondDatum = "jgd2011";
    public string MapSecondDatum
    {
        get => _mapSecondDatum;
        set => SetProperty(ref _mapSecondDatum, value);
    }

    private string _mapSecondZone = "geographic";
    public string MapSecondZone
    {
        get => _mapSecondZone;
        set => SetProperty(ref _mapSecondZone, value);
    }

    private bool _mapTrackingEnabled = true;
    public bool MapTrackingEnabled
    {
        get => _mapTrackingEnabled;
        set => SetProperty(ref _mapTrackingEnabled, value);
    }

    /// <summary>
    /// Stored as a plain index; no range check is made here.
    /// </summary>
    private int _mapStyleIndex;
    public int MapStyleIndex
    {
        get => _mapStyleIndex;
        set => SetProperty(ref _mapStyleIndex, value);
    }

    private int _mapMaxItems = 512;
    public int MapMaxItems
    {
        get => _mapMaxItems;
        set => SetProperty(ref _mapMaxItems, value);
    }

    // ---- 表示 ----
    private int _latLonDecimals = 8;
    public int LatLonDecimals
    {
        get => _latLonDecimals;
        set => SetProperty(ref _latLonDecimals, value);
    }

    private int _xyDecimals = 3;
    public int XyDecimals
    {
        get => _xyDecimals;
        set => SetProperty(ref _xyDecimals, value);
    }

    // ---- 動作 ----
    private int _defaultZone = DefaultZoneNumber;
    public int DefaultZone
    {
        get => _defaultZone;
        set => SetProperty(ref _defaultZone, value);
    }

    private bool _writeSidecar = true;
    public bool WriteSidecar
    {
        get => _writeSidecar;
        set => SetProperty(ref _writeSidecar, value);
    }

    private string? _lastFolder;
    public string? LastFolder
    {
        get => _lastFolder;
        set => SetProperty(ref _lastFolder, value);
    }

    /// <summary>「テーマ」メニュー。Avalonia の Application.RequestedThemeVariant 値。</summary>
    private string _theme = "Default";
    public string Theme
    {
        get => _theme;
        set => SetProperty(ref _theme, value);
    }

    private bool _dxfXAxisNorth = true;
    public bool DxfXAxisNorth
    {
        get => _dxfXAxisNorth;
        set => SetProperty(ref _dxfXAxisNorth, value);
    }

    /// <summary>既定で選ぶ座標系。</summary>
    public static readonly CoordRef DefaultSelectedRef = new(Datum.Jgd2000);

    /// <summary>入力座標の既定（WGS84）。</summary>
    public static readonly CoordRef DefaultInputRef = CoordRef.Wgs84;

    /// <summary>副情報（sidecar）の既定値。出力形式ごとに持つ。</summary>
    public Dictionary<string, SidecarDefaults> OutputSidecarDefaults { get; set; } = new();

    /// <summary>
    /// Only the exact string "DMS" counts; any other stored value, including different casing, is
    /// treated as decimal.
    /// </summary>
    [JsonIgnore]
    public bool IsDms => CoordinateDisplayMode == "DMS";

    /// <summary>座標の並び方。表示・保存だけの話（変換の中身は入れない）。</summary>
    [JsonIgnore]
    public CoordinateFormat Format => IsDms ? CoordinateFormat.Dms : CoordinateFormat.Dd;

    /// <summary>ジオイド。入力側（標高 → 楕円体高）にも出力側（楕円体高 → 標高）にも使う。</summary>
    [JsonIgnore]
    public GeoidModel Geoid => GeoidModel == "2011" ? GeoConverterJP.Formats.GeoidModel.Geoid2011 : GeoConverterJP.Formats.GeoidModel.Geoid2024;

    /// <summary>
    /// Any MapMode other than exactly "simulation" means conversion mode.
    /// </summary>
    [JsonIgnore]
    public bool IsSimulationMode => MapMode == "simulation";

    /// <summary>地図上の変換の相手。変換できない測地系は既定の測地系に戻す。</summary>
    [JsonIgnore]
    public CoordRef MapSecondRef
    {
        get
        {
            // An unrecognised datum string becomes Jgd2024, and a datum that PointConverter cannot
            // use becomes Jgd2011, in that order, so Jgd2024 itself drops to Jgd2011 when it is
            // unavailable.
            var d = DatumExtensions.FromRawValue(MapSecondDatum) ?? Datum.Jgd2024;
            if (!PointConverter.IsAvailable(d)) d = Datum.Jgd2011;
            // An unrecognised zone string is read as geographic.
            var z = Zone.FromStorageString(MapSecondZone) ?? Zone.Geographic;
            var r = new CoordRef(d, z);
            // 組合せが無効なら測地系だけの座標系へ落とす。
            return r.IsValidCombination ? r : new CoordRef(d);
        }
        set
        {
            // Each assignment raises its own change notice through SetProperty, and the extra
            // notice covers MapSecondRef, which has no field of its own. The getter can still
            // return a different reference than the one set, since an unavailable datum is
            // replaced on read.
            MapSecondDatum = value.Datum.RawValue();
            MapSecondZone = value.Zone.StorageString;
            OnPropertyChanged(nameof(MapSecondRef));
        }
    }

    /// <summary>
    /// An unknown or stale id falls back to PrefecturePoints[12], which is p13, the same record as
    /// the default id.
    /// </summary>
    [JsonIgnore]
    public PresetCoordinate SimulationPreset =>
        PresetCoordinate.Find(SimulationPresetId)
        ?? PresetCoordinate.PrefecturePoints[DefaultZoneNumber];

    /// <summary>出力形式ごとの副情報（sidecar）の既定値。</summary>
    public sealed class SidecarDefaults
    {
        /// <summary>
        /// Nullable, so an unset entry can be told apart from an explicit false.
        /// </summary>
        public bool? WritesSidecar { get; set; }
        public string SurveyDate { get; set; } = "";
        public string HeightRev { get; set; } = "";
        public string Note { get; set; } = "";
    }
}
