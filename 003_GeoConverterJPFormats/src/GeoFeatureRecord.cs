/*
 * A feature pairs a geometry of point records with a name, attributes, a layer and a source field
 * list, and it can be built straight from a single point.
 */
namespace GeoConverterJP.Formats;

// フィーチャ: ジオメトリ＋名前・属性・レイヤー
public sealed class GeoFeatureRecord(Geometry<GeoPointRecord> geometry, string name="", Dictionary<string,string>? attributes=null, string? layer=null, List<string>? sourceFields=null){
	public string Name                            { get; set; } = name;
	public Geometry<GeoPointRecord> Geometry      { get; set; } = geometry;
	public Dictionary<string,string> Attributes   { get; set; } = attributes ?? [];
	public string? Layer                          { get; set; } = layer;
	public List<string> SourceFields              { get; set; } = sourceFields ?? [];
	public bool VerticesReferencePoints           { get; set; }

	/// <summary>
	/// Copies the point's attributes and source fields into new collections and leaves the layer
	/// null.
	/// </summary>
	public GeoFeatureRecord(GeoPointRecord point) : this(Geometry<GeoPointRecord>.Point(point), point.Name, new(point.Attributes), null, [..point.SourceFields]){}

	/// <summary>
	/// For a point geometry, returns a copy of the first vertex with an empty Name or SourceFields
	/// filled from the feature; for any other kind it returns null.
	/// </summary>
	public GeoPointRecord? PointRecord => Geometry.IsPoint ? (Geometry.Points[0] with{ Name=Geometry.Points[0].Name.Length>0?Geometry.Points[0].Name:Name, SourceFields=Geometry.Points[0].SourceFields.Count>0?Geometry.Points[0].SourceFields:SourceFields }) : null;
	public int VertexCount => Geometry.VertexCount;
}
