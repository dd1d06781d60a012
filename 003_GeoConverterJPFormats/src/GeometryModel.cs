/*
 * Format-neutral geometry that keeps each shape in one of three lists chosen by Kind. Factories
 * copy their input sequences, and helpers flatten or transform vertices without changing the
 * shape.
 */
namespace GeoConverterJP.Formats;

// 形式中立ジオメトリ: 点/複数点/線/複数線/面（外周＋穴）/複数面
public enum GeometryKind{ Point, MultiPoint, Line, MultiLine, Polygon, MultiPolygon }

public sealed class PolygonRings<T>{
	public List<T> Outer     { get; init; } = [];
	public List<List<T>> Holes{ get; init; } = [];
}

/// <summary>
/// Point, MultiPoint and Line store their vertices in Points, MultiLine uses Lines, and both
/// polygon kinds use Polygons; the other lists stay empty.
/// </summary>
public sealed class Geometry<T>{
	public GeometryKind Kind     { get; init; }
	public List<T> Points        { get; init; } = [];
	public List<List<T>> Lines   { get; init; } = [];
	public List<PolygonRings<T>> Polygons{ get; init; } = [];

	public static Geometry<T> Point(T p) => new(){ Kind = GeometryKind.Point, Points = [p] };
	public static Geometry<T> MultiPoint(IEnumerable<T> ps) => new(){ Kind = GeometryKind.MultiPoint, Points = ps.ToList() };
	public static Geometry<T> Line(IEnumerable<T> ps) => new(){ Kind = GeometryKind.Line, Points = ps.ToList() };
	public static Geometry<T> MultiLine(IEnumerable<IEnumerable<T>> ls) => new(){ Kind = GeometryKind.MultiLine, Lines = ls.Select(l=>l.ToList()).ToList() };
	/// <summary>
	/// A null holes argument gives a polygon with no holes.
	/// </summary>
	public static Geometry<T> Polygon(IEnumerable<T> outer, IEnumerable<IEnumerable<T>>? holes = null) => new(){ Kind = GeometryKind.Polygon, Polygons = [new(){ Outer = outer.ToList(), Holes = (holes??[]).Select(h=>h.ToList()).ToList() }] };
	public static Geometry<T> MultiPolygon(IEnumerable<PolygonRings<T>> polys) => new(){ Kind = GeometryKind.MultiPolygon, Polygons = polys.ToList() };

	public bool IsPoint => Kind == GeometryKind.Point;
	public string KindName => Kind switch{ GeometryKind.Point=>"点", GeometryKind.MultiPoint=>"複数点", GeometryKind.Line=>"線", GeometryKind.MultiLine=>"複数線", GeometryKind.Polygon=>"面", GeometryKind.MultiPolygon=>"複数面", _=>throw new ArgumentOutOfRangeException() };
	/// <summary>
	/// Builds a new list on every call, taking each polygon's outer ring first and then its holes.
	/// An outer ring of 5 and one hole of 4 give 9, and VertexCount repeats this work each time.
	/// </summary>
	public List<T> AllVertices => Kind switch{
		GeometryKind.Point or GeometryKind.MultiPoint or GeometryKind.Line => Points.ToList(),
		GeometryKind.MultiLine   => Lines.SelectMany(l=>l).ToList(),
		_ => Polygons.SelectMany(r=>r.Outer.Concat(r.Holes.SelectMany(h=>h))).ToList(),
	};
	public int VertexCount => AllVertices.Count;
	/// <summary>
	/// Keeps Kind and the nesting, and applies f to every vertex in order.
	/// </summary>
	public Geometry<U> Map<U>(Func<T,U> f) => Kind switch{
		GeometryKind.Point or GeometryKind.MultiPoint or GeometryKind.Line => new(){ Kind=Kind, Points=Points.Select(f).ToList() },
		GeometryKind.MultiLine   => new(){ Kind=Kind, Lines=Lines.Select(l=>l.Select(f).ToList()).ToList() },
		_ => new(){ Kind=Kind, Polygons=Polygons.Select(r=>new PolygonRings<U>{ Outer=r.Outer.Select(f).ToList(), Holes=r.Holes.Select(h=>h.Select(f).ToList()).ToList() }).ToList() },
	};
}
