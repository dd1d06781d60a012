namespace GeoConverterJP.Ugc;

using GsiAttribution = IxbeVo.Desktop.GsiAttribution;

/// <summary>今期座標の補正の出典。</summary>
public static partial class SpotCommands
{
    /// <summary>今期座標の補正（POS2JGD）の出典。</summary>
    public static string CurrentAttribution => GsiAttribution.WithApproval(
        "出典: 国土地理院のセミ・ダイナミック補正パラメータ・定常時地殻変動補正パラメータ（POS2JGD）を加工して作成");
}
