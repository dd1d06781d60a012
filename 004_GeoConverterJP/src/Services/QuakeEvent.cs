namespace GeoConverterJP.Services;

/// <summary>同梱の地震イベント一件（データセット・年番号・名称・期間・日付など）。</summary>
public sealed record QuakeEvent(string Id, string Dataset, int YearNo, string Name, string ShortLabel,
    string Period, string Date, bool IsEarthquake, string Note, int Records)
{
    /// <summary>ヒートマップ PNG のファイル名（データセットと年番号から作る）。</summary>
    public string HeatmapName => $"datum_{Dataset}_yn{YearNo}.png";

    /// <summary>データセットの説明。</summary>
    public string Kind => Dataset == "jgd2011"
        ? "JGD2011 の地震時補正（PatchJGD・JGD2000→JGD2011）"
        : "jgd2024b の地震時補正（JGD2024 以後の地震）";
}
