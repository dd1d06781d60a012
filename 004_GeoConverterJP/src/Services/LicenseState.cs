/*
 * Names the licence states; members take the values 0 to 4 in order.
 */
namespace GeoConverterJP.Services;

/// <summary>
/// The standing of this app's licence.
/// </summary>
public enum LicenseState
{
    NotRequired,
    Unactivated,
    Trial,
    Active,
    Inactive,
}
