/*
 * Bound properties for the input side: the chosen input datum, zone kind and zone number, plus
 * text and flags describing the loaded file, its declared reference, its sidecar and the summary
 * of missing information. Because [ObservableProperty] is placed on these partial properties, the
 * MVVM toolkit generates their change-notifying implementations.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;

namespace GeoConverterJP.ViewModels;

public partial class FileConversionViewModel
{
    // ----- ゲート（測地系・列の選択） -----
    // 入力の測地系。
    [ObservableProperty] public partial DatumOption? SelectedInputDatum { get; set; }

    // 入力のゾーンの種類。
    [ObservableProperty] public partial Choice<ZoneKind>? SelectedInputZoneKind { get; set; }

    [ObservableProperty] public partial decimal InputZoneNumber { get; set; }

    // ----- 読み込んだ入力 -----
    [ObservableProperty] public partial string InputFileName { get; set; } = "";
    /// <summary>
    /// Text properties start as empty strings rather than null, so bindings show a blank until a
    /// file is loaded.
    /// </summary>
    [ObservableProperty] public partial string InputFormatName { get; set; } = "";
    [ObservableProperty] public partial string InputCountText { get; set; } = "";
    [ObservableProperty] public partial string DeclaredRefText { get; set; } = "";
    [ObservableProperty] public partial bool HasDeclaredRef { get; set; }
    // 付帯情報ファイル（サイドカー）の内容
    [ObservableProperty] public partial string InputSidecarText { get; set; } = "";
    [ObservableProperty] public partial bool HasInputSidecar { get; set; }
    /// <summary>
    /// While HasInput is false, ConvertAsync returns without doing anything.
    /// </summary>
    [ObservableProperty] public partial bool HasInput { get; set; }

    [ObservableProperty] public partial bool InputCrsIsUnset { get; set; }
    [ObservableProperty] public partial string EffectiveInputRefText { get; set; } = "";
    [ObservableProperty] public partial bool CanShowInputMap { get; set; }
    [ObservableProperty] public partial string InputMapSubtitle { get; set; } = "";
    [ObservableProperty] public partial string MissingInfoSubtitle { get; set; } = "";
    [ObservableProperty] public partial bool MissingInfoIsOrange { get; set; }

    // 付帯情報のうち、まだ空欄の必須項目の件数。
    [ObservableProperty] public partial int UnfilledInfoCount { get; set; }
}
