namespace GeoConverterJP.Formats;

/// <summary>DXF 書き出しの内訳（画面で示す — 第4巻 10.5）</summary>
public sealed record DxfWriteSummary(int Points, int PlainPolylines, int TaggedPolylines, bool HasGeoData, int WithoutHeight);
