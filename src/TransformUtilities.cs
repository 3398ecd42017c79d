/*
 * Converts between latitude/longitude in degrees and flat scene positions, and also measures
 * great-circle distance and bearing, projects coordinates, interpolates and converts units.
 * TransformCoord and InverseTransformCoord are an equirectangular pair centred on
 * PlayerData.PlayerWorldCoord: worldScale scene units per degree of latitude, and longitude is
 * narrowed by the cosine of the player's latitude. TransformSphericalToCart and
 * TransformCartToSpherical are a separate inverse pair that place coordinates on a sphere. The
 * vector helpers project points onto segments and lines, and the descent helpers turn an altitude
 * change into a distance along a glide angle. The class keeps no state, only constants.
 */
using System.Linq;
using System;
using UnityEngine;
using System.Linq.Expressions;

public static class TransformUtilities
{
    /// <summary>
    /// Scene units per degree of latitude.
    /// </summary>
    public const float worldScale = 11132f;
    /// <summary>
    /// Equals 0.1; in this class only MilesToMeters applies it, so its results are scaled scene
    /// distances rather than true meters.
    /// </summary>
    public const float shrinkScale = 1f * .1f;

    /// <summary>
    /// Places p2 on the flat plane relative to the player, with y always 0. The longitude
    /// difference is wrapped into [-180, 180) by (d + 540) % 360 - 180. Example: player at
    /// longitude 179 and p2 at -179 gives d = -358, then 182 % 360 - 180 = 2, so x = 2 * 11132 *
    /// cos(player latitude) instead of a near-full-circle span.
    /// </summary>
    public static Vector3 TransformCoord(WorldCoordinate p2, PlayerData playerData)
    {
        WorldCoordinate p1 = playerData.PlayerWorldCoord;

        // East-west spacing shrinks with the cosine of the player's latitude, so scene x stays in
        // proportion to scene z away from the equator.
        var a = (Mathf.PI / 180) * p1.latitude; // lat p1

        var x = ((p2.longitude - p1.longitude + 540) % 360 - 180) * worldScale * Math.Cos(a);
        var z = (float)((p2.latitude - p1.latitude) * worldScale);
        return new Vector3((float)x, 0, (float)z);
    }

    /// <summary>
    /// Scales the vector to the radius, so only its direction matters. Latitude is 90 degrees minus
    /// the polar angle from +y, and longitude is the angle from +x in the x-z plane, with the sign
    /// taken from z. Example: (0, 0, r) gives latitude 0 and longitude +90, which matches what
    /// TransformSphericalToCart produces for (0, 90).
    /// </summary>
    public static WorldCoordinate TransformCartToSpherical(this Vector3 p1, float radius = worldScale)
    {
        var sp1 = p1.normalized * radius;

        var latitude = (float)Math.PI / 2 - Mathf.Acos(sp1.y / radius);
        var longitude = Mathf.Sign(sp1.z) * Mathf.Acos(sp1.x / Mathf.Sqrt(sp1.x * sp1.x + sp1.z * sp1.z));

        return new WorldCoordinate(latitude * Mathf.Rad2Deg, longitude * Mathf.Rad2Deg);
    }

    /// <summary>
    /// The y axis points to the poles, x points to longitude 0 and z points to longitude +90. This
    /// is the inverse of TransformCartToSpherical.
    /// </summary>
    public static Vector3 TransformSphericalToCart(this WorldCoordinate p1, float radius = worldScale)
    {
        var latitude = MathUtilities.ConvertDegToRad(p1.latitude);
        var longitude = MathUtilities.ConvertDegToRad(p1.longitude);

        var x = Math.Cos(latitude) * Math.Cos(longitude) * radius;
        var z = Math.Cos(latitude) * Math.Sin(longitude) * radius;
        var y = Math.Sin(latitude) * radius;
        
        return new Vector3((float)x, (float)y, (float)z);
    }

