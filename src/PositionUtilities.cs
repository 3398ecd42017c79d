/*
 * Flat-plane geometry helpers for the Unity scene. The XZ plane is the ground, and bearings are
 * degrees clockwise from +Z, so 90 points along +X. Headings become direction vectors by rotating
 * Vector3.forward about Y, and the side and front tests then compare vectors with cross and dot
 * products. Distances in feet or meters are turned into scene units through
 * TransformUtilities.shrinkScale before any comparison. Magnetic headings come from adding a
 * declination to a true heading and wrapping the sum into [0, 360).
 */
using UnityEngine;

public static class PositionUtilities {
    public enum FrontBehind {
        Front,
        Behind
    }

    public enum LeftRight {
        Front,
        Left,
        Right
    }

    /// <summary>
    /// Only the reference is reduced modulo 360, so the result is in [0, 360) only when
    /// targetBearing already is. For example, reference 350 and target 10 give -340, which becomes
    /// 20.
    /// </summary>
    public static float ReturnRelativeBearing(float referenceBearing, float targetBearing) {
        float relativeBearing = targetBearing - (referenceBearing % 360);
        if (relativeBearing < 0) relativeBearing += 360;
        return relativeBearing;
    }

    public static FrontBehind ReturnFrontBehindFromBearing(float bearing, Vector3 dir2) {
        Vector3 dir1 = Quaternion.Euler(0, bearing, 0) * Vector3.forward;
        return ReturnFrontBehind(dir1, dir2);
    }

    //Return if a world position is within a rectangle defined by two coords and a width
    public static bool ReturnPointWithinRectangle(Vector3 point, Vector3 rectStart, Vector3 rectEnd, float widthFeet) {
        Vector2 point2 = new Vector2(point.x, point.z);
        Vector2 rectStart2 = new Vector2(rectStart.x, rectStart.z);
        Vector2 rectEnd2 = new Vector2(rectEnd.x, rectEnd.z);
        // The converted width is doubled here and halved below, so widthFeet is the allowed
        // distance on each side of the start-to-end line, not the total width.
        float width = PositionUtilities.ConvertFeetToUnityUnits(widthFeet, 0) * 2;

        Vector2 direction = (rectEnd2 - rectStart2).normalized;
        float rectLength = Vector2.Distance(rectStart2, rectEnd2);
        Vector2 rectSize = new Vector2(rectLength * 0.5f, width * 0.5f);
        Vector2 rectCenter = (rectStart2 + rectEnd2) * 0.5f;

        // Rotating the offset from the centre by the negative of the line's angle puts the line on
        // local X. The test then becomes a box check against half the length and the half-width.
        float angle = -Mathf.Atan2(direction.y, direction.x);
        Vector2 localPoint = point2 - rectCenter;
        float rotatedX = localPoint.x * Mathf.Cos(angle) - localPoint.y * Mathf.Sin(angle);
        float rotatedY = localPoint.x * Mathf.Sin(angle) + localPoint.y * Mathf.Cos(angle);
        Vector2 rotatedPoint = new Vector2(rotatedX, rotatedY);

        bool inRect = (Mathf.Abs(rotatedPoint.x) <= rectSize.x) &&
            (Mathf.Abs(rotatedPoint.y) <= rectSize.y);

        return inRect;
    }

    public static LeftRight ReturnLeftRightFromBearing(float bearing, Vector3 dir2, bool includeFront = true) {
        Vector3 dir1 = Quaternion.Euler(0, bearing, 0) * Vector3.forward;
        // With includeFront false, the vector test uses a zero threshold and never yields Front,
        // so no front/behind check is needed.
        if (!includeFront) return ReturnLeftRightFromVectors(dir1, dir2, includeFront);
        //Determine if its within front range first first
        LeftRight direction = ReturnLeftRightFromVectors(dir1, dir2, includeFront);
        if (direction != LeftRight.Front) return direction;
        // A direction inside the ±0.1 dead zone is either nearly ahead or nearly behind. The
        // behind case is reported as Right, so Front is returned only for directions ahead of the
        // bearing.
        FrontBehind frontBehind = ReturnFrontBehindFromBearing(bearing, dir2);
        if (frontBehind == FrontBehind.Behind) return LeftRight.Right;
        return LeftRight.Front;
    }

    public static LeftRight ReturnLeftRightFromVectors(Vector3 primaryDirection, Vector3 checkDirection, bool includeFront = true) {
        // In Unity's left-handed axes, cross(forward, right) points up. A positive value therefore
        // means checkDirection lies clockwise of primaryDirection, and for unit vectors on the XZ
        // plane the value is the sine of the angle between them.
        float value = Vector3.Dot(Vector3.Cross(primaryDirection, checkDirection), Vector3.up);
        float threshold = includeFront ? 0.1f : 0;
        if (value > threshold) {
            return LeftRight.Right;
        }
        else if (value <= -threshold) {
            return LeftRight.Left;
        }
        return LeftRight.Front;
    }

    /// <summary>
    /// A dot product of exactly zero, meaning perpendicular directions, counts as Behind.
    /// </summary>
    public static FrontBehind ReturnFrontBehind(Vector3 dir1, Vector3 dir2) {
        if(Vector3.Dot(dir1, dir2) > 0) return FrontBehind.Front;
        return FrontBehind.Behind;
    }

    public static int ConstrainBearing(int bearing, int value) {
        // C# % keeps the sign of the dividend, so 360 is added before the second modulo. For
        // example, bearing 5 and value -10 give -5, which becomes 355.
        return ((bearing + value) % 360 + 360) % 360;
    }

