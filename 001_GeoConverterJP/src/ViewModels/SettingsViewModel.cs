/*
 * Binds the settings screen to a shared AppSettings object. Radio pairs, the version picker and
 * the map pickers read from Settings and write back into it. OnSettingsChanged raises the matching
 * view-model properties, so changes made elsewhere also reach the screen. The datum and zone
 * pickers write Settings.MapSecondRef, and the resulting change rebuilds the zone list. The
 * _syncing flag stops those programmatic selections from writing back again. Saving shows a
 * message that hides after three seconds unless a later save replaced it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using IxbeVo.Converter;
using IxbeVo.Desktop;

namespace GeoConverterJP.ViewModels;

/// <summary>
/// Pairs a zone with its label; ToString returns the label so a list control can show it directly.
/// </summary>
public sealed record MapZoneOption(Zone Zone, string Name)
{
    public override string ToString() => Name;
}

/// <summary>設定画面。</summary>
public partial class SettingsViewModel : ObservableObject
{
    public AppSettings Settings { get; }

    /// <summary>版と認証状態を並べた 1 行。</summary>
    public string LicenseLine => $"{EditionLabel}　{App.License.StatusLabel}";

    public static string EditionLabel => IxbeVoDesktop.IsFullEdition ? "全変換版（Full）" : "限定版（General）";

    /// <summary>認証がすでに通っている。</summary>
    public bool LicenseOk => App.License.IsUnlocked;
    public bool LicenseNg => !LicenseOk;

    public string DxfFooter => "DXF の (X, Y) は数学座標では X＝東ですが、測量 CAD は X＝北で書くことがあります（第4巻 10 章）。ファイル変換の画面でその場で上書きできます。";

    public string LocationNote =>
        "このアプリは位置情報を使いません。地図の「現在地」は都道府県庁所在地のシミュレーション位置（SIM）か、変換画面の入力座標（CNV）です。";

    public bool IsDms
    {
        get => Settings.CoordinateDisplayMode == "DMS";
        // A cleared radio button sends false, which leaves the setting untouched and only raises a
        // change notice, so the view re-reads the getter. The other radio pairs below work the
        // same way.
        set { if (value) Settings.CoordinateDisplayMode = "DMS"; else OnPropertyChanged(); }
    }

    public bool IsDd
    {
        get => Settings.CoordinateDisplayMode == "DD";
        set { if (value) Settings.CoordinateDisplayMode = "DD"; else OnPropertyChanged(); }
    }

    public IReadOnlyList<Pos2JgdOption> Pos2JgdOptions { get; }

    public sealed record Pos2JgdOption(string Value, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>選ばれている版。自動のときは先頭の「自動」を返す。</summary>
    public Pos2JgdOption? SelectedPos2Jgd
    {
        // Auto versions map to the empty value of the first option, and a stored version not in
        // the catalog also falls back to that option. The setter stores an empty string for null.
        get => Pos2JgdOptions.FirstOrDefault(o => o.Value == (Pos2JgdChooser.IsAuto(Settings.Pos2JgdVersion) ? "" : Settings.Pos2JgdVersion)) ?? Pos2JgdOptions[0];
        set => Settings.Pos2JgdVersion = value?.Value ?? "";
    }

    public string Pos2JgdDefaultText => "今日（日本時間）の自動の版: " + Pos2JgdCatalog.Default.Label;

    public bool IsGeoid2011
    {
        get => Settings.GeoidModel == "2011";
        set { if (value) Settings.GeoidModel = "2011"; else OnPropertyChanged(); }
    }

    public bool IsGeoid2024
    {
        get => Settings.GeoidModel == "2024";
        set { if (value) Settings.GeoidModel = "2024"; else OnPropertyChanged(); }
    }

    public bool IsSimulation
    {
        get => Settings.MapMode == "simulation";
        set { if (value) Settings.MapMode = "simulation"; else OnPropertyChanged(); }
    }

    public bool IsConversion
    {
        get => Settings.MapMode == "conversion";
        set { if (value) Settings.MapMode = "conversion"; else OnPropertyChanged(); }
    }

    /// <summary>シミュレーション位置の現在の表示。</summary>
    public string SimulationPresetName => Settings.SimulationPreset.DisplayNameWithZone;

    public IReadOnlyList<DatumOption> DatumOptions { get; }

    public ObservableCollection<MapZoneOption> ZoneOptions { get; }

    [ObservableProperty] private DatumOption? _selectedDatum;
    [ObservableProperty] private MapZoneOption? _selectedZone;
    [ObservableProperty] private string _saveMessage = "";
    [ObservableProperty] private bool _isSaveMessageVisible;
    private bool _syncing;

    public SettingsViewModel(AppSettings settings)
    {
        Settings = settings;

        // The empty value heads the list, so index 0 is always the auto option that
        // SelectedPos2Jgd falls back to.
        var pos2Options = new List<Pos2JgdOption>
            { new("", "自動（観測日・今日が入る版）") };
        pos2Options.AddRange(Pos2JgdCatalog.All.Select(v => new Pos2JgdOption(v.Id, v.Label)));
        Pos2JgdOptions = pos2Options;

        DatumOptions = DatumExtensions.AllCases
            .Where(PointConverter.IsAvailable)
            .Select(d => new DatumOption(d, d.DisplayName()))
            .ToList();

        ZoneOptions = new ObservableCollection<MapZoneOption>();

        // Set through the field, so OnSelectedDatumChanged does not run and write into Settings
        // during construction. A stored datum that is not offered falls back to Datum.Jgd2011.
        _selectedDatum = DatumOptions.FirstOrDefault(o => o.Value == settings.MapSecondRef.Datum)
                         ?? DatumOptions.First(o => o.Value == Datum.Jgd2011);

        RebuildZoneOptions(settings.MapSecondRef);

        Settings.PropertyChanged += OnSettingsChanged;

        // ライセンスの状態が変わったら表示を更新する。
        App.License.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(LicenseLine));
            OnPropertyChanged(nameof(LicenseOk));
            OnPropertyChanged(nameof(LicenseNg));
        };
    }

    /// <summary>
    /// Lists Geographic, JpAuto and plane zones 1 to 19, then UtmAuto and zones 51 to 56 for every
    /// datum except Datum.Tokyo, giving 21 or 28 entries. The current zone is reselected, or the
    /// first entry if it is missing. _syncing keeps these selections out of Settings.
    /// </summary>
    private void RebuildZoneOptions(CoordRef current)
    {
        _syncing = true;
        try
        {
            ZoneOptions.Clear();
            ZoneOptions.Add(new MapZoneOption(Zone.Geographic, Zone.Geographic.DisplayName));
            ZoneOptions.Add(new MapZoneOption(Zone.JpAuto, Zone.JpAuto.DisplayName));
            for (var z = 1; z <= 19; z++)
            {
                var zone = Zone.Jp(z);
                ZoneOptions.Add(new MapZoneOption(zone, zone.DisplayName));
            }
            if (current.Datum != Datum.Tokyo)
            {
                ZoneOptions.Add(new MapZoneOption(Zone.UtmAuto, Zone.UtmAuto.DisplayName));
                for (var z = UtmProjection.ZoneMin; z <= UtmProjection.ZoneMax; z++)
                {
                    var zone = Zone.Utm(z);
                    ZoneOptions.Add(new MapZoneOption(zone, zone.DisplayName));
                }
            }
            SelectedZone = ZoneOptions.FirstOrDefault(o => o.Zone == current.Zone) ?? ZoneOptions[0];
        }
        finally
        {
            _syncing = false;
        }
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Maps each settings property to the view-model properties derived from it; other names
        // are ignored.
        switch (e.PropertyName)
        {
            case nameof(AppSettings.CoordinateDisplayMode):
                OnPropertyChanged(nameof(IsDms));
                OnPropertyChanged(nameof(IsDd));
                break;
            case nameof(AppSettings.Pos2JgdVersion):
                OnPropertyChanged(nameof(SelectedPos2Jgd));
                break;
            case nameof(AppSettings.GeoidModel):
                OnPropertyChanged(nameof(IsGeoid2011));
                OnPropertyChanged(nameof(IsGeoid2024));
                break;
            case nameof(AppSettings.MapMode):
                OnPropertyChanged(nameof(IsSimulation));
                OnPropertyChanged(nameof(IsConversion));
                break;
            case nameof(AppSettings.SimulationPresetId):
                OnPropertyChanged(nameof(SimulationPresetName));
                break;
            case nameof(AppSettings.MapSecondDatum):
            case nameof(AppSettings.MapSecondRef):
            case nameof(AppSettings.MapSecondZone):
                SyncFromMapSecondRef();
                break;
        }
    }

    /// <summary>設定側の座標系を選択肢へ反映する。</summary>
    private void SyncFromMapSecondRef()
    {
        // Selects the datum silently, then rebuilds the zones under their own guard, so the UTM
        // entries appear or disappear to match the new datum.
        var target = Settings.MapSecondRef;
        _syncing = true;
        try
        {
            SelectedDatum = DatumOptions.FirstOrDefault(o => o.Value == target.Datum)
                            ?? DatumOptions.First(o => o.Value == Datum.Jgd2011);
        }
        finally
        {
            _syncing = false;
        }
        RebuildZoneOptions(target);
    }

    partial void OnSelectedDatumChanged(DatumOption? value)
    {
        if (_syncing) return;
        // Keeps the current zone if it is valid with the new datum, otherwise uses the
        // one-argument CoordRef. The assignment triggers SyncFromMapSecondRef, which rebuilds the
        // zone list.
        var cand = new CoordRef(value!.Value, Settings.MapSecondRef.Zone);
        if (!cand.IsValidCombination)
            cand = new CoordRef(value!.Value);
        Settings.MapSecondRef = cand;
    }

    partial void OnSelectedZoneChanged(MapZoneOption? value)
    {
        // Null selections are ignored, and a zone that does not fit the datum falls back to the
        // one-argument CoordRef.
        if (_syncing || value is null) return;
        var cand = new CoordRef(Settings.MapSecondRef.Datum, value.Zone);
        if (!cand.IsValidCombination)
            cand = new CoordRef(cand.Datum);
        Settings.MapSecondRef = cand;
    }

    /// <summary>シミュレーション位置を選び、地図をシミュレーションモードにする。</summary>
    public void SetSimulationPreset(PresetCoordinate p)
    {
        Settings.SimulationPresetId = p.Id;
        Settings.MapMode = "simulation";
    }

    [RelayCommand]
    private async Task Save()
    {
        var ok = SettingsStore.Save(Settings);
        SaveMessage = ok
            ? $"設定を保存しました（{SettingsStore.FilePath}）"
            : $"設定を保存できませんでした（{SettingsStore.FilePath}: {SettingsStore.LastSaveError}）";
        IsSaveMessageVisible = true;
        // Each save takes a new serial, and after the delay it hides the message only if no later
        // save took a newer one. Example: saves at 0 s and 2 s get serials 1 and 2. At 3 s the
        // first sees 2 ≠ 1 and leaves the message, which the second hides at 5 s.
        var serial = ++_saveMessageSerial;
        await Task.Delay(3000);
        if (serial == _saveMessageSerial)
            IsSaveMessageVisible = false;
    }

    private int _saveMessageSerial;
}
