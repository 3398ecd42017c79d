// Stand-in for Unity's Splines package: evaluation along a spline (t normalized by length) and on one curve.
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public static class CurveUtility
    {
        public static float3 EvaluatePosition(BezierCurve c, float t)
        {
            t = math.clamp(t, 0f, 1f);
            float u = 1f - t;
            return c.P0 * (u * u * u) + c.P1 * (3f * u * u * t) + c.P2 * (3f * u * t * t) + c.P3 * (t * t * t);
        }

        // First derivative with respect to the curve parameter.
        public static float3 EvaluateTangent(BezierCurve c, float t)
        {
            t = math.clamp(t, 0f, 1f);
            float u = 1f - t;
            return (c.P1 - c.P0) * (3f * u * u) + (c.P2 - c.P1) * (6f * u * t) + (c.P3 - c.P2) * (3f * t * t);
        }

        public static float3 EvaluateAcceleration(BezierCurve c, float t)
        {
            t = math.clamp(t, 0f, 1f);
            return (c.P2 - 2f * c.P1 + c.P0) * (6f * (1f - t)) + (c.P3 - 2f * c.P2 + c.P1) * (6f * t);
        }

        public static float CalculateLength(BezierCurve c, int resolution = 30)
        {
            float len = 0;
            float3 prev = c.P0;
            for (int i = 1; i <= resolution; i++)
            {
                float3 p = EvaluatePosition(c, (float)i / resolution);
                len += math.distance(prev, p);
                prev = p;
            }
            return len;
        }
    }

    public static class SplineUtility
    {
        public const float DefaultTension = 1f / 3f;
        public const int PickResolutionDefault = 4;

        static int CurveCount<T>(T s) where T : ISpline => s.Count < 2 ? 0 : (s.Closed ? s.Count : s.Count - 1);

        // Maps a normalized spline t to a curve index and that curve's own parameter, by arc length.
        public static int SplineToCurveT<T>(this T spline, float splineT, out float curveT) where T : ISpline
        {
            curveT = 0f;
            int n = CurveCount(spline);
            if (n == 0) return 0;
            splineT = spline.Closed && (splineT < 0f || splineT > 1f) ? splineT - math.floor(splineT) : math.clamp(splineT, 0f, 1f);
            float d = splineT * spline.GetLength();
            for (int i = 0; i < n; i++)
            {
                float len = spline.GetCurveLength(i);
                if (d <= len || i == n - 1)
                {
                    curveT = len > 0 ? spline.GetCurveInterpolation(i, d) : splineT >= 1f ? 1f : 0f;
                    return i;
                }
                d -= len;
            }
            return 0;
        }

        public static bool Evaluate<T>(this T spline, float t, out float3 position, out float3 tangent, out float3 upVector) where T : ISpline
        {
            position = tangent = upVector = float3.zero;
            if (spline == null || spline.Count == 0) return false;
            if (spline.Count == 1)
            {
                position = spline[0].Position;
                upVector = math.rotate(spline[0].Rotation, math.up());
                return true;
            }
            int i = SplineToCurveT(spline, t, out float ct);
            var curve = spline.GetCurve(i);
            position = CurveUtility.EvaluatePosition(curve, ct);
            tangent = TangentAt(curve, ct);
            upVector = spline.GetCurveUpVector(i, ct);
            return true;
        }

        public static float3 EvaluatePosition<T>(this T spline, float t) where T : ISpline
        {
            // An empty spline gives float3.zero in this stub, unlike Unity, which returns
            // float.PositiveInfinity for a spline with no knots.
            if (spline.Count == 0) return float3.zero;
            if (spline.Count == 1) return spline[0].Position;
            int i = SplineToCurveT(spline, t, out float ct);
            return CurveUtility.EvaluatePosition(spline.GetCurve(i), ct);
        }

        public static float3 EvaluateTangent<T>(this T spline, float t) where T : ISpline
        {
            if (spline.Count < 2) return float3.zero;
            int i = SplineToCurveT(spline, t, out float ct);
            return TangentAt(spline.GetCurve(i), ct);
        }

        // Curvature |v x a| / |v|^3 at t; 0 where the curve has no direction.
        public static float EvaluateCurvature<T>(this T spline, float t) where T : ISpline
        {
            if (spline.Count < 2) return 0f;
            int i = SplineToCurveT(spline, t, out float ct);
            var curve = spline.GetCurve(i);
            float3 v = CurveUtility.EvaluateTangent(curve, ct);
            float vl = math.length(v);
            if (vl < 1e-6f) return 0f;
            return math.length(math.cross(v, CurveUtility.EvaluateAcceleration(curve, ct))) / (vl * vl * vl);
        }

        // At a knot whose tangent is zero (Linear) the derivative vanishes; the direction is then
        // read just inside the curve.
        static float3 TangentAt(BezierCurve curve, float t)
        {
            float3 v = CurveUtility.EvaluateTangent(curve, t);
            if (math.lengthsq(v) < 1e-12f) v = CurveUtility.EvaluateTangent(curve, t < 0.5f ? t + 1e-3f : t - 1e-3f);
            return v;
        }

        public static float ConvertIndexUnit<T>(T spline, float t, PathIndexUnit fromUnit, PathIndexUnit targetUnit) where T : ISpline
        {
            if (fromUnit == targetUnit) return t;
            float length = spline.GetLength();
            float n = fromUnit == PathIndexUnit.Normalized ? t
                : fromUnit == PathIndexUnit.Distance ? (length > 0 ? t / length : 0f)
                : KnotToNormalized(spline, t, length);
            if (targetUnit == PathIndexUnit.Normalized) return n;
            if (targetUnit == PathIndexUnit.Distance) return n * length;
            if (CurveCount(spline) == 0) return 0f;
            int i = SplineToCurveT(spline, n, out float ct);
            return i + ct;
        }

        // Knot index + fraction (the curve's parameter) to normalized t.
        static float KnotToNormalized<T>(T spline, float t, float length) where T : ISpline
        {
            int n = CurveCount(spline);
            if (n == 0 || length <= 0) return 0f;
            if (t <= 0) return 0f;
            if (t >= n) return 1f;
            int i = (int)math.floor(t);
            float frac = t - i, d = 0;
            for (int c = 0; c < i; c++) d += spline.GetCurveLength(c);
            // Invert the curve's distance-to-parameter map by bisection.
            float lo = 0, hi = spline.GetCurveLength(i);
            for (int k = 0; k < 40 && hi - lo > 1e-6f * (1 + hi); k++)
            {
                float mid = (lo + hi) * 0.5f;
                if (spline.GetCurveInterpolation(i, mid) < frac) lo = mid; else hi = mid;
            }
            return (d + (lo + hi) * 0.5f) / length;
        }

        // Samples the spline as line segments (more for longer splines and higher resolution), then
        // narrows in around the best segment `iterations` times. Returns the distance to the point.
        public static float GetNearestPoint<T>(this T spline, float3 point, out float3 nearest, out float t,
            int resolution = PickResolutionDefault, int iterations = 2) where T : ISpline
        {
            nearest = float3.zero;
            t = 0f;
            if (spline.Count == 0) return float.PositiveInfinity;
            int segments = (int)math.clamp(math.sqrt(spline.GetLength()) * resolution, 4, 4096);
            float lo = 0f, hi = 1f;
            for (int it = 0; it <= iterations; it++)
            {
                float step = (hi - lo) / segments, best = float.MaxValue, bestT = t;
                float3 a = EvaluatePosition(spline, lo);
                for (int s = 1; s <= segments; s++)
                {
                    float tb = lo + step * s;
                    float3 b = EvaluatePosition(spline, tb), ab = b - a;
                    float l2 = math.lengthsq(ab);
                    float u = l2 > 0 ? math.clamp(math.dot(point - a, ab) / l2, 0f, 1f) : 0f;
                    float d = math.distancesq(point, a + ab * u);
                    if (d < best) { best = d; bestT = tb - step + step * u; }
                    a = b;
                }
                t = bestT;
                lo = math.max(0f, t - step);
                hi = math.min(1f, t + step);
            }
            nearest = EvaluatePosition(spline, t);
            return math.distance(point, nearest);
        }
    }
}
