/*
 * Integer rounding helpers for multiples of five up to a thousand, plus small Vector3 and Color
 * helpers that test for NaN or copy a value with chosen components replaced.
 */
using UnityEngine;

public static class ExtensionMethods
{
    /// <summary>
    /// Mathf.Round sends halves to the even integer. For example, 12 gives 2.4, then 2, then 10,
    /// and 25 gives 2.5, then 2, then 10.
    /// </summary>
    public static int RoundToNearestFive(this int i)
    {
        return (int)Mathf.Round(i/5f) * 5;
    }
    public static int RoundToNearestTen(this int i)
    {
        return (int)Mathf.Round(i/10f) * 10;
    }
    public static int RoundUpToNearestTen(this int i)
    {
        return Mathf.CeilToInt(i / 10f) * 10;
    }
    public static int RoundToNearestHundred(this int i)
    {
        return (int)Mathf.Round(i / 100f) * 100;
    }
    public static int RoundToNearestFiveHundred(this int i)
    {
        return (int)Mathf.Round(i / 500f) * 500;
    }
    public static int RoundUpToNearestFiveHundred(this int i)
    {
        return Mathf.CeilToInt(i / 500f) * 500;
    }
    /// <summary>
    /// Uses the remainder instead of float rounding, and a remainder of exactly 500 rounds down:
    /// 1500 gives 1000, while 1501 gives 2000.
    /// </summary>
    public static int RoundToNearestThousand(this int x)
    {
        var r= x % 1000;
        return r <= 500 ? x - r : x + (1000 - r);
    }
    public static int RoundUpToNearestThousand(this int x)
    {
        var r = x % 1000;
        // Exact multiples are returned unchanged; for example, 2001 has remainder 1 and becomes
        // 3000.
        return r == 0 ? x : x + (1000 - r);
    }

    public static bool HasNaN(this Vector3 v)
    {
        return float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z);
    }

    /// <summary>
    /// Each component left null keeps the original vector's value.
    /// </summary>
    public static Vector3 ReturnWith(this Vector3 vector, float? x = null, float? y = null, float? z=null)
    {
        return new Vector3(x ?? vector.x, y ?? vector.y, z ?? vector.z);
    }

    public static Color ReturnWith(this Color color, float? r = null, float? g = null, float? b = null, float? a = null)
    {
        return new Color(r ?? color.r, g ?? color.g, b ?? color.b, a ?? color.a);
    }

}
