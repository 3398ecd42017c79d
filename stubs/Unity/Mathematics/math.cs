// Stand-in for Unity.Mathematics (Unity's maths package): the math functions used here.
#pragma warning disable CS8981 // lower-case type names are the package's own
using System;

namespace Unity.Mathematics
{
    public static class math
    {
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float abs(float x) => MathF.Abs(x);
        public static float floor(float x) => MathF.Floor(x);
        public static float min(float a, float b) => a < b ? a : b;
        public static float max(float a, float b) => a > b ? a : b;
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float lerp(float a, float b, float t) => a + (b - a) * t;
        public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;

        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float lengthsq(float3 v) => dot(v, v);
        public static float length(float3 v) => MathF.Sqrt(dot(v, v));
        public static float distance(float3 a, float3 b) => length(b - a);
        public static float distancesq(float3 a, float3 b) => lengthsq(b - a);
        // Like Unity: a zero vector gives NaN components.
        public static float3 normalize(float3 v) => v * (1f / MathF.Sqrt(dot(v, v)));
        public static float3 normalizesafe(float3 v, float3 defaultvalue = default)
        {
            float l2 = dot(v, v);
            return l2 > 1.17549435e-38f ? v * (1f / MathF.Sqrt(l2)) : defaultvalue;
        }

        public static float3 up() => new float3(0, 1, 0);
        public static float3 forward() => new float3(0, 0, 1);

        // Rotates v by the (unit) quaternion q.
        public static float3 rotate(quaternion q, float3 v)
        {
            float3 u = new float3(q.value.x, q.value.y, q.value.z);
            float3 t = 2f * cross(u, v);
            return v + q.value.w * t + cross(u, t);
        }
    }
}
