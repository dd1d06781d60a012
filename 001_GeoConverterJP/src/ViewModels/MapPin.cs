using System.Collections.Generic;

namespace GeoConverterJP.ViewModels;

/// <summary>マップ上のピン／点群の点。<paramref name="Hollow"/> は空心円、<paramref name="Small"/> は小点、<paramref name="Mark"/> は十字マーカー。</summary>
public sealed record MapPin(double Lat, double Lon, MapInk Ink, string Label, bool Hollow = false, bool Small = false, bool Mark = false);

/// <summary>マップ上の線分（多段折線）— 輪郭線・折線用。</summary>
public sealed record MapPath(IReadOnlyList<(double Lat, double Lon)> Points, MapInk Ink, string Label = "", bool Hollow = false);

/// <summary>マップ上の面（多角形・外環と穴の重なり）— ポリゴン用。</summary>
public sealed record MapArea(IReadOnlyList<(double Lat, double Lon)> Outer, IReadOnlyList<IReadOnlyList<(double Lat, double Lon)>> Holes, MapInk Ink, string Label = "", bool Hollow = false);
