// Stand-in for Unity's Splines package: the component holding splines, evaluated in world space.
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public class SplineContainer : MonoBehaviour
    {
        List<Spline> splines = new List<Spline> { new Spline() };

        public Spline Spline
        {
            get => splines.Count > 0 ? splines[0] : null;
            set { if (splines.Count == 0) splines.Add(value); else splines[0] = value; }
        }

        public IReadOnlyList<Spline> Splines { get => splines; set => splines = new List<Spline>(value); }

        public Spline this[int index] => splines[index];

        public bool Evaluate(float t, out float3 position, out float3 tangent, out float3 upVector) =>
            Evaluate(0, t, out position, out tangent, out upVector);

        public bool Evaluate(int splineIndex, float t, out float3 position, out float3 tangent, out float3 upVector)
        {
            var spline = splineIndex < splines.Count ? splines[splineIndex] : null;
            if (spline == null || !spline.Evaluate(t, out position, out tangent, out upVector))
            {
                position = tangent = upVector = float3.zero;
                return false;
            }
            var tr = transform;
            position = tr.TransformPoint(position);
            tangent = tr.TransformVector(tangent);
            upVector = tr.TransformDirection(upVector);
            return true;
        }

        public float3 EvaluatePosition(float t) =>
            Spline == null ? float3.zero : (float3)transform.TransformPoint(Spline.EvaluatePosition(t));

        public float3 EvaluateTangent(float t) =>
            Spline == null ? float3.zero : (float3)transform.TransformVector(Spline.EvaluateTangent(t));

        // World-space length: the curves' control points are moved by the transform (exact for Bezier).
        public float CalculateLength()
        {
            var s = Spline;
            if (s == null || s.Count < 2) return 0f;
            var tr = transform;
            float len = 0;
            int n = s.Closed ? s.Count : s.Count - 1;
            for (int i = 0; i < n; i++)
            {
                var c = s.GetCurve(i);
                len += CurveUtility.CalculateLength(new BezierCurve(tr.TransformPoint(c.P0), tr.TransformPoint(c.P1),
                    tr.TransformPoint(c.P2), tr.TransformPoint(c.P3)));
            }
            return len;
        }
    }
}
