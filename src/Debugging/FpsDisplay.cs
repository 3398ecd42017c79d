/*
 * Shows a smoothed frames per second readout, whose visibility follows a shared bool setting. The
 * object starts hidden unless the setting changed before Start ran.
 */
using TMPro;
using UnityEngine;

namespace Debugging
{
    public class FpsDisplay : MonoBehaviour
    {
        [SerializeField]
        private GameObject fpsObject;
        [SerializeField]
        private TextMeshProUGUI fpsText;
        [SerializeField]
        private BoolValue showFpsSetting;

        private float deltaTime;
        /// <summary>
        /// Set by any setting change so Start does not hide an object the user has already shown.
        /// </summary>
        private bool overrideDefaultVisibility;

        private void SetVisibility(bool state) {
            overrideDefaultVisibility = true;
            fpsObject.SetActive(state);
        }

        private void Update() {
            // Moving average with a 0.1 factor; for example 0.02 s and a 0.03 s frame give 0.021
            // s, shown as "48 FPS" since the format rounds to whole numbers.
            deltaTime += (Time.deltaTime - deltaTime) * 0.1f;
            float fps = 1.0f / deltaTime;
            fpsText.text = string.Format("{0:0.} FPS", fps);
        }

        void Start() {
            if (overrideDefaultVisibility) { return; }
            fpsObject.SetActive(false);
        }

        private void OnEnable() {
            showFpsSetting.OnValueChanged += SetVisibility;
        }

        private void OnDisable() {
            showFpsSetting.OnValueChanged -= SetVisibility;
        }
    }
}