    /// <summary>
    /// Undoes TransformCoord by dividing by the same scale factors. No longitude wrap is applied,
    /// so results near the antimeridian can fall outside [-180, 180]. Example: player at (0, 0) and
    /// gamePos.x = 11132 gives longitude 1.
    /// </summary>
    public static WorldCoordinate InverseTransformCoord(Vector3 gamePos, PlayerData playerData)
    {
        var playerCoordinate = playerData.PlayerWorldCoord;
        var result = new WorldCoordinate();

        var latitudeCenter = (Mathf.PI / 180) * playerCoordinate.latitude;  // lat p1

        result.latitude = gamePos.z / worldScale + playerCoordinate.latitude;
        result.longitude = gamePos.x / (worldScale * Math.Cos(latitudeCenter)) + playerCoordinate.longitude;
            
        return result;
    }

    /// <summary>
    /// Uses the same math in float precision and packs the result as x = latitude, y = longitude.
    /// </summary>
    public static Vector2 InverseTransformCoordVector2(Vector3 gamePos, PlayerData playerData)
    {
        var playerCoordinate = playerData.PlayerWorldCoord;

        var latitudeCenter = (Mathf.PI / 180) * playerCoordinate.LatitudeFloat;  // lat p1

        var latitude = gamePos.z / worldScale + playerCoordinate.LatitudeFloat;
        var longitude = gamePos.x / (worldScale * Mathf.Cos(latitudeCenter)) + playerCoordinate.LongitudeFloat;

        return new Vector2(latitude, longitude);
    }

    /// <summary>
    /// Interpolates only x and z, and flattens y to 0. Mathf.Lerp clamps t to [0, 1].
    /// </summary>
    public static Vector3 LerpPosition(Vector3 p1, Vector3 p2, float t)
    {
        var x = Mathf.Lerp(p1.x, p2.x, t);
        var z = Mathf.Lerp(p1.z, p2.z, t);

        return new Vector3(x, 0, z);
    }

    /// <summary>
    /// Walks from p1 toward p2 by a distance in scene units, clamped to the segment. Equal points
    /// give a zero direction, so the result is p1.
    /// </summary>
    public static Vector3 LerpPositionByDistance(Vector3 p1, Vector3 p2, float distance)
    {
        // Calculate the total distance between the two points
        float totalDistance = Vector3.Distance(p1, p2);

        // Normalize the direction vector from point1 to point2
        Vector3 direction = (p2 - p1).normalized;

        // Clamp the distance to make sure it doesn't exceed the total path length
        distance = Mathf.Clamp(distance, 0f, totalDistance);

        // Calculate the final position along the path
        return p1 + direction * distance;
    }

    /// <summary>
    /// Widens t to double and defers to the double version.
    /// </summary>
    public static WorldCoordinate LerpWorldCoords(WorldCoordinate p1, WorldCoordinate p2, float t)
    {
        return LerpWorldCoordsDouble(p1, p2, t);
    }

    /// <summary>
    /// Latitude is interpolated linearly, while longitude takes the short way across the
    /// antimeridian. Example: 170 to -170 has delta -340, so long2 becomes 190; at t = 0.5 the lerp
    /// gives 180, and the normalize step maps that to -180.
    /// </summary>
    public static WorldCoordinate LerpWorldCoordsDouble(WorldCoordinate p1, WorldCoordinate p2, double t)
    {
        var latitude = LerpDouble(p1.latitude, p2.latitude, t);

        double long1 = p1.longitude;
        double long2 = p2.longitude;

        double delta = long2 - long1;

        // Adding 360 to the smaller longitude makes the span at most 180 degrees; the normalize
        // step below brings the result back into [-180, 180).
        if (delta > 180)
            long1 += 360;
        else if (delta < -180)
            long2 += 360;

        // Normal Lerp
        double longitude = LerpDouble(long1, long2, t);

        // Normalize
        longitude = (longitude + 540) % 360 - 180;

        return new WorldCoordinate(latitude, longitude);
    }

    /// <summary>
    /// Clamps t into [0, 1] before interpolating, so t = 1.5 returns b and t = -1 returns a.
    /// </summary>
    public static double LerpDouble(double a, double b, double t)
    {
        t = Math.Max(0, Math.Min(1, t));
        return a + ((b - a) * t);
    }

