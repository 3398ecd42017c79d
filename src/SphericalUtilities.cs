/*
 * Moves geographic coordinates by metric offsets and measures distances on the Earth. A
 * WorldCoordinate can be moved by north and east offsets in meters in two ways. One is a flat
 * small-offset approximation on a sphere of radius EarthRadiusMeters. The other is an iterative
 * Vincenty direct solution on the ellipsoid given by a, f and b. Great-circle distance uses the
 * haversine formula in single precision with the same spherical radius, and the miles variant is
 * derived from the meters result.
 */
using System;
using UnityEngine;

public static class SphericalUtilities {
    public const double EarthRadius = 6378.137; //KM
    public const double EarthRadiusMeters = 6371000; //Meters

    public static WorldCoordinate CalculateNewPositionLatLong(WorldCoordinate source, double offsetLat, double offsetLong) {
        double PI = Math.PI;
        double latRad = source.latitude * PI / 180;
        double lonRad = source.longitude * PI / 180;

        // Offsets are meters north and east, and dividing by the radius gives radians of arc. For
        // example, 1000 m north adds about 0.000157 rad, roughly 0.009 degrees.
        double distLat = offsetLat / EarthRadiusMeters;
        double distLon = offsetLong / EarthRadiusMeters;

        double latNew = latRad + distLat;
        // Longitude arcs shrink with cos(latitude), so the east offset is divided by it. The
        // change grows without bound near the poles, and longitude is not wrapped into ±180.
        double lonNew = lonRad + (distLon / Math.Cos(latRad));

        double lat = latNew * 180 / PI;
        double lon = lonNew * 180 / PI;
        return new WorldCoordinate(lat, lon);
    }

    public static WorldCoordinate CalculateNewPositionLatLongVincenty(WorldCoordinate source, double offsetLat, double offsetLong) {
        double PI = Math.PI;
        double lat1 = source.latitude * PI / 180;
        double lon1 = source.longitude * PI / 180;
        //Time to determine distance, convert to latlong then return new position
        double distance = Math.Sqrt((offsetLat * offsetLat) + (offsetLong * offsetLong));
        double bearing = Math.Atan2(offsetLong, offsetLat); //Results in randians

        double sinBearing = Math.Sin(bearing);
        double cosBearing = Math.Cos(bearing);
        // The reduced latitude on the ellipsoid is kept as its tangent, cosine and sine. sigma1 is
        // the arc from the equator crossing to the start, and sinAlpha is the azimuth's sine at
        // that crossing.
        double tanLat = (1 - f) * Math.Tan(lat1);
        double cosLat = 1 / Math.Sqrt(1 + tanLat * tanLat);
        double sinLat = tanLat * cosLat;
        double sigma1 = Math.Atan2(tanLat, cosBearing);
        double sinAlpha = cosLat * sinBearing;
        double cosAlphaSq = 1 - sinAlpha * sinAlpha;
        // (a² - b²) / b² is the second eccentricity squared.
        double uSq = cosAlphaSq * ((Math.Pow(a, 2) - Math.Pow(b, 2)) / Math.Pow(b, 2));

        double A = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
        double B = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));
        double sigma = distance / (b * A), sigma_p;

        var cos2_sigma_m = 0d;
        var sin_sigma = 0d;
        var cos_sigma = 0d;
        var delta_sigma = 0d;

        // Refines the angular distance sigma on the auxiliary sphere until two passes differ by at
        // most 1e-12 radians, with no iteration cap. Zero offsets give sigma 0 and a correction of
        // 0, so the loop stops after one pass and the source position is returned.
        do {
            cos2_sigma_m = Math.Cos(2.0 * sigma1 + sigma);
            sin_sigma = Math.Sin(sigma);
            cos_sigma = Math.Cos(sigma);
            delta_sigma = B * sin_sigma * (cos2_sigma_m + B / 4.0 * (cos_sigma * (-1.0 + 2.0 * Math.Pow(cos2_sigma_m, 2)) -
                B / 6.0 * cos2_sigma_m * (-3.0 + 4.0 * Math.Pow(sin_sigma, 2)) * (-3.0 + 4.0 * Math.Pow(cos2_sigma_m, 2))));
            sigma_p = sigma;
            sigma = distance / (b * A) + delta_sigma;
        } while (Math.Abs(sigma - sigma_p) > 1e-12);

        var tmp = sinLat * sin_sigma - cosLat * cos_sigma * cosBearing;
        var lat2 = Math.Atan2(sinLat * cos_sigma + cosLat * sin_sigma * cosBearing,
            (1 - f) * Math.Sqrt(Math.Pow(sinAlpha, 2) + tmp * tmp));
        var lambda = Math.Atan2(sin_sigma * sinBearing, cosLat * cos_sigma - sinLat * sin_sigma * cosBearing);
        // C and L correct the longitude difference lambda, found on the auxiliary sphere, to the
        // ellipsoid.
        var C = (f / 16) * cosAlphaSq * (4 + f * (4 - 3 * cosAlphaSq));
        var L = lambda - (1 - C) * f * sinAlpha *
            (sigma + C * sin_sigma * (cos2_sigma_m + C * cos_sigma * (-1 + 2 * Math.Pow(cos2_sigma_m, 2))));
        var lon2 = lon1 + L;

        var newLat = lat2 * 180 / PI; //radiansToDegree
        var newLon = lon2 * 180 / PI;

        return new WorldCoordinate(newLat, newLon);
    }

    public static float SpericalDistanceMeters(WorldCoordinate source, WorldCoordinate target) {
        float latS = Mathf.Deg2Rad * source.LatitudeFloat;
        float latT = Mathf.Deg2Rad * target.LatitudeFloat;
        float deltaLong = Mathf.Deg2Rad * (target.LongitudeFloat - source.LongitudeFloat);
        float deltaLat = Mathf.Deg2Rad * (target.LatitudeFloat - source.LatitudeFloat);
        // The haversine term a is the squared half-chord and c is the central angle in radians.
        // Both are float, so precision is about seven digits.
        float a = Mathf.Pow(Mathf.Sin(deltaLat / 2), 2) + Mathf.Cos(latS) * Mathf.Cos(latT) * Mathf.Pow(Mathf.Sin(deltaLong / 2), 2);
        float c = 2 * Mathf.Atan2(Mathf.Sqrt(a), Mathf.Sqrt(1 - a));
        return (float)(EarthRadiusMeters * c); //Meters
    }
    public static float SpericalDistanceMiles(WorldCoordinate source, WorldCoordinate target) {
        // Meters are divided by 1000 for kilometers, then multiplied by 0.621371 miles per km. For
        // example, 10000 m gives about 6.21 miles.
        return SpericalDistanceMeters(source, target) / 1000 * 0.621371f;
    }

    //Vincenty geodesic calculations
    public const double a = 6378137.0; // in meters
    /// <summary>
    /// Together with a, f and b are the WGS-84 ellipsoid values used by the Vincenty method. The
    /// haversine method's local variable a shadows the constant.
    /// </summary>
    public const double f = 1 / 298.257223563;
    public const double b = 6356752.314245179; // i.e. a * (1 - f)
}
