/*
 * Flags and notes for the kind of input file and for the result state that the screen binds to.
 * InputIsCsv gates the column swap, the column check and the sidecar refresh before conversion.
 * HasMapResult is set only after a successful conversion that left a result set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;

namespace GeoConverterJP.ViewModels;

public partial class FileConversionViewModel
{
    // ----- 入力種類 -----
    // 入力がCSVか。
    [ObservableProperty] public partial bool InputIsCsv { get; set; }

    // ----- 実行中・ 地図へ出す -----
    // 変換結果を地図へ出せるか。
    [ObservableProperty] public partial bool HasMapResult { get; set; }

    // 入力の種類
    [ObservableProperty] public partial bool InputIsDxf { get; set; }
    [ObservableProperty] public partial bool InputIsFgd { get; set; }

    // その他の入力形式と、その注記
    [ObservableProperty] public partial bool InputIsOther { get; set; }
    /// <summary>
    /// Notes start empty, so nothing is shown until a note is assigned.
    /// </summary>
    [ObservableProperty] public partial string OtherFormatNote { get; set; } = "";

    // WGS84固定の入力と、その注記
    [ObservableProperty] public partial bool InputIsWgs84Fixed { get; set; }
    [ObservableProperty] public partial string Wgs84FixedNote { get; set; } = "";

    // 表示形式の選択を出すか
    [ObservableProperty] public partial bool ShowDisplayMode { get; set; }
}
