/*
 * Mutable draw settings where Box and Center may each be null, with zoom and labels given
 * defaults.
 */
using GeoConverterJP.Formats;

namespace GeoConverterJP.ViewModels;

public sealed class MapOverlay
{
    public GeoBox? Box { get; set; }
    public (double Latitude, double Longitude)? Center { get; set; }
    public double Zoom { get; set; } = 16;
    public bool ShowLabels { get; set; } = true;
    /// <summary>
    /// The lists are get-only, so callers fill the existing instances rather than replacing them.
    /// </summary>
    public List<MapPin> Pins { get; } = new();
    public List<MapPath> Paths { get; } = new();
    public List<MapArea> Areas { get; } = new();
}