    public static bool ValueWithinBearing(int targetBearing, int valueBearing, int tolorance) {
        if (targetBearing == valueBearing) return true;
        //Loop through values inside bearing and reach target
        int loopTimes = tolorance * 2 + 1;
        int loopValue = -tolorance;
        for(int i = 0; i < loopTimes; i++) {
            if (ConstrainBearing(valueBearing, loopValue) == targetBearing) return true;
            loopValue += 1;
        }
        return false;
    }

    //This will return magnetic heading
    public static float ReturnBearingToPosition(Vector3 toPos, Vector3 fromPos, int magneticDeclination = 0) {
        Vector3 direction = (toPos - fromPos).normalized;
        Quaternion rotationToPoint = Quaternion.LookRotation(direction, Vector3.up);
        // The look rotation's eulerAngles.y is the clockwise yaw from +Z in [0, 360), which is the
        // true bearing before declination is added.
        float bearing = rotationToPoint.eulerAngles.y;
        return PositionUtilities.AdjustHeadingWithDeclination(bearing, magneticDeclination);
    }

    //This will return magnetic heading
    public static float ReturnHeadingFromVector(Vector3 dir, int magneticDeclination = 0) {
        Quaternion lookRotation = Quaternion.LookRotation(dir, Vector3.up);
        return PositionUtilities.AdjustHeadingWithDeclination(lookRotation.eulerAngles.y, magneticDeclination);
    }

    public static Vector3 ReturnVectorFromHeading(this float heading) {
        // Heading 90 rotates forward (+Z) to +X, and Y stays zero.
        return (Quaternion.Euler(0, heading, 0) * Vector3.forward).normalized;
    }

    public static Vector3 ProjectAircraftPositionBySpeed(Aircraft aircraft, float positionProjectionSeconds = 2) {
        //Still won't be perfect but we try - equation accounts for 2 second by default into a future projection
        //This returns a Unity position value only and doesn't offer long/lat
        if (!Application.isPlaying) return Vector3.zero;
        Vector3 posPointInTime = aircraft.WorldPosition.Position;
        // 0.514444 converts knots to m/s. For example, 100 knots is 51.44 m/s, which over the
        // default 2 seconds is 102.9 m, then scaled into scene units. The direction uses the true
        // heading, not the magnetic one.
        float posPointSpeedMetersPerSecond = aircraft.AircraftData.AirSpeedKnots * 0.514444f;
        Vector3 dirPointInTime = ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);
        float positionProjectionMeters = posPointSpeedMetersPerSecond * positionProjectionSeconds * TransformUtilities.shrinkScale;
        return posPointInTime + positionProjectionMeters * dirPointInTime;
    }

    public static float ConvertFeetToUnityUnits(float feet, float extraDistanceMeters) {
        // For example, 1000 ft is 304.8 m. extraDistanceMeters is added in meters before the
        // single scaling step.
        float metersProduct = feet * 0.3048f;
        float meters = metersProduct + extraDistanceMeters;
        return meters * TransformUtilities.shrinkScale;
    }

    public static bool DistanceWithinFeet(float feet, Vector3 p1, Vector3 p2, float extraDistanceMeters = 0) {
        float maxDistance = PositionUtilities.ConvertFeetToUnityUnits(feet, extraDistanceMeters);
        // The comparison is inclusive, so a distance exactly equal to the limit counts as within.
        return Vector3.Distance(p1, p2) <= maxDistance;
    }

    public static bool DistanceWithinMeters(float meters, Vector3 p1, Vector3 p2) {
        float maxDistance = meters * TransformUtilities.shrinkScale;
        return Vector3.Distance(p1, p2) <= maxDistance;
    }


    #region Radar
    public static int CalculateMagneticDeclination(int trueHeading, int magneticHeading) {
        // Declination is magnetic minus true, wrapped into [-180, 180]. For example, true 10 and
        // magnetic 350 give 340, then -20, and AdjustHeadingWithDeclination(10, -20) returns 350.
        int magneticDeclination = trueHeading - magneticHeading;
        magneticDeclination *= -1; //Invert
        if (magneticDeclination > 180) magneticDeclination -= 360;
        else if (magneticDeclination < -180) magneticDeclination += 360;
        return magneticDeclination;
    }

    //Returns magnetic heading
    public static float AdjustHeadingWithDeclination(float trueHeading, float declination) {
        return NormalizeAngleTo360(trueHeading + declination);
    }

    public static Vector3 ReturnPositionFromBearingAndDistance(Vector3 startPosition, float distance, float bearing) {
        //Convert degrees to radians
        float radians = 0.0174532925f * bearing;
        // Sine drives X and cosine drives Z, matching the clockwise-from-+Z convention of the
        // Euler-based helpers. Distance is in scene units, and Y is kept from the start position.
        float x = distance * Mathf.Sin(radians);
        float z = distance * Mathf.Cos(radians);
        Vector3 endPoint = new Vector3(startPosition.x + x, startPosition.y, startPosition.z + z);
        return endPoint;
    }
    #endregion

    #region Math helpers
    private static float NormalizeAngleTo360(float angle) {
        // For example, -10 stays -10 here and is lifted to 350 below, while 720 becomes 0.
        angle %= 360;
        if (angle < 0) angle += 360;
        return angle;
    }
    #endregion

    public static double GetReverseBearing(double bearing)
    {
        // For inputs in [0, 360) the result stays in range, so 270 gives 90. A bearing below -180
        // still comes back negative.
        return (bearing + 180) % 360;
    }
}
