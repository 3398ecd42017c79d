/*
 * Speech state after a transcription has been handed on. The mic stays disabled until the reply
 * starts playing, the handler asks for speech, or the transcription is consumed.
 */
namespace Speech
{
    public class RequestSubmitted : SpeechStateBase
    {
        public RequestSubmitted(SpeechStateHandler speechStateHandler) : base(speechStateHandler)
        {
            SpeechState = SpeechInputState.RequestSubmitted;
        }

        public override void OnStart()
        {
            speechStateHandler.MicDisabledState.SetValue(true);
        }

        /// <summary>
        /// AwaitingSpeech is checked before playback, so a raised flag moves to AwaitingSpeech even
        /// if the engine is already speaking. A consumed transcription with no reply returns to
        /// MicReady.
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

            if (speechStateHandler.SpeechTranscription.Consumed)
            {
                PushNextState = new MicReadyState(speechStateHandler);
                return true;
            }

            return false;
        }
    }
}
