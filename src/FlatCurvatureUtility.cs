/*
 * Finds the centre of curvature of a Unity spline at a normalized position, with Y removed from
 * the derivatives so that only horizontal turning counts. The public method maps the spline-wide t
 * to one cubic Bezier segment and a local t on it. It evaluates that segment's first and second
 * derivatives with Y zeroed and computes curvature from them. It then offsets the curve point by
 * the radius along the in-plane normal. An empty spline or zero curvature returns float3.zero.
 */
using UnityEngine;
using UnityEngine.Splines;
using Unity.Mathematics;

public static class FlatCurvatureUtility
{
    private static float3 EvaluateAcceleration(BezierCurve curve, float t)
    {
        t = math.clamp(t, 0f, 1f);
        float3 second = curve.P0 * (-6f*t + 6f) + curve.P1 * (18f*t - 12f) + curve.P2 * (-18f*t + 6f) + curve.P3 * (6f*t);

        second.y = 0; // flatten Y
        return second;
    }

    private static float3 EvaluateTangent(BezierCurve curve, float t)
    {
        t = math.clamp(t, 0f, 1f);
        float temp = t * t;

        float3 tangent = curve.P0 * (-3f*temp + 6f*t - 3f) + curve.P1 * (9f*temp - 12f*t + 3f) + curve.P2 * (-9f*temp + 6f*t) + curve.P3 * (3f*temp);
        tangent.y = 0; // flatten Y
        return tangent;
    }

    private static float EvaluateFlatCurvature(BezierCurve curve, float t)
    {
        t = math.clamp(t, 0f, 1f);
        float3 velocity = EvaluateTangent(curve, t);
        float3 acceleration = EvaluateAcceleration(curve, t);

        float v2 = math.lengthsq(velocity);
        float a2 = math.lengthsq(acceleration);
        float proj = math.dot(velocity, acceleration);

        // The expression |v|²|a|² − (v·a)² equals |v×a|², so this computes |v×a|/|v|³. For
        // example, a flat circle of radius 10 traced at unit speed gives |v| = 1, |a| = 0.1 and
        // v·a = 0, for a curvature of 0.1.
        return math.sqrt(v2 * a2 - proj*proj) / (v2 * math.length(velocity));
    }
    
    public static float3 EvaluateCurvatureCenter(Spline spline, float t)
    {
        if (spline.Count < 1)
        {
            return float3.zero;
        }
        
        var curveIndex = SplineUtility.SplineToCurveT(spline, t, out var curveT);
        var curve = spline.GetCurve(curveIndex);
        
        var flatCurvature = EvaluateFlatCurvature(curve, curveT);

        if (flatCurvature != 0)
        {
            var radius = 1 / flatCurvature;
            var center = CurveUtility.EvaluatePosition(curve, curveT);
            var tangent = EvaluateTangent(curve, curveT);

            // Compute binormal (perpendicular in XZ plane)
            var binormal = math.normalize(math.cross(EvaluateAcceleration(curve, curveT), tangent));

            // Compute normal pointing from center to arc point
            var normal = math.normalize(math.cross(tangent, binormal));

            // Position center accordingly
            return center + radius * normal;
        }
        else
        {
            return float3.zero;
        }
    }
}
