/*
 * Exit codes returned by the tool's commands and by Run.
 */
namespace GeoConverterJP.Ugc;

public enum UgcExit
{
    Ok = 0,
    Failed = 1,
    Usage = 2,
    Missing = 3,
    License = 4,
    Partial = 5,
}
