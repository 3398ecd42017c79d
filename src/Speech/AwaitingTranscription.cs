/*
 * Speech state that keeps the mic disabled while a transcription is pending, and leaves when
 * playback starts, a transcription arrives, or the pending flag clears.
 */
namespace Speech
{
    public class AwaitingTranscription : SpeechStateBase
    {
        public AwaitingTranscription(SpeechStateHandler speechStateHandler) : base(speechStateHandler)
        {
            SpeechState = SpeechInputState.AwaitingTranscription;
        }

        public override void OnStart()
        {
            speechStateHandler.MicDisabledState.SetValue(true);
        }

        /// <summary>
        /// Checks run in priority order. Engine playback wins over a ready transcription, and a
        /// ready transcription wins over a cleared AwaitingTranscription flag, which returns to
        /// MicReady.
        /// </summary>
        public override bool EvaluateExitCondition()
        {
            if (SpeechEngineSpeaking())
                return true;

            if (speechStateHandler.SpeechTranscription.TranscriptionReady)
            {
                PushNextState = new RequestSubmitted(speechStateHandler);
                return true;
            }

            if (!speechStateHandler.AwaitingTranscription.Value)
            {
                PushNextState = new MicReadyState(speechStateHandler);
                return true;
            }
            return false;
        }
    }
}
