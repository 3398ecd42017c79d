/*
 * Toggle button for one transmission log filter. On start it restores its state from player prefs,
 * defaulting to on. Each click flips the state, saves it as 1 or 0 under a key chosen by the
 * filter type and writes it to the shared bool value. The button dims to 0.35 alpha when off.
 */
using UnityEngine;

namespace UI
{
    public class TransmissionLogFilterButton : MonoBehaviour
    {
        private enum FilterType { Pilot, Traffic }

        [SerializeField] private FilterType filterType = FilterType.Pilot;
        [SerializeField] private CanvasGroup canvasGroup;
        [Space] [SerializeField] private BoolValue filterSetting = null;

        private bool _isOn; // defaults to false unless we write it in Start

        private string prefKey => filterType == FilterType.Pilot ? "transmissionLogFilterPilot"
                                                                  : "transmissionLogFilterTraffic";

        private const float activeAlpha = 1f;
        private const float inactiveAlpha = 0.35f;

        private bool isOn
        {
            get => _isOn;
            set
            {
                _isOn = value;
                canvasGroup.alpha = _isOn ? activeAlpha : inactiveAlpha;
                filterSetting.SetValue(value);
            }
        }

        // Hook this up to the PointerClick event in the Inspector
        public void OnClick()
        {
            isOn = !isOn;                      // flips the state + visual state
            PlayerPrefs.SetInt(prefKey, isOn ? 1 : 0);   // persists to prefs
            filterSetting.SetValue(isOn);
        }

        // Start is called before the first frame update
        void Start()
        {
            // A missing key reads as 1, so logs start visible. The setter also writes the value
            // out, so listeners match the saved setting from start.
            isOn = PlayerPrefs.GetInt(prefKey, 1) == 1;
        }
    }

}
