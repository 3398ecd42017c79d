// Stand-in for Unity's Splines package: values keyed along a spline (SplineData) and interpolators.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Splines
{
    public interface IInterpolator<T>
    {
        T Interpolate(T from, T to, float t);
    }

    public struct DataPoint<TDataType>
    {
        public float Index { get; set; }
        public TDataType Value { get; set; }
        public DataPoint(float index, TDataType value) { Index = index; Value = value; }
    }

    // Data points kept sorted by Index, read in PathIndexUnit (Knot by default).
    public class SplineData<T> : IEnumerable<DataPoint<T>>
    {
        readonly List<DataPoint<T>> points = new List<DataPoint<T>>();

        public PathIndexUnit PathIndexUnit { get; set; } = PathIndexUnit.Knot;
        public T DefaultValue { get; set; }
        public int Count => points.Count;
        public DataPoint<T> this[int index] => points[index];

        public int Add(float t, T data) => Add(new DataPoint<T>(t, data));
        public int Add(DataPoint<T> dataPoint)
        {
            int i = points.Count;
            while (i > 0 && points[i - 1].Index > dataPoint.Index) i--;
            points.Insert(i, dataPoint);
            return i;
        }

        // Converts t to this data's unit, then interpolates between the surrounding points; outside
        // the points the first or last value holds. No points gives DefaultValue.
        public T Evaluate<TSpline, TInterpolator>(TSpline spline, float t, PathIndexUnit indexUnit, TInterpolator interpolator)
            where TSpline : ISpline where TInterpolator : IInterpolator<T>
        {
            if (points.Count == 0) return DefaultValue;
            float i = SplineUtility.ConvertIndexUnit(spline, t, indexUnit, PathIndexUnit);
            if (i <= points[0].Index) return points[0].Value;
            var last = points[points.Count - 1];
            if (i >= last.Index) return last.Value;
            int hi = 1;
            while (points[hi].Index < i) hi++;
            var a = points[hi - 1];
            var b = points[hi];
            float span = b.Index - a.Index;
            return interpolator.Interpolate(a.Value, b.Value, span > 0 ? (i - a.Index) / span : 0f);
        }

        public IEnumerator<DataPoint<T>> GetEnumerator() => points.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.Splines.Interpolators
{
    public struct LerpFloat : IInterpolator<float>
    {
        public float Interpolate(float a, float b, float t) => a + (b - a) * t;
    }
}
