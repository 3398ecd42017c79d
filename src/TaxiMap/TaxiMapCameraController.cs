/*
 * Drives an orthographic map camera: zoom buttons move a size target between 10 and 100, a shared
 * click flag turns mouse drags into panning, and a centering event steers the camera back over the
 * origin. Update runs panning, zoom easing, background sizing and the centering check in that
 * order, and does nothing while the map-active flag is false. Movement eases with unscaled time,
 * so it continues at a time scale of zero.
 */
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TaxiMap
{
    public class TaxiMapCameraController : MonoBehaviour
    {
        [SerializeField]
        private Camera targetCamera;
        [SerializeField]
        private VoidEvent onZoomIn, onZoomOut, onCenterMap, onUncenterMap;
        [SerializeField]
        private BoolValue isTaxiMapActive, isTaxiMapClicked;
        [SerializeField]
        private FloatValue taxiMapZoomValueNormalized;
        [SerializeField]
        private TaxiMapRegistrationEvent onRegisterTaxiMap;

        [SerializeField]
        private GameObject backgroundQuad;
        /// <summary>
        /// The lower bound also serves as the fixed camera height, so every pan and centering
        /// target has y = 10.
        /// </summary>
        private const float cameraBoundsLower = 10, cameraBoundsUpper = 100;
        const float zoomSpeed = 5;
        const float zoomPerTick = 10;
        private float scrollDamperLower = 1.5f;
        private float scrollDamperUpper = 1;
        private float cameraZoom, cameraZoomTarget, zoomScalar;

        private bool wasCenteringCamera;
        private bool centeringCamera;
        private bool isScrolling;
        private float centerCameraSpeed = 5;

        private Vector3 cameraTargetPos;
        private Vector2 cursorPositionBeforeLock;

        private void OnZoomIn()
        {
            if (!isTaxiMapActive.Value)
                return;
            // A smaller orthographic size shows less of the map, so zooming in lowers the target,
            // floored at 10: a target of 15 becomes 10, not 5.
            cameraZoomTarget = Mathf.Max(cameraBoundsLower, cameraZoomTarget - zoomPerTick);
        }

        private void OnZoomOut()
        {
            if (!isTaxiMapActive.Value)
                return;
            cameraZoomTarget = Mathf.Min(cameraBoundsUpper, cameraZoomTarget + zoomPerTick);
        }


        private void MouseZooming()
        {
            cameraZoomTarget = Mathf.Min(cameraZoomTarget, cameraBoundsUpper);

            // At 60 fps each frame closes about 8% of the remaining gap, since 5 / 60 ≈ 0.083.
            cameraZoom = Mathf.Lerp(cameraZoom, cameraZoomTarget, Time.unscaledDeltaTime * zoomSpeed);
            targetCamera.orthographicSize = cameraZoom;

            // Size 55 gives (55 - 10) / 90 = 0.5. MouseScrolling runs before this in Update, so it
            // reads the value from the previous frame.
            zoomScalar = Mathf.InverseLerp(cameraBoundsLower, cameraBoundsUpper, cameraZoom);
            taxiMapZoomValueNormalized.SetValue(zoomScalar);
        }

        private void MouseScrolling()
        {
            bool isClicked = isTaxiMapClicked.Value;
            Vector2 mouseDelta = Mouse.current.delta.ReadValue();

            // A 30-pixel drag pans 20 units when fully zoomed in (divisor 1.5) and 30 units when
            // fully zoomed out (divisor 1).
            float scrollDamper = Mathf.Lerp(scrollDamperLower, scrollDamperUpper, zoomScalar);

            // The first clicked frame only starts the drag, locking and hiding the cursor and
            // cancelling any centering. Later clicked frames pan, and the first released frame
            // ends the drag.
            if (!isScrolling && isClicked)
            {
                if (wasCenteringCamera)
                {
                    wasCenteringCamera = false;
                    onUncenterMap.Invoke();
                }

                centeringCamera = false;
                isScrolling = true;
                cursorPositionBeforeLock = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
            else if (isScrolling && isClicked)
            {
                Vector3 moveDelta = mouseDelta / scrollDamper;
                moveDelta = new Vector3(moveDelta.x, 0, moveDelta.y);
                // The target is rebuilt from the current position each frame and moves opposite to
                // the mouse, with screen y mapped to world z.
                cameraTargetPos = -moveDelta + transform.position;
                cameraTargetPos = new Vector3(cameraTargetPos.x, cameraBoundsLower, cameraTargetPos.z);
            }
            else if (isScrolling && !isClicked)
            {
                isScrolling = false;
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.SetCursor(null, cursorPositionBeforeLock, CursorMode.Auto);
            }

            transform.position = Vector3.Lerp(transform.position, cameraTargetPos, Time.unscaledDeltaTime * centerCameraSpeed);
        }

        private void OnCenterMap()
        {
            // wasCenteringCamera stays set after the move finishes, so the next drag can fire
            // onUncenterMap.
            centeringCamera = true;
            wasCenteringCamera = true;
        }

        private void QuadScaling()
        {
            // Sizes the quad to cover the camera view: size 10 at a 16:9 aspect gives a quad of 20
            // by about 35.6.
            float vertSize = targetCamera.orthographicSize * 2.0f;
            float horzSize = vertSize * targetCamera.aspect;

            backgroundQuad.transform.localScale = new Vector3(horzSize, vertSize, 1f);
            backgroundQuad.transform.localPosition = new Vector3(0, 0, 20);
        }


        private void Update()
        {
            if (!isTaxiMapActive.Value)
                return;
            MouseScrolling();
            MouseZooming();
            QuadScaling();

            // Pins the target to (0, 10, 0) each frame until the camera is within 0.5 units of it.
            // MouseScrolling has already moved this frame, so the new target applies from the next
            // frame.
            if (centeringCamera)
            {
                Vector3 targetCenterPosition = new Vector3(0, cameraBoundsLower, 0);
                cameraTargetPos = targetCenterPosition;
                if (Vector3.Distance(transform.position, targetCenterPosition) < 0.5f)
                    centeringCamera = false;
            }
        }

        private void Start()
        {
            cameraZoom = cameraBoundsLower;
            cameraZoomTarget = cameraZoom;
            cameraTargetPos = new Vector3(0, cameraBoundsLower, 0);
            taxiMapZoomValueNormalized.SetValue(cameraZoom);
            onRegisterTaxiMap.Invoke(targetCamera);
        }

        private void OnEnable()
        {
            // Paired with OnDisable, so a disabled controller ignores the buttons and re-enabling
            // never adds duplicate handlers.
            onZoomIn.OnEvent += OnZoomIn;
            onZoomOut.OnEvent += OnZoomOut;
            onCenterMap.OnEvent += OnCenterMap;
        }

        private void OnDisable()
        {
            onZoomIn.OnEvent -= OnZoomIn;
            onZoomOut.OnEvent -= OnZoomOut;
            onCenterMap.OnEvent -= OnCenterMap;
        }
    }
}
