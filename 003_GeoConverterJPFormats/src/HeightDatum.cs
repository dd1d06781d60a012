/*
 * Names the two height kinds and gives each a Japanese label.
 */
namespace GeoConverterJP.Formats;

/// <summary>高さの種類（標高・楕円体高）。</summary>
public enum HeightDatum
{
    Orthometric,
    Ellipsoidal,
    /// <summary>T.P.（東京湾平均海面）からの高さ＝標高。<see cref="Orthometric"/> と同じ値。</summary>
    Tp = Orthometric,
}

public static class HeightDatumExtensions
{
    /// <summary>
    /// Any value other than Orthometric gets the ellipsoidal label.
    /// </summary>
    public static string DisplayName(this HeightDatum d) => d switch
    {
        HeightDatum.Orthometric => "標高",
        _ => "楕円体高",
    };
}
