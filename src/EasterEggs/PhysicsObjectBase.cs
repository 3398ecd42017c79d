/*
 * Base for UI objects that can be grabbed and thrown with the pointer. A press zeroes the
 * Rigidbody2D's motion and makes it kinematic. Update then pins the object to the mouse each frame
 * and records that position. Release makes the body dynamic again and launches it by how far the
 * mouse moved since that last recorded position. Objects that fall below a local y of -4000
 * destroy themselves.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EasterEggs
{
    public abstract class PhysicsObjectBase : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        [SerializeField] protected RectTransform rect;
        [SerializeField] protected Rigidbody2D rb;

        protected bool isHeld;
        protected Vector2 lastPos;

        protected float startClickTime;

        protected const float throwForce = 30f;
        protected const float torqueForce = 200f;

        public void OnPointerDown(PointerEventData eventData)
        {
            isHeld = true;
            startClickTime = Time.time;

            // turn off physics
            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0f;
            rb.isKinematic = true;
            rb.useFullKinematicContacts = true;
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            isHeld = false;

            // restore physics
            rb.isKinematic = false;
            OnRelease();
        }

        protected virtual void OnRelease()
        {
            Vector2 currentPos = Input.mousePosition;
            // Example: a mouse 10 pixels right of lastPos gives an impulse of (300, 0) and a
            // torque of -2000, so rightward throws spin clockwise.
            Vector2 delta = currentPos - lastPos;
            float horizontalDelta = currentPos.x - lastPos.x;

            // launch
            rb.AddForce(delta * throwForce, ForceMode2D.Impulse);
            rb.AddTorque(-(horizontalDelta * torqueForce), ForceMode2D.Impulse);
        }

        protected virtual void Update()
        {
            // Checked before the held test, so even a held object is removed once it is below this
            // height.
            if (rect.transform.localPosition.y < -4000)
            {
                Destroy(gameObject);
                return;
            }

            if (!isHeld) return;

            // update pos
            transform.position = Input.mousePosition;
            lastPos = Input.mousePosition;
        }
    }
}
