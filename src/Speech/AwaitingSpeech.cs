/*
 * Speech state that keeps the mic disabled until the speech engine starts playing, then moves to
 * whichever state SpeechEngineSpeaking picked.
 */
namespace Speech
{
    public class AwaitingSpeech : SpeechStateBase
    {
        public AwaitingSpeech(SpeechStateHandler speechStateHandler) : base(speechStateHandler)
        {
            SpeechState = SpeechInputState.AwaitingSpeech;
        }

        public override void OnStart()
        {
            speechStateHandler.MicDisabledState.SetValue(true);
        }

        /// <summary>
        /// Playback starting is the only way out of this state.
        /// </summary>
        public override bool EvaluateExitCondition()
        {
            if (SpeechEngineSpeaking())
                return true;

            return false;
        }
    }
}
