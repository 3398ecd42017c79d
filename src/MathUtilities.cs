/*
 * Geometry and time helpers. They convert degrees to radians, test whether two 2D segments cross
 * or come within a distance threshold, and reduce a seconds count to seconds within the day.
 */
using System;
using UnityEngine;

public static class MathUtilities
{
    /// <summary>
    /// Example: 180 degrees gives π.
    /// </summary>
    public static double ConvertDegToRad(double deg)
    {
        return deg * (Math.PI / 180);
    }

    /// <summary>
    /// Solves for the parameters along each segment using 2D cross products; both must lie in [0,
    /// 1]. Example: (0,0)-(2,2) against (0,2)-(2,0) gives a denominator of -8 and s = t = 0.5, so
    /// they meet at (1,1). Parallel or collinear segments always return false.
    /// </summary>
    public static bool ReturnLinesIntersect(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4)
    {
        Vector2 s1 = p2 - p1;
        Vector2 s2 = p4 - p3;

        float denominator = (s1.x * s2.y - s1.y * s2.x);

        if (Mathf.Approximately(denominator, 0))
        {
            return false; // Lines are parallel, so they can't intersect
        }

        float s = ((p3.x - p1.x) * s2.y - (p3.y - p1.y) * s2.x) / denominator;
        float t = ((p3.x - p1.x) * s1.y - (p3.y - p1.y) * s1.x) / denominator;

        return (s >= 0 && s <= 1 && t >= 0 && t <= 1);
    }

    /// <summary>
    /// Same crossing test, then a fallback that accepts segments whose closest approach is within
    /// the threshold. The threshold is first scaled by shrinkScale so it matches the input
    /// coordinates.
    /// </summary>
    public static bool ReturnLinesIntersectOrClose(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, float thresholdInputMeters)
    {
        Vector2 s1 = p2 - p1;
        Vector2 s2 = p4 - p3;

        float thresholdMeters = thresholdInputMeters * TransformUtilities.shrinkScale;

        // Check for intersection
        float denominator = (s1.x * s2.y - s1.y * s2.x);

        if (!Mathf.Approximately(denominator, 0))
        {
            float s = ((p3.x - p1.x) * s2.y - (p3.y - p1.y) * s2.x) / denominator;
            float t = ((p3.x - p1.x) * s1.y - (p3.y - p1.y) * s1.x) / denominator;

            if (s >= 0 && s <= 1 && t >= 0 && t <= 1)
            {
                return true; // Lines intersect
            }
        }

        // If lines don't intersect directly, check their closeness using distance thresholds
        // Calculate the shortest distance between the two lines
        float shortestDistance = Mathf.Min(
            DistancePointToLineSegment(p1, p3, p4),
            DistancePointToLineSegment(p2, p3, p4),
            DistancePointToLineSegment(p3, p1, p2),
            DistancePointToLineSegment(p4, p1, p2)
        );

        return shortestDistance <= thresholdMeters;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps to its ends. Example: point (1,1) and segment
    /// (0,0)-(2,0) give s = 0.5, projection (1,0) and distance 1.
    /// </summary>
    private static float DistancePointToLineSegment(Vector2 point, Vector2 lineStart, Vector2 lineEnd)
    {
        Vector2 lineDir = lineEnd - lineStart;
        float lineLengthSquared = lineDir.sqrMagnitude;

        if (Mathf.Approximately(lineLengthSquared, 0))
        {
            return Vector2.Distance(point, lineStart); // The line segment is just a point
        }

        float s = Mathf.Clamp01(Vector2.Dot(point - lineStart, lineDir) / lineLengthSquared);
        Vector2 projection = lineStart + s * lineDir;

        return Vector2.Distance(point, projection);
    }

    /// <summary>
    /// Adds the seconds to the start of DateTime's first day and keeps only the time of day, which
    /// is total seconds modulo 86400 with the fraction dropped. Example: 90000 gives 3600.
    /// </summary>
    public static int GetCurrentDaySeconds(double totalSeconds)
    {
        DateTime fromEpoch = new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        DateTime finalTime = fromEpoch.AddSeconds(totalSeconds);
        return (int)finalTime.TimeOfDay.TotalSeconds;
    }
}
