// Stand-in for Unity: LineRenderer, holding its points, widths and colours.
namespace UnityEngine
{
    /// <summary>
    /// Keeps its points in an array that positionCount resizes while keeping the leading points,
    /// and keeps its width as a copied curve; the two colours are plain stored values.
    /// </summary>
    public class LineRenderer : Renderer
    {
        Vector3[] positions = { new Vector3(0, 0, 0), new Vector3(0, 0, 1) };
        AnimationCurve width = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));

        public int positionCount
        {
            get => positions.Length;
            set { var p = new Vector3[System.Math.Max(0, value)]; System.Array.Copy(positions, p, System.Math.Min(p.Length, positions.Length)); positions = p; }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            positions[index] = position;
        }

        public Vector3 GetPosition(int index) => positions[index];

        // Sets as many points as both positionCount and the array allow.
        public void SetPositions(Vector3[] newPositions) =>
            System.Array.Copy(newPositions, positions, System.Math.Min(newPositions.Length, positions.Length));

        public AnimationCurve widthCurve
        {
            get => new AnimationCurve(width.keys);
            set => width = new AnimationCurve(value.keys);
        }

        // startWidth and endWidth are the curve's first and last key.
        public float startWidth { get => width.length > 0 ? width[0].value : 0f; set => SetEnd(value, true); }
        public float endWidth { get => width.length > 0 ? width[width.length - 1].value : 0f; set => SetEnd(value, false); }

        void SetEnd(float value, bool first)
        {
            var keys = width.keys;
            if (keys.Length < 2) keys = new[] { new Keyframe(0f, startWidth), new Keyframe(1f, endWidth) };
            keys[first ? 0 : keys.Length - 1].value = value;
            width = new AnimationCurve(keys);
        }

        public Color startColor { get; set; } = new Color(1, 1, 1, 1);
        public Color endColor { get; set; } = new Color(1, 1, 1, 1);
    }
}
