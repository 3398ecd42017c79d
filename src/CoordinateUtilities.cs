/*
 * Converts latitude/longitude lists to Cartesian points on a sphere and flattens them for 2D work.
 * Each point is scaled along its own direction until it meets the plane through the set's mean
 * point, perpendicular to that point's direction. It is then shifted so the mean point is the
 * origin and rotated so the plane's normal points up, which leaves x and z as the planar
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class CoordinateUtilities
{
    public static IEnumerable<Vector3> FromSphericalTo3D(IEnumerable<WorldCoordinate> coordinates, float radius = TransformUtilities.worldScale)
    {
        foreach (WorldCoordinate coor in coordinates)
        {
            yield return TransformUtilities.TransformSphericalToCart(coor, radius);
        }
    }

    public static IEnumerable<Vector3> ProjectOnPlane(IEnumerable<Vector3> coordinates)
    {

        // The input is enumerated twice by GetCenter and once more by the loop. A lazy source such
        // as FromSphericalTo3D is recomputed each time.
        Vector3 center = GetCenter(coordinates);
        Vector3 normCenter = center.normalized;
        Quaternion rotation = Quaternion.FromToRotation(normCenter, Vector3.up);

        foreach (Vector3 coor in coordinates)
        {
            float dot = Vector3.Dot(coor.normalized, normCenter);
            // Scaling the unit vector by |center|/dot puts it on the plane. For example, with
            // |center| = 10 and a point 60 degrees off, dot = 0.5 and the length is 20. Points
            // near 90 degrees off send dot toward zero and the length toward infinity.
            Vector3 vec = coor.normalized * (center / dot).magnitude - center;
            yield return rotation * vec;
        }
    }

    public static IEnumerable<Vector2> GetPlanar(IEnumerable<Vector3> coordinates)
    {
        var v3s = ProjectOnPlane(coordinates);
        foreach (var v3 in v3s)
        {
            yield return new Vector2(v3.x, v3.z);
        }
    }

    /// <summary>
    /// Applies the same projection to a single point, using the given center in place of a computed
    /// mean.
    /// </summary>
    public static Vector2 ProjectIn2D(Vector3 point, Vector3 center)
    {
        Vector3 v3 = ProjectIn3D(point, center, Quaternion.FromToRotation(center.normalized, Vector3.up));
        return new Vector2(v3.x, v3.z);
    }

    public static Vector3 GetCenter(IEnumerable<Vector3> coords)
    {
        Vector3 center = Vector3.zero;

        foreach (Vector3 coor in coords)
        {
            center += coor;
        }

        // An empty sequence divides by zero, which gives NaN components.
        return center / coords.Count();
    }

    /// <summary>
    /// The result is the largest distance from the center to any point, or 0 for an empty sequence.
    /// </summary>
    public static float GetRange(IEnumerable<Vector3> coords, Vector3 center)
    {
        float range = 0;
        foreach (Vector3 coor in coords)
        {
            range = Mathf.Max(range, Vector3.Distance(coor, center));
        }

        return range;
    }

    private static Vector3 ProjectIn3D(Vector3 coord, Vector3 center, Quaternion rotation)
    {
        float dot = Vector3.Dot(coord.normalized, center.normalized);
        Vector3 vec = coord.normalized * (center / dot).magnitude - center;
        return rotation * vec;
    }
}
