// Stand-in for Unity's Splines package: knots, curves and the Spline with its tangent modes.
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public enum TangentMode { AutoSmooth = 0, Linear = 1, Mirrored = 2, Continuous = 3, Broken = 4 }
    public enum BezierTangent { In = 0, Out = 1 }
    public enum PathIndexUnit { Distance = 0, Normalized = 1, Knot = 2 }

    // Tangents are in the knot's local space (turned by Rotation); TangentIn points back along the path.
    public struct BezierKnot
    {
        public float3 Position, TangentIn, TangentOut;
        public quaternion Rotation;
        public BezierKnot(float3 position) : this(position, float3.zero, float3.zero, quaternion.identity) { }
        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut) : this(position, tangentIn, tangentOut, quaternion.identity) { }
        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut, quaternion rotation)
        {
            Position = position; TangentIn = tangentIn; TangentOut = tangentOut; Rotation = rotation;
        }
        public override string ToString() => $"{{{Position}, {TangentIn}, {TangentOut}, {Rotation}}}";
    }

    public struct BezierCurve
    {
        public float3 P0, P1, P2, P3;
        public BezierCurve(float3 p0, float3 p1, float3 p2, float3 p3) { P0 = p0; P1 = p1; P2 = p2; P3 = p3; }
        public BezierCurve(BezierKnot a, BezierKnot b)
            : this(a.Position, a.Position + math.rotate(a.Rotation, a.TangentOut), b.Position + math.rotate(b.Rotation, b.TangentIn), b.Position) { }
    }

    public struct SplineRange : IEnumerable<int>
    {
        public int Start, Count;
        public SplineRange(int start, int count) { Start = start; Count = count; }
        public IEnumerator<int> GetEnumerator() { for (int i = 0; i < Count; i++) yield return Start + i; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface ISpline : IReadOnlyList<BezierKnot>
    {
        bool Closed { get; }
        float GetLength();
        BezierCurve GetCurve(int index);
        float GetCurveLength(int index);
        float3 GetCurveUpVector(int index, float t);
        float GetCurveInterpolation(int curveIndex, float curveDistance);
    }

    public class Spline : ISpline
    {
        const int LutSegments = 30;
        readonly List<BezierKnot> knots = new List<BezierKnot>();
        readonly List<TangentMode> modes = new List<TangentMode>();
        readonly List<float> tensions = new List<float>();
        readonly Dictionary<string, SplineData<float>> floatData = new Dictionary<string, SplineData<float>>();
        bool closed;
        float[][] lut; // per curve: arc length at LutSegments+1 evenly spaced curve parameters

        public int Count => knots.Count;
        public bool Closed { get => closed; set { closed = value; Changed(); } }

        public BezierKnot this[int index] { get => knots[index]; set => SetKnot(index, value); }

        // New knots keep the tangents they were given (Broken) until a mode is set.
        public IEnumerable<BezierKnot> Knots
        {
            get => knots.ToArray();
            set
            {
                Clear();
                foreach (var k in value) { knots.Add(k); modes.Add(TangentMode.Broken); tensions.Add(SplineUtility.DefaultTension); }
                Changed();
            }
        }

        public void Add(BezierKnot item) => Add(item, TangentMode.Broken);
        public void Add(BezierKnot item, TangentMode mode)
        {
            knots.Add(item); modes.Add(mode); tensions.Add(SplineUtility.DefaultTension);
            ApplyAround(knots.Count - 1, BezierTangent.Out);
        }

        public void Clear() { knots.Clear(); modes.Clear(); tensions.Clear(); Changed(); }

        public void SetKnot(int index, BezierKnot value, BezierTangent main = BezierTangent.Out)
        {
            knots[index] = value;
            ApplyAround(index, main);
        }

        public void SetTangentMode(TangentMode mode) => SetTangentMode(new SplineRange(0, Count), mode);
        public void SetTangentMode(SplineRange range, TangentMode mode, BezierTangent main = BezierTangent.Out)
        {
            foreach (int i in range) SetTangentMode(i, mode, main);
        }
        public void SetTangentMode(int index, TangentMode mode, BezierTangent main = BezierTangent.Out)
        {
            // Leaving Linear for a Bezier mode starts from the auto-smooth tangents (zero ones have no direction).
            if (modes[index] == TangentMode.Linear && mode >= TangentMode.Mirrored) knots[index] = AutoSmoothKnot(index);
            modes[index] = mode;
            Apply(index, main);
            Changed();
        }

        public void SetAutoSmoothTension(int index, float tension)
        {
            tensions[index] = tension;
            Apply(index, BezierTangent.Out);
            Changed();
        }
        public void SetAutoSmoothTension(SplineRange range, float tension)
        {
            foreach (int i in range) SetAutoSmoothTension(i, tension);
        }

        public SplineData<float> GetOrCreateFloatData(string key)
        {
            if (!floatData.TryGetValue(key, out var d)) floatData[key] = d = new SplineData<float>();
            return d;
        }
        public void SetFloatData(string key, SplineData<float> value) => floatData[key] = value;

        int CurveCount => knots.Count < 2 ? 0 : (closed ? knots.Count : knots.Count - 1);
        int Wrap(int i) => (i % knots.Count + knots.Count) % knots.Count;

        public BezierCurve GetCurve(int index) => new BezierCurve(knots[index], knots[Wrap(index + 1)]);

        public float GetLength()
        {
            float sum = 0;
            for (int i = 0; i < CurveCount; i++) sum += GetCurveLength(i);
            return sum;
        }

        public float GetCurveLength(int index) => Lut(index)[LutSegments];

        public float GetCurveInterpolation(int curveIndex, float curveDistance)
        {
            float[] l = Lut(curveIndex);
            if (l[LutSegments] <= 0f || curveDistance <= 0f) return 0f;
            if (curveDistance >= l[LutSegments]) return 1f;
            int lo = 0, hi = LutSegments;
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (l[mid] <= curveDistance) lo = mid; else hi = mid; }
            float span = l[hi] - l[lo];
            return (lo + (span > 0 ? (curveDistance - l[lo]) / span : 0f)) / LutSegments;
        }

        // Up vector blended from the two knots' up axes, kept square to the curve's direction.
        public float3 GetCurveUpVector(int index, float t)
        {
            float3 u0 = math.rotate(knots[index].Rotation, math.up());
            float3 u1 = math.rotate(knots[Wrap(index + 1)].Rotation, math.up());
            float3 up = math.normalizesafe(math.lerp(u0, u1, t), u0);
            float3 tan = math.normalizesafe(CurveUtility.EvaluateTangent(GetCurve(index), t));
            float3 ortho = up - tan * math.dot(up, tan);
            return math.normalizesafe(ortho, up);
        }

        float[] Lut(int index)
        {
            if (lut == null)
            {
                lut = new float[CurveCount][];
                for (int c = 0; c < lut.Length; c++)
                {
                    var curve = GetCurve(c);
                    var l = new float[LutSegments + 1];
                    float3 prev = curve.P0;
                    for (int s = 1; s <= LutSegments; s++)
                    {
                        float3 p = CurveUtility.EvaluatePosition(curve, (float)s / LutSegments);
                        l[s] = l[s - 1] + math.distance(prev, p);
                        prev = p;
                    }
                    lut[c] = l;
                }
            }
            return lut[index];
        }

        /// <summary>
        /// Here the only effect of a change is dropping the cached length table; unlike Unity's
        /// Spline, no change event is raised to listeners.
        /// </summary>
        void Changed() => lut = null;

        // Re-applies the mode of a changed knot and of its neighbours (auto-smooth depends on them).
        void ApplyAround(int index, BezierTangent main)
        {
            Apply(index, main);
            if (knots.Count > 1)
            {
                if (index > 0 || closed) Apply(Wrap(index - 1), BezierTangent.Out);
                if (index < knots.Count - 1 || closed) Apply(Wrap(index + 1), BezierTangent.Out);
            }
            Changed();
        }

        void Apply(int i, BezierTangent main)
        {
            var k = knots[i];
            switch (modes[i])
            {
                case TangentMode.AutoSmooth: k = AutoSmoothKnot(i); break;
                case TangentMode.Linear: k.TangentIn = k.TangentOut = float3.zero; break;
                case TangentMode.Mirrored:
                    if (main == BezierTangent.Out) k.TangentIn = -k.TangentOut; else k.TangentOut = -k.TangentIn;
                    break;
                case TangentMode.Continuous:
                    if (main == BezierTangent.Out)
                    {
                        if (math.lengthsq(k.TangentOut) > 0) k.TangentIn = -math.normalize(k.TangentOut) * math.length(k.TangentIn);
                    }
                    else if (math.lengthsq(k.TangentIn) > 0) k.TangentOut = -math.normalize(k.TangentIn) * math.length(k.TangentOut);
                    break;
            }
            knots[i] = k;
        }

        // Catmull-Rom style: direction from the previous to the next knot; each tangent's length is
        // 2/3 * tension of the distance to its neighbour (tension 0.5 gives uniform Catmull-Rom).
        // The knot is turned to face that direction, keeping its up axis where possible.
        BezierKnot AutoSmoothKnot(int i)
        {
            var k = knots[i];
            bool hasPrev = i > 0 || (closed && knots.Count > 1), hasNext = i < knots.Count - 1 || (closed && knots.Count > 1);
            float3 p = k.Position;
            float3 prev = hasPrev ? knots[Wrap(i - 1)].Position : p;
            float3 next = hasNext ? knots[Wrap(i + 1)].Position : p;
            float3 dir = math.normalizesafe(next - prev);
            if (math.lengthsq(dir) == 0f) { k.TangentIn = k.TangentOut = float3.zero; return k; }
            float scale = tensions[i] * 2f / 3f;
            float3 up = math.normalizesafe(math.rotate(k.Rotation, math.up()), math.up());
            k.Rotation = quaternion.LookRotation(dir, up);
            k.TangentOut = new float3(0, 0, math.distance(p, next) * scale);
            k.TangentIn = new float3(0, 0, -math.distance(p, prev) * scale);
            return k;
        }

        public IEnumerator<BezierKnot> GetEnumerator() => knots.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
