// Stand-in for Unity.Mathematics (Unity's maths package): float3, float4 and quaternion.
#pragma warning disable CS8981 // lower-case type names are the package's own
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static readonly float3 zero = default;

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float s) => new float3(a.x * s, a.y * s, a.z * s);
        public static float3 operator *(float s, float3 a) => new float3(a.x * s, a.y * s, a.z * s);
        public static float3 operator /(float3 a, float s) => new float3(a.x / s, a.y / s, a.z / s);

        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);
        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);

        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    public struct float4
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }

    public struct quaternion
    {
        public float4 value;
        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public quaternion(float4 value) { this.value = value; }
        public static readonly quaternion identity = new quaternion(0, 0, 0, 1);

        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);
        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);

        // View rotation whose local +z is forward and local +y lies in the plane of forward and up.
        // Inputs are normalized here; a forward parallel to up falls back to another up axis.
        public static quaternion LookRotation(float3 forward, float3 up)
        {
            // Unity.Mathematics does neither: it uses forward and up as given and assumes they are
            // unit length and not parallel, so for other inputs it returns a skewed or NaN
            // rotation where this stub still returns a valid one.
            float3 f = math.normalize(forward);
            float3 r = math.cross(up, f);
            if (math.lengthsq(r) < 1e-12f) r = math.cross(math.abs(f.y) < 0.9f ? new float3(0, 1, 0) : new float3(1, 0, 0), f);
            r = math.normalize(r);
            float3 u = math.cross(f, r);
            return FromAxes(r, u, f);
        }

        // Rotation matrix with columns c0, c1, c2 (orthonormal) to quaternion.
        static quaternion FromAxes(float3 c0, float3 c1, float3 c2)
        {
            float tr = c0.x + c1.y + c2.z;
            if (tr > 0)
            {
                float s = MathF.Sqrt(tr + 1f) * 2f;
                return new quaternion((c1.z - c2.y) / s, (c2.x - c0.z) / s, (c0.y - c1.x) / s, 0.25f * s);
            }
            if (c0.x > c1.y && c0.x > c2.z)
            {
                float s = MathF.Sqrt(1f + c0.x - c1.y - c2.z) * 2f;
                return new quaternion(0.25f * s, (c1.x + c0.y) / s, (c2.x + c0.z) / s, (c1.z - c2.y) / s);
            }
            if (c1.y > c2.z)
            {
                float s = MathF.Sqrt(1f + c1.y - c0.x - c2.z) * 2f;
                return new quaternion((c1.x + c0.y) / s, 0.25f * s, (c2.y + c1.z) / s, (c2.x - c0.z) / s);
            }
            float s2 = MathF.Sqrt(1f + c2.z - c0.x - c1.y) * 2f;
            return new quaternion((c2.x + c0.z) / s2, (c2.y + c1.z) / s2, 0.25f * s2, (c0.y - c1.x) / s2);
        }

        public override string ToString() => $"quaternion({value.x}f, {value.y}f, {value.z}f, {value.w}f)";
    }
}
