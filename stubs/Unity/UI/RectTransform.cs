// Stand-in for Unity: RectTransform and CanvasGroup (UnityEngine namespace, UI module).
namespace UnityEngine
{
    // A UI transform: a rectangle placed by anchors (fractions of the parent rectangle), pivot and size delta.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The rectangle in local space, relative to the pivot.
        public Rect rect
        {
            get
            {
                var p = parent is RectTransform pr ? pr.rect : new Rect(0f, 0f, 0f, 0f);
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        // The pivot's position relative to the anchor reference point in the parent rectangle.
        public Vector2 anchoredPosition
        {
            get { var l = localPosition; var a = AnchorReference(); return new Vector2(l.x - a.x, l.y - a.y); }
            set { var a = AnchorReference(); localPosition = new Vector3(value.x + a.x, value.y + a.y, localPosition.z); }
        }

        private Vector2 AnchorReference()
        {
            if (!(parent is RectTransform pr)) return Vector2.zero;
            var r = pr.rect;
            return new Vector2(r.x + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                               r.y + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
        }
    }

    // Fades and locks a UI subtree: Selectables under a group that is not interactable are not interactable.
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
