// Stand-in for Unity: Gradient with colour and alpha keys.
namespace UnityEngine
{
    /// <summary>
    /// Each channel is worked out on its own from sorted keys: red, green and blue come from the
    /// colour keys, and alpha comes only from the alpha keys.
    /// </summary>
    public enum GradientMode { Blend = 0, Fixed = 1 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // Keys are kept sorted by time. Blend interpolates linearly; Fixed holds each key's value from
    // the previous key's time up to its own.
    [System.Serializable]
    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(new Color(1, 1, 1, 1), 0), new GradientColorKey(new Color(1, 1, 1, 1), 1) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };

        public GradientMode mode { get; set; } = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])colors.Clone();
            set { colors = (GradientColorKey[])value.Clone(); System.Array.Sort(colors, (a, b) => a.time.CompareTo(b.time)); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])alphas.Clone();
            set { alphas = (GradientAlphaKey[])value.Clone(); System.Array.Sort(alphas, (a, b) => a.time.CompareTo(b.time)); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            float r = Channel(colors, time, k => k.color.r, k => k.time);
            float g = Channel(colors, time, k => k.color.g, k => k.time);
            float b = Channel(colors, time, k => k.color.b, k => k.time);
            float a = Channel(alphas, time, k => k.alpha, k => k.time);
            return new Color(r, g, b, a);
        }

        float Channel<K>(K[] keys, float t, System.Func<K, float> val, System.Func<K, float> at)
        {
            if (keys.Length == 0) return 1f;
            if (t <= at(keys[0])) return val(keys[0]);
            int n = keys.Length;
            if (t >= at(keys[n - 1])) return val(keys[n - 1]);
            int i = 1;
            while (at(keys[i]) < t) i++;
            if (mode == GradientMode.Fixed) return val(keys[i]);
            float t0 = at(keys[i - 1]), t1 = at(keys[i]);
            float f = t1 > t0 ? (t - t0) / (t1 - t0) : 1f;
            return val(keys[i - 1]) + (val(keys[i]) - val(keys[i - 1])) * f;
        }
    }
}
