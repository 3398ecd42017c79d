/*
 * Tests whether a 2D point lies inside a polygon by even-odd ray casting; Test logs three checks
 * against a square from -1 to 1.
 */
using UnityEngine;


public static class PointInPolygon
{
    public static void Test()
    {
        var obstacle = new Vector2[]
        {
            new Vector2(-1f,  1f),
            new Vector2( 1f,  1f),
            new Vector2( 1f, -1f),
            new Vector2(-1f, -1f)
        };

        Debug.Log($"Checking PointInPoly: {Check(Vector2.zero, obstacle)}, expected {true}");
        Debug.Log($"Checking PointInPoly: {Check(Vector2.left * 10f, obstacle)}, expected {false}");
        Debug.Log($"Checking PointInPoly: {Check(Vector2.right * 10f, obstacle)}, expected {false}");
    }

    /// <summary>
    /// Casts a ray toward +x and counts crossed edges, joining the last vertex back to the first;
    /// an odd count means inside. For the origin, only the edge at x = 1 is hit, giving 1.
    /// </summary>
    public static bool Check(Vector2 point, Vector2[] polygon)
    {
        var direction = Vector2.right;
        var crossCount = 0;

        for (var i = 0; i < polygon.Length; ++i)
        {
            var nextIndex = (i + 1) % polygon.Length;

            if (RaySegmentRayIntersection(polygon[i], polygon[nextIndex], point, direction))
            {
                ++crossCount;
            }
        }

        return crossCount % 2 != 0;
    }

    /// <summary>
    /// Solves a + tb·u = o + ta·d, with ta the distance along the ray and tb the fraction along the
    /// edge. Edges parallel to the ray are skipped, and because both edge ends count, a ray through
    /// a vertex hits both adjoining edges.
    /// </summary>
    private static bool RaySegmentRayIntersection(Vector2 a, Vector2 b, Vector2 o, Vector2 d)
    {
        var s = o - a;
        var u = b - a;
        var normal = new Vector2(-d.y, d.x);
        var u_normaldot = Vector2.Dot(u, normal);

        if (Mathf.Abs(u_normaldot) < Mathf.Epsilon)
        {
            return false;
        }

        var s_ucross = Vector3.Cross(new Vector3(s.x, 0, s.y), new Vector3(u.x, 0, u.y));
        var ta = s_ucross.y / u_normaldot;
        var tb = Vector2.Dot(s, normal) / u_normaldot;

        return ta >= 0f && tb >= 0f && tb <= 1f;
    }
}
