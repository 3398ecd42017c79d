/*
 * Idle speech state that turns the mic back on and watches the shared flags and the speech engine
 * to choose the next state.
 */
namespace Speech
{
    public class MicReadyState : SpeechStateBase
    {
        public MicReadyState(SpeechStateHandler speechStateHandler) : base(speechStateHandler)
        {
            SpeechState = SpeechInputState.MicReady;
        }

        public override void OnStart()
        {
            speechStateHandler.MicDisabledState.SetValue(false);
        }

        /// <summary>
        /// The order of checks sets priority when several conditions hold at once: AwaitingSpeech,
        /// then engine playback, then a pending transcription, then a finished one. For example, if
        /// AwaitingSpeech and TranscriptionReady are both true, the next state is AwaitingSpeech.
        /// </summary>
        public override bool EvaluateExitCondition()
        {
            if (speechStateHandler.AwaitingSpeech.Value)
            {
                PushNextState = new AwaitingSpeech(speechStateHandler);
                return true;
            }

            if (SpeechEngineSpeaking())
                return true;

            if (speechStateHandler.AwaitingTranscription.Value)
            {
                PushNextState = new AwaitingTranscription(speechStateHandler);
                return true;
            }

            if (speechStateHandler.SpeechTranscription.TranscriptionReady)
            {
                PushNextState = new RequestSubmitted(speechStateHandler);
                return true;
            }

            return false;
        }
    }
}
