/*
 * Map side numbers for file conversion: input, output, or both.
 */
namespace GeoConverterJP.ViewModels;

/// <summary>地図に出すファイル変換の側（MapViewModel.SetFileSide の番号）。</summary>
public static class FileSide
{
    public const int Input = 0;
    public const int Output = 1;
    public const int Both = 2;
}