    /// <summary>
    /// Projects vPoint onto the segment v1-v2 and clamps the result to the endpoints. Example: v1
    /// (0,0,0), v2 (10,0,0) and vPoint (4,5,0) give a dot product of 4 and return (4,0,0). When v1
    /// equals v2, the direction is zero, so the result is v1.
    /// </summary>
    public static Vector3 ReturnPositionAlongPath(Vector3 v1, Vector3 v2, Vector3 vPoint)
    {
        Vector3 lineDirection = vPoint - v1;
        Vector3 unitDirection = (v2 - v1).normalized;
        float totalDistance = Vector3.Distance(v1, v2);

        float projectedDistance = Vector3.Dot(unitDirection, lineDirection);

        if (projectedDistance <= 0f)
        {
            return v1;
        }
        else if (projectedDistance >= totalDistance)
        {
            return v2;
        }
        else
        {
            Vector3 position = unitDirection * projectedDistance;
            return v1 + position;
        }
    }

    /// <summary>
    /// Returns the foot of the perpendicular from C onto the infinite line through A and B, with no
    /// clamping. Example: A (0,0,0), B (2,0,0) and C (5,3,0) give t = 10 / 4 = 2.5 and return
    /// (5,0,0), which lies beyond B.
    /// </summary>
    public static Vector3 ReturnIntersectionAlongPlane(Vector3 A, Vector3 B, Vector3 C)
    {
        Vector3 V = B - A;
        float t = Vector3.Dot(C - A, V) / Vector3.Dot(V, V);
        Vector3 closestPoint = A + t * V;

        return closestPoint;
    }

    /// <summary>
    /// Performs the same clamped segment projection as ReturnPositionAlongPath.
    /// </summary>
    public static Vector3 PointAlongPath(Vector3 v1, Vector3 v2, Vector3 vPoint)
    {
        Vector3 lineDirection = vPoint - v1;
        Vector3 unitDirection = (v2 - v1).normalized;
        float totalDistance = Vector3.Distance(v1, v2);

        float projectedDistance = Vector3.Dot(unitDirection, lineDirection);

        if (projectedDistance <= 0f)
        {
            return v1;
        }
        else if (projectedDistance >= totalDistance)
        {
            return v2;
        }
        else
        {
            Vector3 position = unitDirection * projectedDistance;
            return v1 + position;
        }
    }

    /// <summary>
    /// Clamps the point onto the segment, then converts it to a fraction of v1-v2. In the example
    /// above, (4,0,0) gives 0.4.
    /// </summary>
    public static float ReturnPercentAlongPath(Vector3 v1, Vector3 v2, Vector3 vPoint)
    {
        var pos = ReturnPositionAlongPath(v1, v2, vPoint);

        return Mathf.Clamp01(InverseLerp(v1, v2, pos));
    }

    /// <summary>
    /// Projects value onto a-b and divides by the squared length, giving an unclamped fraction
    /// where 0 is a and 1 is b.
    /// </summary>
    public static float InverseLerp(Vector3 a, Vector3 b, Vector3 value)
    {
        Vector3 AB = b - a;
        Vector3 AV = value - a;                                         // Always from zero
        return Vector3.Dot(AV, AB) / Vector3.Dot(AB, AB);
    }

    /// <summary>
    /// The constant is the number of meters per foot, so 1 meter gives about 3.28 feet.
    /// </summary>
    public static double MetersToFeet(double meters)
    {
        return meters / .30480000376701355;
    }

    public static double FeetToMeters(double feet)
    {
        return feet * .30480000376701355;
    }

    /// <summary>
    /// Uses 5280 feet per statute mile, the same constant as MilesToFeet.
    /// </summary>
    public static float FeetToMiles(float feet)
    {
        return (feet / 5280);
    }

    public static float MilesToFeet(float miles)
    {
        return (miles * 5280);
    }

    /// <summary>
    /// Multiplies by 1609.34 meters per mile and by shrinkScale, so 1 mile returns about 160.9.
    /// </summary>
    public static float MilesToMeters(float miles)
    {
        return miles * 1609.34f * shrinkScale;
    }

