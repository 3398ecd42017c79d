/*
 * Editor gizmo helpers. They draw a waypoint sphere, optionally a line dropped to ground level
 * with a ring there, flat circles as polylines, and a scaled-down altitude for drawing.
 */
using UnityEngine;

public static class GizmoUtilities
{
    private const float DefaultCircleRadius = 15.0f;
    private const int DefaultCircleSegments = 15;

    public static void DrawWaypointNode(Vector3 nodePos, float nodeSize, bool drawHeightLine)
    {
        Gizmos.DrawSphere(nodePos, nodeSize);

        if (!drawHeightLine)
            return;

        DrawCircleGizmosWithAltitude(nodePos, DefaultCircleRadius, DefaultCircleSegments);
    }

    public static void DrawCircleGizmosWithAltitude(Vector3 position, float radius = DefaultCircleRadius, int segments = DefaultCircleSegments)
    {
        // Projects the point to y = 0, so the line shows height above ground level and the circle
        // marks the ground footprint.
        Vector3 alt = new Vector3(position.x, 0, position.z);
        Gizmos.DrawLine(position, alt);
        DrawCircleGizmos(alt, radius, segments);
    }

    /// <summary>
    /// Draws the circle in the XZ plane as segments chords. With 15 segments each step is 24
    /// degrees, and the last point at 2π lands back on the start, which closes the loop.
    /// </summary>
    public static void DrawCircleGizmos(Vector3 position, float radius = DefaultCircleRadius, int segments = DefaultCircleSegments)
    {
        float angle = 0.0f;
        Vector3 lastPoint = position + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);

        for (int i = 1; i <= segments; i++)
        {
            angle = (float)i / segments * 2 * Mathf.PI;
            Vector3 nextPoint = position + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
            Gizmos.DrawLine(lastPoint, nextPoint);
            lastPoint = nextPoint;
        }
    }

    // used for making world space visuals smaller when actual world scale should be larger
    public static Vector3 ReturnGizmoDrawPosition(Vector3 pos, float altitudeFeet)
    {
        Vector3 drawPos = pos;
        // Feet are converted to meters and then scaled to a tenth; for example, a value that
        // converts to 3048 m is drawn at y = 304.8.
        drawPos.y = (float)TransformUtilities.FeetToMeters(altitudeFeet) * 0.1f;

        return drawPos;
    }
}
