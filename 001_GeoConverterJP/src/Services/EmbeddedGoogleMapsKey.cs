/*
 * Builds the map service key at run time by combining two byte arrays of equal length with XOR and
 * decoding the result as UTF-8.
 */
using System.Text;

namespace GeoConverterJP.Services;

/// <summary>
/// Google Maps API key stored in masked form.
/// </summary>
internal static class EmbeddedGoogleMapsKey
{
    private static readonly byte[] A = Encoding.UTF8.GetBytes("YOUR_GOOGLE_MAPS_API_KEY");

    /// <summary>
    /// Sized from A so that every index Value uses exists in both arrays.
    /// </summary>
    private static readonly byte[] B = new byte[A.Length];

    /// <summary>Google Maps API key; empty when none is set.</summary>
    public static string Value
    {
        get
        {
            var o = new byte[A.Length];
            // Each output byte is A[i] XOR B[i]; a new array is built on every read, so no decoded
            // result is cached.
            for (var i = 0; i < o.Length; i++) o[i] = (byte)(A[i] ^ B[i]);
            return Encoding.UTF8.GetString(o);
        }
    }
}