    /// <summary>
    /// Uses the spherical law of cosines to get the central angle in degrees, then converts at 60
    /// nautical miles per degree and 1.1515 statute miles per nautical mile. Example: two points 1
    /// degree of latitude apart give 69.09 miles.
    /// </summary>
    public static double WorldCoordDistanceMiles(WorldCoordinate p1, WorldCoordinate p2)
    {
        var flatLat = Mathf.Abs((float)p1.latitude - (float)p2.latitude);
        var flatLong = Mathf.Abs((float)p1.longitude - (float)p2.longitude);

        // When both differences are within 0.01 degree (about 0.7 miles of latitude), the method
        // returns 0 without evaluating Acos on an argument that is almost exactly 1.
        if (flatLat <= .01 && flatLong <= .01)
            return 0;

        var convertedLatitude1 = (Math.PI * p1.latitude) / 180.0;
        var convertedLatitude2 = (Math.PI * p2.latitude) / 180.0;
        var longitudeDelta = p1.longitude - p2.longitude;
        var convertedLongitudeDelta = (Math.PI * longitudeDelta) / 180.0;

        var alpha = Math.Acos(Math.Sin(convertedLatitude1) * Math.Sin(convertedLatitude2) + Math.Cos(convertedLatitude1) * Math.Cos(convertedLatitude2) * Math.Cos(convertedLongitudeDelta));
        alpha = (alpha * 180) / Math.PI;

        var nauticalMilesPerDegree = 60;
        var statuteMilesPerNauticalMile = 1.1515;

        return alpha * nauticalMilesPerDegree * statuteMilesPerNauticalMile;
    }

    public static float WorldCoordDistanceMilesFloat(WorldCoordinate p1, WorldCoordinate p2)
    {
        return (float)WorldCoordDistanceMiles(p1, p2);
    }

    /// <summary>
    /// Converts the miles result at 1.609344 kilometers per mile.
    /// </summary>
    public static double WorldCoordDistanceKilometers(WorldCoordinate p1, WorldCoordinate p2)
    {
        return WorldCoordDistanceMiles(p1, p2) * 1.609344f;
    }

    /// <summary>
    /// Returns the straight-line distance in raw degrees with no cosine correction. Example: (0,0)
    /// to (3,4) gives 5.
    /// </summary>
    public static float WorldCoordDistanceComparison(WorldCoordinate p1, WorldCoordinate p2)
    {
        float squaredLat = Mathf.Pow(p1.LatitudeFloat - p2.LatitudeFloat, 2);
        float squaredLong = Mathf.Pow(p1.LongitudeFloat - p2.LongitudeFloat, 2);

        return Mathf.Abs(Mathf.Sqrt(squaredLat + squaredLong));
    }

    /// <summary>
    /// Computes the initial great-circle bearing. Atan2 returns (-180, 180], and adding 360 then
    /// taking % 360 maps that into [0, 360). Example: from (0,0) to (0,1) gives 90, and from (0,0)
    /// to (1,0) gives 0.
    /// </summary>
    public static float WorldCoordBearingBetween(WorldCoordinate start, WorldCoordinate end)
    {
        var latitude1 = Mathf.Deg2Rad * start.latitude;
        var longitude1 = Mathf.Deg2Rad * start.longitude;
        var latitude2 = Mathf.Deg2Rad * end.latitude;
        var longitude2 = Mathf.Deg2Rad * end.longitude;
        var longDiff = longitude2 - longitude1;

        var y = Math.Cos(latitude2) * Math.Sin(longDiff);
        var x = Math.Cos(latitude1) * Math.Sin(latitude2) - Math.Sin(latitude1) * Math.Cos(latitude2) * Math.Cos(longDiff);
        var result = Math.Atan2(y, x);

        result = Mathf.Rad2Deg * result;

        return (float)(result + 360) % 360;
    }

