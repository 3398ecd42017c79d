/*
 * Runs the speech state machine once per frame and publishes the active state to a shared asset.
 * It holds the flags and engine references the states read, starts in MicReady, and can be reset
 * to MicReady through an event. While a mic test runs, the machine pauses and the mic is forced
 * on.
 */
using SpeechEngine;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Speech
{
    public class SpeechStateHandler : MonoBehaviour
    {
        [SerializeField] private VoidEvent onStopAllSpeechAndReset;
        /// <summary>
        /// Inspector-visible name of the active state class, updated on every switch.
        /// </summary>
        [SerializeField] private string currentStateName = "No State";
        [SerializeField] private SpeechStateAsset speechState;
        
        [field: SerializeField] public SpeechGenerator SpeechGenerator { get; private set; }
        [field: SerializeField] public SpeechTranscription SpeechTranscription { get; private set; }
        
        [field: SerializeField] public BoolValue AwaitingTranscription { get; private set; }
        [field: SerializeField] public BoolValue AwaitingSpeech { get; private set; }
        [field: SerializeField] public BoolValue SpeechPlaying { get; private set; }
        [field: SerializeField] public BoolValue MicDisabledState { get; private set; }
        [field: SerializeField] public BoolValue IsRunningMicTest { get; private set; }
        [field: SerializeField] public BoolValue IsPlayerAnnounce { get; private set; }
        [field: SerializeField] public BoolValue SpeechError { get; private set; }
        [field: SerializeField] public BoolValue AtisPlaying { get; private set; }

        private SpeechStateBase currentState;

        /// <summary>
        /// Order matters here: the asset is updated before OnStart runs, so its listeners see the
        /// new state before the state sets the mic flag.
        /// </summary>
        private void SetCurrentState(SpeechStateBase pushState)
        {
            currentStateName = pushState.GetType().Name;
            speechState.SetValue(pushState.SpeechState);
            currentState = pushState;
            currentState.OnStart();
        }

        /// <summary>
        /// Clears the flags the states read and jumps straight to MicReady without calling OnExit
        /// on the current state.
        /// </summary>
        private void ResetStateMachine()
        {
            AwaitingSpeech.SetValue(false);
            AwaitingTranscription.SetValue(false);
            MicDisabledState.SetValue(false);
            SpeechError.SetValue(false);
            SetCurrentState(new MicReadyState(this));
        }

        /// <summary>
        /// Unlike ResetStateMachine, this leaves AwaitingSpeech and SpeechError unchanged.
        /// </summary>
        private void Start()
        {
            AwaitingTranscription.SetValue(false);
            MicDisabledState.SetValue(false);
            SetCurrentState(new MicReadyState(this));
        }

        /// <summary>
        /// Paired with the removal in OnDisable, so a disabled handler receives no resets.
        /// </summary>
        private void OnEnable()
        {
            onStopAllSpeechAndReset.OnEvent += ResetStateMachine;
        }

        private void OnDisable()
        {
            onStopAllSpeechAndReset.OnEvent -= ResetStateMachine;
        }

        private void Update()
        {
            // currentState is left untouched, so the machine resumes in the same state after the
            // test. The asset, however, keeps showing MicReady until the next switch.
            if (IsRunningMicTest.Value)
            {
                speechState.SetValue(SpeechInputState.MicReady);
                MicDisabledState.SetValue(false);
                return;
            }
            
            currentState.OnTick();
            if (!currentState.EvaluateExitCondition())
                return;

            // Captured before OnExit, so the successor chosen during evaluation is the one
            // entered.
            var pushNextState = currentState.PushNextState;
            
            currentState.OnExit();
            SetCurrentState(pushNextState);
        }
    }
}
