/*
 * Projects latitude/longitude onto the 19 plane-rectangular zones and back, and picks the nearest
 * zone for a point. ToPlaneRectangular evaluates a series around the zone origin built on the
 * meridian arc length. ToGeodetic has no closed form and inverts ToPlaneRectangular numerically,
 * so both directions share one series and agree to within its tolerance. Angles are degrees at the
 * boundary and radians inside.
 */
namespace GeoConverterJP.Formats;

public static class GaussKrugerProjection{
	private const double K0 = 0.9999;   // 縮尺係数
	private const int MaxIterations = 20;
	/// <summary>
	/// Maps each zone number to its origin latitude and longitude in degrees; any other number
	/// makes both projection methods return null.
	/// </summary>
	public static readonly IReadOnlyDictionary<int, (double latDeg, double lonDeg)> Origins = new Dictionary<int, (double, double)>{
		[ 1] = (33.0,      129.50 ),  [ 2] = (33.0,      131.00),
		[ 3] = (36.0, 132.16666666666666),
		[ 4] = (33.0, 133.50),
		[ 5] = (36.0, 134.33333333333334),
		[ 6] = (36.0, 136.00),
		[ 7] = (36.0, 137.16666666666666),
		[ 8] = (36.0, 138.50),
		[ 9] = (36.0, 139.83333333333334),
		[10] = (40.0, 140.83333333333334),
		[11] = (44.0, 140.25),
		[12] = (44.0, 142.25),
		[13] = (44.0, 144.25),
		[14] = (26.0, 142.00),
		[15] = (26.0,                 127.50),
		[16] = (26.0, 124.00),
		[17] = (26.0, 131.00),
		[18] = (20.0,                 136.00),
		[19] = (26.0, 154.00),
	};
	public static bool IsValidZone(int zone) => Origins.ContainsKey(zone);
	/// <summary>
	/// Chooses the zone whose origin is nearest, adding the squared latitude gap to the squared
	/// longitude gap shrunk by cos(lat). Because the check is strict &lt; over ascending keys, a
	/// tie keeps the lower zone. Example: lat 35.7, lon 139.7 gives zone 9 a distance of 0.09 +
	/// 0.0117 = 0.1017, against about 1.04 for zone 8.
	/// </summary>
	public static int AutoDetectZone(double lat, double lon){
		var best = 1;
		var dist = double.MaxValue;
		var cl = Math.Cos(lat * Math.PI / 180.0);
		foreach(var (z, origin)in Origins.OrderBy(kv=>kv.Key)){
			var dlat     = lat - origin.latDeg;
			var dlonCorr = (lon - origin.lonDeg) * cl;
			var d        = dlat*dlat + dlonCorr*dlonCorr;
			if(d < dist){ dist = d; best = z; }
		}
		return best;
	}
	public static (double x, double y)? ToPlaneRectangular(double lat, double lon, int zone, Ellipsoid ellipsoid){
		if(!Origins.TryGetValue(zone, out var origin)) return null;
		var phiOrigin  = origin.latDeg * Math.PI / 180.0;
		var lamOrigin = origin.lonDeg * Math.PI / 180.0;
		var phi = lat * Math.PI / 180.0;
		var lam = lon * Math.PI / 180.0;
		var e2 = ellipsoid.E2;
		var sinPhi = Math.Sin(phi);
		var cosPhi = Math.Cos(phi);
		var nu  = ellipsoid.A / Math.Sqrt(1.0 - e2 * sinPhi * sinPhi);
		var l   = lam - lamOrigin;
		var t   = Math.Tan(phi);
		var eta2 = e2/(1.0-e2) * cosPhi*cosPhi;
		var s = MeridianArcLength(phi, ellipsoid) - MeridianArcLength(phiOrigin, ellipsoid)
		      + nu*sinPhi*cosPhi*Math.Pow(l,2)/2.0
		      + nu*sinPhi*Math.Pow(cosPhi,3)*(5 - t*t + 9*eta2 + 4*eta2*eta2)*Math.Pow(l,4)/24.0;
		var xr  = nu*cosPhi*l + nu*Math.Pow(cosPhi,3)*(1-t*t+eta2)*Math.Pow(l,3)/6.0
		      + nu*Math.Pow(cosPhi,5)*(5-18*t*t+Math.Pow(t,4))*Math.Pow(l,5)/120.0;
		// x is the scaled northing along the meridian from the origin and y the scaled easting,
		// both in the units of ellipsoid.A.
		return (s * K0, xr * K0);
	}
	public static (double lat, double lon)? ToGeodetic(double x, double y, int zone, Ellipsoid ellipsoid){
		if(!Origins.TryGetValue(zone, out var origin)) return null;
		var lat = origin.latDeg + x / 111000.0;
		var lon = origin.lonDeg + y / (111000.0 * Math.Cos(origin.latDeg * Math.PI / 180.0));
		for(var i = 0; i < MaxIterations; i++){
			var cal = ToPlaneRectangular(lat, lon, zone, ellipsoid);
			if(cal is null) return null;
			var dx = x - cal.Value.x;
			var dy = y - cal.Value.y;
			var dist = Math.Sqrt(dx*dx + dy*dy);
			if(dist < 1e-6) return (lat, lon);
			var deltaLat = 1e-4;
			var deltaLon = 1e-4;
			// Forward differences of 1e-4 degrees give the Jacobian of the forward projection at
			// the current estimate.
			var calLat = ToPlaneRectangular(lat + deltaLat, lon, zone, ellipsoid);
			var calLon = ToPlaneRectangular(lat, lon + deltaLon, zone, ellipsoid);
			if(calLat is null || calLon is null) return null;
			var dxpLat = (calLat.Value.x - cal.Value.x) / deltaLat;
			var dypLat = (calLat.Value.y - cal.Value.y) / deltaLat;
			var dxpLon = (calLon.Value.x - cal.Value.x) / deltaLon;
			var dypLon = (calLon.Value.y - cal.Value.y) / deltaLon;
			var det = dxpLat * dypLon - dxpLon * dypLat;
			if(Math.Abs(det) < 1e-20) return null;
			// Solves the 2x2 system by Cramer's rule for the latitude and longitude change that
			// would cancel the residual.
			var stepLat = ( dypLon * dx - dxpLon * dy) / det;
			var stepLon = (-dypLat * dx + dxpLat * dy) / det;
			// Damps large steps: a residual of 5000 gives a scale of 0.2, while anything up to
			// 1000 takes the full step.
			var scale = Math.Min(1.0, 1000.0 / Math.Max(Math.Max(Math.Abs(dx), Math.Abs(dy)), 1.0));
			lat += stepLat * scale;
			lon += stepLon * scale;
		}
		// This is reached only when 20 iterations never got within 1e-6, and the last estimate is
		// returned unchecked.
		return (lat, lon);
	}
	/// <summary>
	/// Gives the meridian arc from the equator to phi, from a series in e2 truncated at e2 cubed.
	/// </summary>
	private static double MeridianArcLength(double phi, Ellipsoid ellipsoid){
		var e2 = ellipsoid.E2;
		var a  = ellipsoid.A;
		var b0 = a*(1.0 - e2/4.0 - 3.0*e2*e2/64.0 - 5.0*Math.Pow(e2,3)/256.0);
		var b2 = a*(3.0*e2/8.0 + 3.0*e2*e2/32.0 + 45.0*Math.Pow(e2,3)/1024.0);
		var b4 = a*(15.0*e2*e2/256.0 + 45.0*Math.Pow(e2,3)/1024.0);
		var b6 = a*(35.0*Math.Pow(e2,3)/3072.0);
		return b0*phi - b2*Math.Sin(2*phi) + b4*Math.Sin(4*phi) - b6*Math.Sin(6*phi);
	}
}
