/*
 * Drives the speech action overlay from a shared speech-state asset, which Update polls every
 * frame. A state change is not shown at once. The first frame after it only records the new state,
 * and the next frame arms a settle flag. From the frame after that, the matching set of panels is
 * switched on and the overlay animator's OverlayOn flag is set. Separately, a tune-radio event
 * shows the change-frequency group and plays its transition. An animation event relayed by
 * TuneRadioAnimationCallback hides the group again.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class ActionOverlay : MonoBehaviour
    {
        [SerializeField] private StringValue requestSubmitted;
        [SerializeField] private Speech.SpeechStateAsset speechState;
        [SerializeField] private Animator animator;
        [SerializeField] private GameObject speakingPanel;
        [SerializeField] private GameObject requestPanel;
        [SerializeField] private GameObject awaitingSpeechPanel;
        [SerializeField] private GameObject checkPanel;
        [SerializeField] private GameObject processingGroup;
        [SerializeField] private GameObject requestGroup;
        [SerializeField] private GameObject changeFrequencyGroup;
        [SerializeField] private Animator changeFrequencyAnimator;
        [SerializeField] private TextMeshProUGUI requestText;
        [Space]
        [SerializeField] private VoidEvent onTuneRadioAnimation;
        private const string propertyOverlayOn = "OverlayOn";
        private bool settledFlag = false;
        private Speech.SpeechInputState lastSpeechState;

        void Update()
        {
            // A change resets the settle flag and returns, so the panels for a new state appear
            // two frames later. For example, a change seen in frame 10 leaves frame 11 only arming
            // the flag, and frame 12 applies the panels.
            if (speechState.State != lastSpeechState)
            {
                settledFlag = false;
                lastSpeechState = speechState.State;
                return;
            }
            // Once settled, the panel layout and animator flag are written again on every frame
            // for as long as the state holds.
            if (settledFlag)
            {
                // A state not listed in the switch keeps the current panels but still turns the
                // overlay off, because this starts as false.
                bool stateSwitch = false;
                switch (speechState.State)
                {
                    // MicReady shows only the check panel and is the one listed state that hides
                    // the overlay.
                    case Speech.SpeechInputState.MicReady:
                        stateSwitch = false;
                        speakingPanel.SetActive(false);
                        requestPanel.SetActive(false);
                        awaitingSpeechPanel.SetActive(false);
                        checkPanel.SetActive(true);
                        break;
                    case Speech.SpeechInputState.AwaitingSpeech:
                        stateSwitch = true;
                        speakingPanel.SetActive(false);
                        requestPanel.SetActive(false);
                        awaitingSpeechPanel.SetActive(true);
                        checkPanel.SetActive(false);
                        break;
                    // The transcription and submitted states share the request panel and switch
                    // between its processing group and its request group.
                    case Speech.SpeechInputState.AwaitingTranscription:
                        stateSwitch = true;
                        speakingPanel.SetActive(false);
                        requestPanel.SetActive(true);
                        awaitingSpeechPanel.SetActive(false);
                        checkPanel.SetActive(false);
                        requestGroup.SetActive(false);
                        processingGroup.SetActive(true);
                        break;
                    case Speech.SpeechInputState.RequestSubmitted:
                        stateSwitch = true;
                        speakingPanel.SetActive(false);
                        requestPanel.SetActive(true);
                        awaitingSpeechPanel.SetActive(false);
                        checkPanel.SetActive(false);
                        requestGroup.SetActive(true);
                        processingGroup.SetActive(false);
                        // The text shown is whatever the submitted-request value holds on the
                        // frame this runs.
                        requestText.text = requestSubmitted.Value;
                        break;
                    case Speech.SpeechInputState.PlayerAutoRespond:
                    case Speech.SpeechInputState.NonPlayerSpeaking:
                        stateSwitch = true;
                        speakingPanel.SetActive(true);
                        requestPanel.SetActive(false);
                        awaitingSpeechPanel.SetActive(false);
                        checkPanel.SetActive(false);
                        break;
                }
                SetAnimator(stateSwitch);
            }
            settledFlag = true;
        }

        /// <summary>
        /// Triggered by an animation event to turn off the tuning panel
        /// </summary>
        public void TuneRadioAnimationComplete()
        {
            changeFrequencyGroup.SetActive(false);
        }

        /// <summary>
        /// Handles the tune-radio event; the group stays visible until the animation calls
        /// TuneRadioAnimationComplete.
        /// </summary>
        private void OnPlayTuneRadioAnimation()
        {
            changeFrequencyGroup.SetActive(true);
            changeFrequencyAnimator.Play("Transition");
        }

        private void SetAnimator(bool state)
        {
            animator.SetBool(propertyOverlayOn, state);
        }

        private void Awake()
        {
            // The overlay starts hidden until Update has settled on a state.
            animator.SetBool(propertyOverlayOn, false);
        }

        private void OnEnable()
        {
            // Any leftover tuning group is hidden before subscribing, so re-enabling never shows a
            // stale one.
            changeFrequencyGroup.SetActive(false);
            onTuneRadioAnimation.OnEvent += OnPlayTuneRadioAnimation;
        }

        private void OnDisable()
        {
            onTuneRadioAnimation.OnEvent -= OnPlayTuneRadioAnimation;
        }
    }

}