    /// <summary>
    /// Computes the destination point from a start, a bearing in degrees and a distance in meters,
    /// on a sphere of radius SphericalUtilities.EarthRadiusMeters. Example: starting on the equator
    /// with bearing 0, the new latitude equals the angular distance in degrees.
    /// </summary>
    public static WorldCoordinate WorldCoordProjectionByBearingMeters(WorldCoordinate start, float bearing, float distance)
    {
        var latitude1 = Mathf.Deg2Rad * start.latitude;
        var longitude1 = Mathf.Deg2Rad * start.longitude;
        var angularDistance = distance / SphericalUtilities.EarthRadiusMeters;
        var trueCourse = Mathf.Deg2Rad * bearing;

        var latitude2 = Math.Asin(Math.Sin(latitude1) * Math.Cos(angularDistance) + Math.Cos(latitude1) * Math.Sin(angularDistance) * Math.Cos(trueCourse));
        var longitude2 = longitude1 + Math.Atan2(Math.Sin(trueCourse) * Math.Sin(angularDistance) * Math.Cos(latitude1), Math.Cos(angularDistance) - Math.Sin(latitude1) * Math.Sin(latitude2));

        latitude2 = Mathf.Rad2Deg * latitude2;
        longitude2 = Mathf.Rad2Deg * longitude2;

        // Both terms of longitude2 lie within ±180 degrees, so the sum plus 540 is positive and %
        // 360 yields a longitude in [-180, 180).
        longitude2 = (longitude2 + 540) % 360 - 180;

        return new WorldCoordinate(latitude2, longitude2);
    }

    /// <summary>
    /// Tests whether segments p1-p2 and p3-p4 cross. alphaNumerator and betaNumerator are the two
    /// segment parameters scaled by denominator, and each must lie between 0 and the denominator on
    /// the side of its sign. The bounds are inclusive, so touching endpoints count as a crossing.
    /// Parallel or collinear segments return false. Example: (0,0)-(2,2) against (0,2)-(2,0) gives
    /// alpha = beta = -4 and denominator = -8, so both parameters are 0.5 and the result is true.
    /// </summary>
    public static bool ReturnLineSegmentIntersection(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4)
    {
        Vector2 a = p2 - p1; //Direction of Line Segment A
        Vector2 b = p3 - p4; //Direction of Line Segment B
        Vector2 c = p1 - p3; //Vector from Point 3 to Point 1

        float alphaNumerator = b.y * c.x - b.x * c.y;
        float betaNumerator = a.x * c.y - a.y * c.x;
        float denominator = a.y * b.x - a.x * b.y;
        bool doIntersect = true;

        // If the denominator is 0, then the two lines are parallel
        if (denominator == 0)
        {
            doIntersect = false;
        }
        else
        {
            if (denominator > 0)
            {
                if (alphaNumerator < 0 || alphaNumerator > denominator)
                {
                    doIntersect = false;
                }
            }
            else if (alphaNumerator > 0 || alphaNumerator < denominator)
            {
                doIntersect = false;
            }

            if (doIntersect && denominator > 0)
            {
                if (betaNumerator < 0 || betaNumerator > denominator)
                {
                    doIntersect = false;
                }
            }
            else if (betaNumerator > 0 || betaNumerator < denominator)
            {
                doIntersect = false;
            }
        }

        return doIntersect;
    }

    /// <summary>
    /// Divides by a flat 60, so 6 miles gives 0.1 degree.
    /// </summary>
    public static float MilesToDegreesLatitude(float miles)
    {
        return miles / 60f;
    }

    public static float MilesToDegreesLongitude(float miles)
    {
        // Uses a fixed divisor that does not change with latitude, so 5.46 miles always gives 0.1
        // degree.
        return miles / 54.6f;
    }

    /// <summary>
    /// Horizontal distance equals the altitude change divided by the tangent of the glide angle.
    /// Example: 1000 feet at 3 degrees gives 1000 / 0.0524 = about 19081 feet, or about 3.61 miles.
    /// An angle of 0 makes the tangent zero.
    /// </summary>
    public static float ReturnMilesForDescent(float altitudeDelta, float degrees = 3)
    {
        var tangent = MathF.Tan(degrees * Mathf.Deg2Rad);
        
        return TransformUtilities.FeetToMiles(altitudeDelta / tangent);
    }

    /// <summary>
    /// This is the inverse of ReturnMilesForDescent: 3.61 miles at 3 degrees gives about 1000 feet.
    /// </summary>
    public static float ReturnFeetFromMilesOfDescent(float distanceDeltaMiles, float degrees = 3)
    {
        var tangent = MathF.Tan(degrees * Mathf.Deg2Rad);

        return TransformUtilities.MilesToFeet(distanceDeltaMiles) * tangent;
    }

    /// <summary>
    /// Returns the point at radius along the direction from origin to target. If the two coincide,
    /// the direction is zero and the result is origin.
    /// </summary>
    public static Vector3 ReturnPositionOffsetFromPointByRadius(Vector3 origin, Vector3 target, float radius)
    {
        Vector3 direction = (target - origin).normalized;
        return origin + direction * radius;
    }

