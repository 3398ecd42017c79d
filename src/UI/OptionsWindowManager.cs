/*
 * Keeps the options panel's controls, the saved PlayerPrefs keys and the shared setting assets in
 * step with each other. Start calls LoadSettings, which seeds defaults on the very first run and
 * then pushes each stored value into both its setting asset and its on-screen control.
 * SaveSettings, which OnClose also calls, runs the other way: it reads every control, writes the
 * PlayerPrefs key and updates the matching asset. While the panel is visible, Update animates a
 * bar and a label that show the session's remaining voice units. The nested VoiceQualityGroup
 * handles one voice quality dropdown, the setting asset behind it and its tooltip.
 */
using ControllerVoices;
using Michsky.MUIP;
using SpeechEngine;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class OptionsWindowManager : MonoBehaviour, IMainUIPanel
    {
        [SerializeField] private Gradient voiceTimeGradiant;
        [SerializeField] private Slider voiceVolumeSlider;
        [SerializeField] private SwitchManager performanceModeSwitch;
        [SerializeField] private SwitchManager radioDegradationSwitch;
        [SerializeField] private SwitchManager uiSoundsSwitch;
        [SerializeField] private SwitchManager activeTrafficSwitch;
        [SerializeField] private SwitchManager basicAccentsSwitch;
        [SerializeField] private SwitchManager preferVaAirlinesSwitch;
        [SerializeField] private SwitchManager showFpsSwitch;
        [SerializeField] private CommonData commonData;

        [Header("Traffic")]
        [SerializeField] private Slider parkedDensitySlider;
        [SerializeField] private Slider departuresDensitySlider;
        [SerializeField] private Slider arrivalsDensitySlider;
        [SerializeField] private Slider enrouteDensitySlider;
        [Space]
        [SerializeField] private TextMeshProUGUI trafficParkedDensityValue;
        [SerializeField] private TextMeshProUGUI trafficDeparturesDensityValue;
        [SerializeField] private TextMeshProUGUI trafficArrivalsDensityValue;
        [SerializeField] private TextMeshProUGUI trafficEnrouteDensityValue;
        [Space]
        [SerializeField] private IntValue trafficParkedDensitySetting;
        [SerializeField] private IntValue trafficDeparturesDensitySetting;
        [SerializeField] private IntValue trafficArrivalsDensitySetting;
        [SerializeField] private IntValue trafficEnrouteDensitySetting;

        [Space]
        [SerializeField] private SwitchManager streamerModeSwitch;
        [SerializeField] private TMP_InputField idField;

        [Space]
        [SerializeField] private GameObject optionsPanel;
        [SerializeField] private GameObject micDropdownObject;
        [SerializeField] private GameObject noMicWarningObject;
        [SerializeField] private GameObject trafficInopSticker;
        [SerializeField] private CustomDropdown micInputDropdown;
        [SerializeField] private Sprite micIcon;
        [SerializeField] private StringValue micInputSelection;

        [Space]
        [Header("Guest Voices")]
        [SerializeField] private AudioSource guestVoiceAudioSource;
        [SerializeField] private Image guestLogo;
        [SerializeField] private CanvasGroup guestCanvas;
        [SerializeField] private GameObject voiceSampleButtonBig;
        [SerializeField] private GameObject youtubeLinkButton;
        [SerializeField] private GameObject websiteLinkButton;

        /// <summary>
        /// Set only when a guest auto-respond character is selected. OnOpenChannelLinkButton does
        /// nothing while this is empty.
        /// </summary>
        private string guestChannelLink = string.Empty;

        [Space]
        
        [Header("Controller Voice Quality")]
        [SerializeField] private VoiceQualityGroup controllerVoiceQualityGroup;
        [Header("Traffic Voice Quality")]
        [SerializeField] private VoiceQualityGroup trafficVoiceQualityGroup;

        [Space]
        [SerializeField] private VoiceSamplePool voiceTestOff;
        [SerializeField] private VoiceSamplePool voiceTestBasic;
        [SerializeField] private VoiceSamplePool voiceTestPremium;
        public VoiceSamplePool VoiceTestOff => voiceTestOff;
        public VoiceSamplePool VoiceTestBasic => voiceTestBasic;
        public VoiceSamplePool VoiceTestPremium => voiceTestPremium;

        [Space]
        [SerializeField] private CustomDropdown autoRespondDropdown;
        [SerializeField] private AutoRespondCharacterSet autoRespondCharacterSet;
        [SerializeField] private IntValue autoRespondCharacterIndex;

        [SerializeField] private BoolValue radioDegredationSetting;
        [SerializeField] private BoolValue uiSoundsEnabledSetting;
        [SerializeField] private BoolValue perfomanceModeEnabled;
        [SerializeField] private BoolValue useComplexBasicAccents;
        [SerializeField] private BoolValue preferVaAirlines;
        [SerializeField] private BoolValue activeTrafficEnabledSetting;
        [SerializeField] private BoolValue showFpsSetting;

        [SerializeField] private ModelPriorityValue modelPrioritySetting;
        [Space]
        [SerializeField] private List<ModelMatchingPriorityGroup> modelMatchingPriorityGroups = new List<ModelMatchingPriorityGroup>();

        [SerializeField] private VoidEvent onStopAllVoiceSamples;

        [SerializeField] private Sprite characterIcon;

        [Space]

        [SerializeField] private Image voiceTimeFillBar;
        [SerializeField] private TextMeshProUGUI valueTime;
        [SerializeField] private SessionInformationAsset sessionAsset;

        [Space]
        [SerializeField] private VoidEvent onSetMasterVolume;

        /// <summary>
        /// Rate used by the Lerp in Update. Each frame the bar closes a fraction of deltaTime times
        /// this of the remaining gap, so at 60 fps it moves about 5% of the way per frame.
        /// </summary>
        private const float fillBarSpeed = 3f;
        /// <summary>
        /// Smoothed count of voice units, not a 0..1 fraction. Update divides it by the maximum
        /// before using it as the fill amount.
        /// </summary>
        private float voiceTimeFillValueCurrent = 0f;

        /// <summary>
        /// Only moves the controls. The new values reach PlayerPrefs and the setting assets on the
        /// next SaveSettings call.
        /// </summary>
        public void ResetAudioDefaults()
        {
            voiceVolumeSlider.value = 100f;
            uiSoundsSwitch.SetOn();
        }

        public void OnPanelOpened()
        {
            // Restarting from zero makes the fill bar grow from empty to the current value each
            // time the panel opens.
            voiceTimeFillValueCurrent = 0f;
        }

        public void OnClose()
        {
            // Closing the panel is the point where the controls are written back to PlayerPrefs
            // and the shared assets.
            SaveSettings();
        }

        public void OnSetMasterVolume(float value)
        {
            // The slider works in 0..100 and the stored key in 0..1, so 75 is saved as 0.75 and
            // 150 is clamped to 1. The event then lets its listeners pick up the new volume.
            float volume = Mathf.Clamp01(value / 100f);
            PlayerPrefs.SetFloat("VoiceVolume", volume);
            onSetMasterVolume.Invoke();
        }

        public void OnRestoreDefaultScreenSizeButton()
        {
            ProjectMaster.RestoreDefaultScreenSize();
        }

        public void SaveSettings()
        {
            // Each boolean option follows the same pattern: the switch state is saved as 1 or 0,
            // then copied into its setting asset.
            bool optionBool = uiSoundsSwitch.isOn;
            PlayerPrefs.SetInt("UISounds", optionBool ? 1 : 0);
            uiSoundsEnabledSetting.SetValue(optionBool);

            optionBool = radioDegradationSwitch.isOn;
            PlayerPrefs.SetInt("RadioDegredation", optionBool ? 1 : 0);
            radioDegredationSetting.SetValue(optionBool);

            optionBool = performanceModeSwitch.isOn;
            PlayerPrefs.SetInt("PerformanceMode", optionBool ? 1 : 0);
            perfomanceModeEnabled.SetValue(optionBool);

            optionBool = basicAccentsSwitch.isOn;
            PlayerPrefs.SetInt("ComplexAccents", optionBool ? 1 : 0);
            useComplexBasicAccents.SetValue(optionBool);

            optionBool = preferVaAirlinesSwitch.isOn;
            PlayerPrefs.SetInt("PreferVaAirlines", optionBool ? 1 : 0);
            preferVaAirlines.SetValue(optionBool);

            optionBool = showFpsSwitch.isOn;
            PlayerPrefs.SetInt("ShowFps", optionBool ? 1 : 0);
            showFpsSetting.SetValue(optionBool);

            optionBool = streamerModeSwitch.isOn;
            // Streamer mode hides the ID field by switching it to password entry and shows digits
            // again when off. ForceLabelUpdate redraws the text straight away under the new
            // content type.
            idField.contentType = optionBool ? TMP_InputField.ContentType.Password : TMP_InputField.ContentType.IntegerNumber;
            idField.ForceLabelUpdate();
            PlayerPrefs.SetInt("StreamerMode", optionBool ? 1 : 0);

            // The dropdown position is stored directly as the character index that LoadSettings
            // later clamps and selects.
            int optionInt = autoRespondDropdown.selectedItemIndex;
            PlayerPrefs.SetInt("AutoRespondVoice", optionInt);
            autoRespondCharacterIndex.SetValue(optionInt);

            float optionFloat = Mathf.Clamp01(voiceVolumeSlider.value / 100f);
            PlayerPrefs.SetFloat("VoiceVolume", optionFloat);
            onSetMasterVolume.Invoke();

            optionBool = activeTrafficSwitch.isOn;
            PlayerPrefs.SetInt("ActiveTrafficIsOn", optionBool ? 1 : 0);
            activeTrafficEnabledSetting.SetValue(optionBool);

            // Sliders run on a whole-number scale while the keys hold a tenth of that value, so 5
            // is saved as 0.5. The slider is snapped to the rounded value. The key is written from
            // the unrounded value, so 6.4 saves 0.64 while the asset receives 6.
            float densityValueSlider = parkedDensitySlider.value;
            PlayerPrefs.SetFloat("TrafficParked", densityValueSlider / 10f);
            parkedDensitySlider.value = Mathf.RoundToInt(densityValueSlider);
            trafficParkedDensitySetting.SetValue(Mathf.RoundToInt(densityValueSlider));

            densityValueSlider = departuresDensitySlider.value;
            PlayerPrefs.SetFloat("TrafficDepartures", densityValueSlider / 10f);
            departuresDensitySlider.value = Mathf.RoundToInt(densityValueSlider);
            trafficDeparturesDensitySetting.SetValue(Mathf.RoundToInt(densityValueSlider));

            densityValueSlider = arrivalsDensitySlider.value;
            PlayerPrefs.SetFloat("TrafficArrivals", densityValueSlider / 10f);
            arrivalsDensitySlider.value = Mathf.RoundToInt(densityValueSlider);
            trafficArrivalsDensitySetting.SetValue(Mathf.RoundToInt(densityValueSlider));

            densityValueSlider = enrouteDensitySlider.value;
            PlayerPrefs.SetFloat("TrafficEnroute", densityValueSlider / 10f);
            enrouteDensitySlider.value = Mathf.RoundToInt(densityValueSlider);
            trafficEnrouteDensitySetting.SetValue(Mathf.RoundToInt(densityValueSlider));

            // The three priority slots are saved in slot order. Each holds an index into the
            // ModelMatchingPriorityService enum.
            optionInt = modelPrioritySetting.ModelPriorities[0];
            PlayerPrefs.SetInt("modelMatchingPriority1", optionInt);

            optionInt = modelPrioritySetting.ModelPriorities[1];
            PlayerPrefs.SetInt("modelMatchingPriority2", optionInt);

            optionInt = modelPrioritySetting.ModelPriorities[2];
            PlayerPrefs.SetInt("modelMatchingPriority3", optionInt);

            var deviceList = Microphone.devices;
            // The microphone name is only saved when devices exist and the dropdown has items.
            // Otherwise the key is emptied.
            if (deviceList.Length > 0 && micInputDropdown.items.Count > 0)
            {
                // Resets the selection to the first entry when it points past the device list.
                // With two devices and a selected index of 3, the selection becomes 0.
                if (micInputDropdown.selectedItemIndex > deviceList.Length - 1)
                    micInputDropdown.SetDropdownIndex(0);

                var deviceName = micInputDropdown.items[micInputDropdown.selectedItemIndex].itemName;
                // A blank item name leaves the previously saved microphone in place.
                if (!string.IsNullOrEmpty(deviceName))
                    PlayerPrefs.SetString("MicrophoneInput", deviceName);
            }
            else PlayerPrefs.SetString("MicrophoneInput", string.Empty);
            
            PlayerPrefs.SetInt("ControllerVoiceQuality", controllerVoiceQualityGroup.VoiceQualityIndex);
            PlayerPrefs.SetInt("TrafficVoiceQuality", trafficVoiceQualityGroup.VoiceQualityIndex);
        }

        public void LoadSettings()
        {
            // The marker key is missing only before the first load. SetDefaultPrefs then writes
            // every default once, and later runs keep what was saved.
            if (!PlayerPrefs.HasKey("FirstStartOptions"))
            {
                SetDefaultPrefs();
                PlayerPrefs.SetInt("FirstStartOptions", 1);
            }

            // Bool options are stored as ints. GetInt returns 0 for a missing key, so any option
            // without a saved value loads as off.
            bool optionBool = PlayerPrefs.GetInt("PerformanceMode") == 1;
            perfomanceModeEnabled.SetValue(optionBool);
            performanceModeSwitch.SetStateNoMessages(optionBool);

            optionBool = PlayerPrefs.GetInt("ComplexAccents") == 1;
            useComplexBasicAccents.SetValue(optionBool);
            basicAccentsSwitch.SetStateNoMessages(optionBool);

            optionBool = PlayerPrefs.GetInt("PreferVaAirlines") == 1;
            preferVaAirlines.SetValue(optionBool);
            preferVaAirlinesSwitch.SetStateNoMessages(optionBool);

            optionBool = PlayerPrefs.GetInt("ShowFps") == 1;
            showFpsSetting.SetValue(optionBool);
            showFpsSwitch.SetStateNoMessages(optionBool);

            optionBool = PlayerPrefs.GetInt("StreamerMode") == 1;
            idField.contentType = optionBool ? TMP_InputField.ContentType.Password : TMP_InputField.ContentType.IntegerNumber;
            idField.ForceLabelUpdate();
            streamerModeSwitch.SetStateNoMessages(optionBool);

            // The stored 0..1 volume is scaled back to the slider's 0..100 range and clamped. A
            // saved 0.75 shows as 75.
            float optionFloat = Mathf.Clamp(PlayerPrefs.GetFloat("VoiceVolume") * 100f, 0f, 100f);
            voiceVolumeSlider.value = optionFloat;
            onSetMasterVolume.Invoke();

            optionBool = PlayerPrefs.GetInt("ActiveTrafficIsOn") == 1;
            activeTrafficEnabledSetting.SetValue(optionBool);
            activeTrafficSwitch.SetStateNoMessages(optionBool);

            // The stored fraction is clamped to 0.1..1, scaled by 10 and rounded, so the slider
            // always lands on 1..10. For example, 0.5 gives 5, a missing key (0) gives 1, and 1.7
            // gives 10.
            int densityValueSlider = Mathf.RoundToInt(Mathf.Clamp(Mathf.Clamp(PlayerPrefs.GetFloat("TrafficParked"), 0.1f, 1f) * 10f, 0f, 10f));
            parkedDensitySlider.value = densityValueSlider;
            trafficParkedDensitySetting.SetValue(densityValueSlider);

            densityValueSlider = Mathf.RoundToInt(Mathf.Clamp(Mathf.Clamp(PlayerPrefs.GetFloat("TrafficDepartures"), 0.1f, 1f) * 10f, 0f, 10f));
            departuresDensitySlider.value = densityValueSlider;
            trafficDeparturesDensitySetting.SetValue(densityValueSlider);

            densityValueSlider = Mathf.RoundToInt(Mathf.Clamp(Mathf.Clamp(PlayerPrefs.GetFloat("TrafficArrivals"), 0.1f, 1f) * 10f, 0f, 10f));
            arrivalsDensitySlider.value = densityValueSlider;
            trafficArrivalsDensitySetting.SetValue(densityValueSlider);

            densityValueSlider = Mathf.RoundToInt(Mathf.Clamp(Mathf.Clamp(PlayerPrefs.GetFloat("TrafficEnroute"), 0.1f, 1f) * 10f, 0f, 10f));
            enrouteDensitySlider.value = densityValueSlider;
            trafficEnrouteDensitySetting.SetValue(densityValueSlider);

            // A missing key falls back to this slot's default position (0, 1 and 2 for the three
            // slots). The stored index picks an enum member, and that member's name is what the UI
            // group syncs to.
            int optionInt = PlayerPrefs.HasKey("modelMatchingPriority1") ? PlayerPrefs.GetInt("modelMatchingPriority1") : 0;
            string optionString = System.Enum.GetValues(typeof(ModelPriorityValue.ModelMatchingPriorityService)).GetValue(optionInt).ToString();
            modelPrioritySetting.ModelPriorities[0] = optionInt;
            modelMatchingPriorityGroups[0].Sync(optionString);

            optionInt = PlayerPrefs.HasKey("modelMatchingPriority2") ? PlayerPrefs.GetInt("modelMatchingPriority2") : 1;
            optionString = System.Enum.GetValues(typeof(ModelPriorityValue.ModelMatchingPriorityService)).GetValue(optionInt).ToString();
            modelPrioritySetting.ModelPriorities[1] = optionInt;
            modelMatchingPriorityGroups[1].Sync(optionString);

            optionInt = PlayerPrefs.HasKey("modelMatchingPriority3") ? PlayerPrefs.GetInt("modelMatchingPriority3") : 2;
            optionString = System.Enum.GetValues(typeof(ModelPriorityValue.ModelMatchingPriorityService)).GetValue(optionInt).ToString();
            modelPrioritySetting.ModelPriorities[2] = optionInt;
            modelMatchingPriorityGroups[2].Sync(optionString);

            optionBool = PlayerPrefs.GetInt("UISounds") == 1;
            uiSoundsEnabledSetting.SetValue(optionBool);
            uiSoundsSwitch.SetStateNoMessages(optionBool);

            optionBool = PlayerPrefs.GetInt("RadioDegredation") == 1;
            radioDegredationSetting.SetValue(optionBool);
            radioDegradationSwitch.SetStateNoMessages(optionBool);

            // Auto respond voices

            int optionIndex = PlayerPrefs.GetInt("AutoRespondVoice");
            // The dropdown list is rebuilt from the character set on every load. SetupDropdown
            // runs after all items are added so the dropdown is built from the full list.
            autoRespondDropdown.items.Clear();

            foreach (var character in autoRespondCharacterSet.AutoRespondCharacters)
            {
                autoRespondDropdown.CreateNewItem(character.displayTitle, characterIcon, false);
            }

            autoRespondDropdown.SetupDropdown();

            // Keeps the saved index inside the current character list. A stored 7 with four
            // characters becomes 3.
            optionIndex = Mathf.Clamp(optionIndex, 0, autoRespondCharacterSet.AutoRespondCharacters.Count - 1);
            autoRespondDropdown.SetDropdownIndex(optionIndex);
            autoRespondCharacterIndex.SetValue(optionIndex);
            // Updates the guest panel and the sample clip for the loaded character, just as a
            // manual selection does.
            OnSetAutoRespondCharacter(optionIndex);

            // Microphone

            var optionArray = Microphone.devices;
            bool hasMicDevices = optionArray.Length > 0;
            // Shows either the device dropdown or the no-microphone warning, never both.
            micDropdownObject.SetActive(hasMicDevices);
            noMicWarningObject.SetActive(!hasMicDevices);
            if (hasMicDevices)
            {
                micInputDropdown.items.Clear();
                optionString = PlayerPrefs.GetString("MicrophoneInput");
                int dropdownIndex = -1;
                for (int i = 0; i < optionArray.Length; i++)
                {
                    micInputDropdown.CreateNewItem(optionArray[i], micIcon, false);
                    // Finds the saved device by exact name match. If no device matches,
                    // dropdownIndex stays -1 and the dropdown keeps whatever selection it already
                    // has.
                    if (optionArray[i].Equals(optionString))
                        dropdownIndex = i;
                }

                micInputDropdown.SetupDropdown();

                if (dropdownIndex != -1)
                    micInputDropdown.SetDropdownIndex(dropdownIndex);

                // The shared selection takes the name that ends up selected, whether or not it
                // matched the saved one.
                if (micInputDropdown.items.Count > 0)
                    micInputSelection.SetValue(micInputDropdown.items[micInputDropdown.selectedItemIndex].itemName);
                else
                    micInputSelection.SetValue(string.Empty);
            }
            else micInputSelection.SetValue(string.Empty);

            // The stored quality index goes to each group. Only 0, 1 and 2 change the quality; any
            // other value is just recorded.
            optionInt = PlayerPrefs.GetInt("ControllerVoiceQuality");
            controllerVoiceQualityGroup.SetVoiceQuality(optionInt);

            optionInt = PlayerPrefs.GetInt("TrafficVoiceQuality");
            trafficVoiceQualityGroup.SetVoiceQuality(optionInt);
        }

        /// <summary>
        /// Callers must pass an index within the character list; LoadSettings clamps it before
        /// calling. The sample clip is assigned for every character, while the guest section
        /// applies only to guest voices.
        /// </summary>
        public void OnSetAutoRespondCharacter(int index)
        {
            var characterData = autoRespondCharacterSet.AutoRespondCharacters[index];
            guestVoiceAudioSource.clip = characterData.voiceSample;

            if (characterData.IsGuestVoice)
            {
                // Guest characters show the promo panel with their logo and link. Exactly one of
                // the two link buttons is active, chosen by isYoutubeLink, and the large sample
                // button is hidden.
                guestCanvas.alpha = 1f;
                guestCanvas.interactable = true;

                guestChannelLink = characterData.channelLink;
                guestLogo.sprite = characterData.promoImage;
                youtubeLinkButton.SetActive(characterData.isYoutubeLink);
                websiteLinkButton.SetActive(!characterData.isYoutubeLink);

                voiceSampleButtonBig.SetActive(false);
                return;
            }

            // Non-guest characters hide the guest panel and make it non-interactive, then bring
            // back the large sample button.
            guestCanvas.alpha = 0f;
            guestCanvas.interactable = false;
            voiceSampleButtonBig.SetActive(true);
        }

        public void OnPlayGuestVoiceSampleButton()
        {
            guestVoiceAudioSource.Play();
        }

        public void OnOpenChannelLinkButton()
        {
            if (string.IsNullOrEmpty(guestChannelLink))
                return;

            Application.OpenURL(guestChannelLink);
        }

        public void MicDropdownValueChanged()
        {
            // Copies the chosen item's name into the shared microphone selection right away; the
            // PlayerPrefs key is written on save.
            micInputSelection.SetValue(micInputDropdown.items[micInputDropdown.selectedItemIndex].itemName);
        }

        public void OnControllerVoiceSampleButton()
        {
            // Stops any sample already playing so two voice tests do not overlap.
            onStopAllVoiceSamples.Invoke();
            controllerVoiceQualityGroup.OnTestVoiceButton();
        }

        public void SwapModelPriority(int index, int indexDelta)
        {
            // Swaps two priority slots that are indexDelta apart. With priorities [0,1,2], index 1
            // and delta -1, the result is [1,0,2]. Both UI groups are then resynced to the enum
            // names of their new values.
            int matchToSwap = index + indexDelta;

            int newIndex = modelPrioritySetting.ModelPriorities[index];
            int oldIndex = modelPrioritySetting.ModelPriorities[matchToSwap];

            modelPrioritySetting.ModelPriorities[index] = oldIndex;
            modelPrioritySetting.ModelPriorities[matchToSwap] = newIndex;

            modelMatchingPriorityGroups[index].Sync(System.Enum.GetValues(typeof(ModelPriorityValue.ModelMatchingPriorityService)).GetValue(oldIndex).ToString());
            modelMatchingPriorityGroups[matchToSwap].Sync(System.Enum.GetValues(typeof(ModelPriorityValue.ModelMatchingPriorityService)).GetValue(newIndex).ToString());
        }

        public void OnTrafficVoiceSampleButton()
        {
            onStopAllVoiceSamples.Invoke();
            trafficVoiceQualityGroup.OnTestVoiceButton();
        }

        public void OnParkedDensityChanged(float value)
        {
            // The label shows the slider value rounded to a whole number, so 4.6 displays as "5".
            trafficParkedDensityValue.text = $"{Mathf.RoundToInt(value)}";
        }

        public void OnDepartureDensityChanged(float value)
        {
            trafficDeparturesDensityValue.text = $"{Mathf.RoundToInt(value)}";
        }

        public void OnArrivalDensityChanged(float value)
        {
            trafficArrivalsDensityValue.text = $"{Mathf.RoundToInt(value)}";
        }

        public void OnEnrouteDensityChanged(float value)
        {
            trafficEnrouteDensityValue.text = $"{Mathf.RoundToInt(value)}";
        }

        public void OnControllerQualityChanged(int index)
        {
            // Routes the dropdown choice through the group, which also updates the setting asset
            // and the tooltip.
            controllerVoiceQualityGroup.SetVoiceQuality(index);
        }

        public void OnTrafficQualityChanged(int index)
        {
            trafficVoiceQualityGroup.SetVoiceQuality(index);
        }

        /// <summary>
        /// First-run values: UI sounds, radio degradation and active traffic on; streamer mode, FPS
        /// display and complex accents off; full volume; traffic densities at 0.5, which loads as 5
        /// on the sliders; and priorities in enum order. Keys not written here, such as
        /// PerformanceMode, load as 0.
        /// </summary>
        private void SetDefaultPrefs()
        {
            PlayerPrefs.SetInt("StreamerMode", 0);
            PlayerPrefs.SetInt("UISounds", 1);
            PlayerPrefs.SetInt("RadioDegredation", 1);
            PlayerPrefs.SetInt("ShowFps", 0);
            PlayerPrefs.SetInt("ComplexAccents", 0);
            PlayerPrefs.SetInt("PreferVaAirlines", 0);
            PlayerPrefs.SetFloat("VoiceVolume", 1f);
            PlayerPrefs.SetInt("AutoRespondVoice", 0);

            // Controller voices start at quality 2 and traffic voices at 1. The groups are updated
            // directly as well as through the keys.
            controllerVoiceQualityGroup.SetVoiceQuality(2);
            PlayerPrefs.SetInt("ControllerVoiceQuality", 2);
            trafficVoiceQualityGroup.SetVoiceQuality(1);
            PlayerPrefs.SetInt("TrafficVoiceQuality", 1);

            PlayerPrefs.SetInt("ActiveTrafficIsOn", 1);
            PlayerPrefs.SetFloat("TrafficParked", 0.5f);
            PlayerPrefs.SetFloat("TrafficDepartures", 0.5f);
            PlayerPrefs.SetFloat("TrafficArrivals", 0.5f);
            PlayerPrefs.SetFloat("TrafficEnroute", 0.5f);

            PlayerPrefs.SetInt("modelMatchingPriority1", 0);
            PlayerPrefs.SetInt("modelMatchingPriority2", 1);
            PlayerPrefs.SetInt("modelMatchingPriority3", 2);
            modelPrioritySetting.SetValue(new int[] { 0, 1, 2 });
        }

        private void Start()
        {
            // Loading first lets the setting assets and controls get their stored values.
            // Initialize gives each group the reference it needs later to reach the sample pools
            // in OnTestVoiceButton.
            LoadSettings();
            controllerVoiceQualityGroup.Initialize(this);
            trafficVoiceQualityGroup.Initialize(this);
            // The sticker is shown when the build version has traffic turned off.
            trafficInopSticker.SetActive(!commonData.VersionMaster.BuildVersion.EnableTraffic);
        }

        private void Update()
        {
            // The bar and the label are only animated while the panel is visible in the hierarchy.
            if (!optionsPanel.activeInHierarchy)
                return;

            // The maximum is kept at 1 or higher so the division below never divides by zero.
            float maximumUnits = Mathf.Max(sessionAsset.StandardUnitsMax, 1f);

            float standardUnits = sessionAsset.StandardUnits;
            voiceTimeFillValueCurrent = Mathf.Lerp(voiceTimeFillValueCurrent, standardUnits, Time.deltaTime * fillBarSpeed);
            // The smoothed units become a 0..1 fill fraction, and the gradient colours the bar at
            // that same fraction. With 500 of 1000 units, the fill is 0.5.
            float voiceTimeFillValue = Mathf.Clamp01(voiceTimeFillValueCurrent / maximumUnits);
            voiceTimeFillBar.fillAmount = voiceTimeFillValue;
            Color color = voiceTimeGradiant.Evaluate(voiceTimeFillValue);
            voiceTimeFillBar.color = color;

            // The label uses the raw units rather than the smoothed value, so it changes at once
            // while the bar catches up. Exactly zero shows the no-time message; other values use
            // grouped whole-number formatting.
            valueTime.text = standardUnits == 0 ? "No Time Remaining" : standardUnits.ToString("N0");
        }

        [System.Serializable]
        private class VoiceQualityGroup
        {
            [SerializeField] private CustomDropdown voiceQualityDropdown;
            [SerializeField] private VoiceQualityValue voiceQualitySetting;
            [SerializeField] private TooltipContent controllerVoiceTooltip;
            private OptionsWindowManager optionsWindow;
            /// <summary>
            /// Holds the last index passed to SetVoiceQuality, including values outside 0..2, and
            /// is what SaveSettings writes to PlayerPrefs.
            /// </summary>
            public int VoiceQualityIndex { get; private set; }

            public void Initialize(OptionsWindowManager optionsWindow)
            {
                this.optionsWindow = optionsWindow;
            }

            public void SetVoiceQuality(int voiceQualityIndex)
            {
                VoiceQualityIndex = voiceQualityIndex;
                // Index 0 maps to Off, 1 to Basic and 2 to Premium. Any other value leaves the
                // asset, the tooltip and the dropdown unchanged.
                switch (voiceQualityIndex)
                {
                    case 0:
                        OnSetVoiceQualityOff();
                        break;
                    case 1:
                        OnSetVoiceQualityBasic();
                        break;
                    case 2:
                        OnSetVoiceQualityPremium();
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// Plays a sample from the pool for the quality currently in the setting asset. It
            /// needs Initialize to have run so the owning manager's pools can be reached.
            /// </summary>
            public void OnTestVoiceButton()
            {
                switch (voiceQualitySetting.speechVoiceQuality)
                {
                    case SpeechGenerator.SpeechVoiceQuality.Off:
                        optionsWindow.VoiceTestOff.OnPlayFromPool();
                        break;
                    case SpeechGenerator.SpeechVoiceQuality.Basic:
                        optionsWindow.VoiceTestBasic.OnPlayFromPool();
                        break;
                    case SpeechGenerator.SpeechVoiceQuality.Premium:
                        optionsWindow.VoiceTestPremium.OnPlayFromPool();
                        break;
                    default:
                        break;
                }
            }

            private void OnSetVoiceQualityOff()
            {
                // Each of these three helpers sets the asset quality, its tooltip text and the
                // dropdown position together, so the three always match.
                voiceQualitySetting.speechVoiceQuality = SpeechGenerator.SpeechVoiceQuality.Off;
                controllerVoiceTooltip.description = "Turns off all voices. TorriLio will work normally but no voices will be heard. This option costs zero Premium Characters.";
                voiceQualityDropdown.SetDropdownIndex(0);
            }

            private void OnSetVoiceQualityBasic()
            {
                voiceQualitySetting.speechVoiceQuality = SpeechGenerator.SpeechVoiceQuality.Basic;
                controllerVoiceTooltip.description = "Uses the Basic Voice Model. Creates 150+ medium quality voices with accents from all over the world. When used, this option costs <i>zero</i> Premium Characters.";
                voiceQualityDropdown.SetDropdownIndex(1);
            }

            private void OnSetVoiceQualityPremium()
            {
                voiceQualitySetting.speechVoiceQuality = SpeechGenerator.SpeechVoiceQuality.Premium;
                controllerVoiceTooltip.description = "Uses the Premium quality voice model. This model creates 250+ very high quality voices with the most accents from all over the world. When used, this model uses your Premium Characters.";
                voiceQualityDropdown.SetDropdownIndex(2);
            }
        }
    }
}
