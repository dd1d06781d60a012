/*
 * Holds an ellipsoid's semi-major axis A and flattening F, two predefined instances, and the
 * derived squared eccentricity.
 */
namespace GeoConverterJP.Formats;

public sealed record Ellipsoid(double A, double F)
{
    public static readonly Ellipsoid Grs80 = new(6378137, 0.003352810681182319);
    public static readonly Ellipsoid Bessel = new(6377397.155, 0.003342773182174806);

    public double E2 => F * (2 - F);
}