    /// <summary>
    /// Casts a ray from targetPos along direction and solves |targetPos + t*d - sourcePos| = radius
    /// for the nearest non-negative t. Example: sourcePos at the origin, radius 5, targetPos
    /// (10,0,0) and direction (-1,0,0) give b = -20 and c = 75, so the roots are 5 and 15 and the
    /// result is (5,0,0). Vector3.zero is returned when there is no hit.
    /// </summary>
    public static Vector3 FindIntersectionOfRadiusUsingLineVector(
        Vector3 sourcePos, float radius, Vector3 targetPos, Vector3 direction)
    {
        // Normalize the direction vector
        direction = direction.normalized;

        // Calculate the vector from the item to the airport
        Vector3 v = targetPos - sourcePos;

        // Quadratic equation coefficients
        float a = Vector3.Dot(direction, direction);  // = 1 because normalized
        float b = 2 * Vector3.Dot(v, direction);
        float c = Vector3.Dot(v, v) - radius * radius;

        // Solve the quadratic equation
        float discriminant = b * b - 4 * a * c;

        // Check if there are real solutions (i.e., the line intersects the circle)
        if (discriminant < 0)
        {
            // No intersection
            return Vector3.zero;
        }

        // Calculate the two possible solutions for t (time along the line)
        var sqrtDiscriminant = Mathf.Sqrt(discriminant);
        // Because a is 1, t1 is never greater than t2. The choice below therefore takes t1 if it
        // is non-negative and otherwise t2, which is the exit point when targetPos starts inside
        // the radius.
        var t1 = (-b - sqrtDiscriminant) / (2 * a);
        var t2 = (-b + sqrtDiscriminant) / (2 * a);

        // We need the positive t value since the direction is forward from the item
        var t = (t1 >= 0 && (t1 < t2 || t2 < 0)) ? t1 : (t2 >= 0) ? t2 : -1;

        if (t < 0)
        {
            // No valid intersection in the direction of travel
            return Vector3.zero;
        }

        // Return the intersection point
        return targetPos + t * direction;  // Intersection point
    }

    /// <summary>
    /// The tuple names match the order of the returned values. Each point is offset
    /// diagonally by radiusMiles in both latitude and longitude, so the points are corners rather
    /// than the centres of the sides.
    /// </summary>
    public static (WorldCoordinate westCenter,
                  WorldCoordinate eastCenter,
                  WorldCoordinate northCenter,
                  WorldCoordinate southCenter)
     ConvertCenterRadiusToBox(WorldCoordinate center, float radiusMiles)
    {
        // Example: center (40, -75) with 6 miles gives offsets of 0.1 degree of latitude and about
        // 0.11 degree of longitude, so the north value is (40.1, -74.89), east (39.9, -74.89),
        // south (39.9, -75.11) and west (40.1, -75.11).
        var northLong = center.LongitudeFloat + TransformUtilities.MilesToDegreesLongitude(radiusMiles);
        var northLat = center.LatitudeFloat + TransformUtilities.MilesToDegreesLatitude(radiusMiles);
        var northCenter = new WorldCoordinate(northLat, northLong);

        var eastLong = center.LongitudeFloat + TransformUtilities.MilesToDegreesLongitude(radiusMiles);
        var eastLat = center.LatitudeFloat - TransformUtilities.MilesToDegreesLatitude(radiusMiles);
        var eastCenter = new WorldCoordinate(eastLat, eastLong);

        var southLong = center.LongitudeFloat - TransformUtilities.MilesToDegreesLongitude(radiusMiles);
        var southLat = center.LatitudeFloat - TransformUtilities.MilesToDegreesLatitude(radiusMiles);
        var southCenter = new WorldCoordinate(southLat, southLong);

        var westLong = center.LongitudeFloat - TransformUtilities.MilesToDegreesLongitude(radiusMiles);
        var westLat = center.LatitudeFloat + TransformUtilities.MilesToDegreesLatitude(radiusMiles);
        var westCenter = new WorldCoordinate(westLat, westLong);

        return (westCenter, eastCenter, northCenter, southCenter);
    }
}
