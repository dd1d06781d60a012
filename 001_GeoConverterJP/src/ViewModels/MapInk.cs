namespace GeoConverterJP.ViewModels;

/// <summary>マップピン・線・エリアのインク色。</summary>
public enum MapInk { Red, Orange, Blue, BlueDark, Magenta, Gray, Green, Cyan }
