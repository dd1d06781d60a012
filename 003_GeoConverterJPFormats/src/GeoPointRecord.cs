/*
 * An immutable point that carries optional geographic and projected coordinates, a height and
 * attributes, with helpers to drop non-finite values and to pick the coordinate pair to convert.
 */
namespace GeoConverterJP.Formats;

public sealed record GeoPointRecord{
	public string Name                             { get; init; } = "";
	public double? Lat                             { get; init; }
	public double? Lon                             { get; init; }
	public double? X                               { get; init; }
	public double? Y                               { get; init; }
	public double? Height                          { get; init; }
	public IReadOnlyDictionary<string,string> Attributes{ get; init; } = new Dictionary<string,string>();
	public IReadOnlyList<string> SourceFields            { get; init; } = [];

	// IEEE 754 非有限（NaN / ±∞）の座標を null に正規化
	public GeoPointRecord WithoutNonFinite() => this with{ Lat = FiniteOrNull(Lat), Lon = FiniteOrNull(Lon), X = FiniteOrNull(X), Y = FiniteOrNull(Y), Height = FiniteOrNull(Height) };
	private static double? FiniteOrNull(double? v) => v is double d && double.IsFinite(d) ? d : null;

	/// <summary>
	/// Prefers X/Y when the reference zone is projected and Lat/Lon otherwise, falling back to the
	/// other pair. The result does not say which pair it came from, so X=1, Y=null, Lat=35, Lon=139
	/// under a projected zone yields (35, 139). Returns null when neither pair is complete.
	/// </summary>
	public (double a, double b)? InputPair(CoordRef r){
		if(r.Zone.IsProjected){
			if(X is double x && Y is double y) return (x, y);
			if(Lat is double la && Lon is double lo) return (la, lo);
			return null;
		}
		if(Lat is double lat && Lon is double lon) return (lat, lon);
		if(X is double px && Y is double py) return (px, py);
		return null;
	}
}
