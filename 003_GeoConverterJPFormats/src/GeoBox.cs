/*
 * Keeps an axis-aligned latitude/longitude bounding box that only grows through new copies. From
 * starts with the first point and calls Include for each later one, Union merges two boxes, and
 * Intersects tests whether they overlap.
 */
using System.Collections.Generic;

namespace GeoConverterJP.Formats;

/// <summary>緯度経度の外接箱（度）</summary>
public readonly record struct GeoBox(double MinLat, double MinLon, double MaxLat, double MaxLon)
{
    public static GeoBox? From(IReadOnlyList<(double Lat, double Lon)> latLons)
    {
        // An empty list gives null, not a zero-size box.
        if (latLons.Count == 0) { return null; }
        var b = new GeoBox(latLons[0].Lat, latLons[0].Lon, latLons[0].Lat, latLons[0].Lon);
        for (int i = 1; i < latLons.Count; i++) { b = b.Include(latLons[i].Lat, latLons[i].Lon); }
        return b;
    }

    public GeoBox Include(double lat, double lon)
        => new(Math.Min(MinLat, lat), Math.Min(MinLon, lon), Math.Max(MaxLat, lat), Math.Max(MaxLon, lon));

    public GeoBox Union(GeoBox o)
        => new(Math.Min(MinLat, o.MinLat), Math.Min(MinLon, o.MinLon), Math.Max(MaxLat, o.MaxLat), Math.Max(MaxLon, o.MaxLon));

    /// <summary>
    /// The comparisons are inclusive, so boxes that share only an edge or a corner count as
    /// intersecting. There is no wrap at ±180 longitude.
    /// </summary>
    public bool Intersects(GeoBox o)
        => o.MinLat <= MaxLat && o.MaxLat >= MinLat && o.MinLon <= MaxLon && o.MaxLon >= MinLon;
}
