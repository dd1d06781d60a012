namespace GeoConverterJP.Formats;

/// <summary>出力概要を表すレコード。</summary>
/// <param name="Points">点要素数。</param>
/// <param name="Lines">線要素数。</param>
/// <param name="Polygons">面要素数。</param>
/// <param name="Holes">内部線数。</param>
/// <param name="NoHeightVertices">高さ属性を付けられなかった頂点数。</param>
public sealed record LandXmlWriteSummary(int Points, int Lines, int Polygons, int Holes, int NoHeightVertices);
