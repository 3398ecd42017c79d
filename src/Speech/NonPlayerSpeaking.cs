/*
 * Speech state used while ATIS or non-player speech is playing. The mic stays disabled, and the
 * exit rule depends on whether ATIS was playing when the state began.
 */
namespace Speech
{
    public class NonPlayerSpeaking : SpeechStateBase
    {
        public NonPlayerSpeaking(SpeechStateHandler speechStateHandler) : base(speechStateHandler)
        {
            SpeechState = SpeechInputState.NonPlayerSpeaking;
        }

        /// <summary>
        /// Captured once in OnStart, so the exit rule stays fixed for this state's lifetime even if
        /// ATIS starts later.
        /// </summary>
        private bool wasAtisSpeaking;

        public override void OnStart()
        {
            speechStateHandler.MicDisabledState.SetValue(true);
            wasAtisSpeaking = speechStateHandler.AtisPlaying.Value;
        }

        public override bool EvaluateExitCondition()
        {
            // On the ATIS path the generator and transcription are ignored; the state waits only
            // for ATIS to stop.
            if (wasAtisSpeaking)
            {
                if (!speechStateHandler.AtisPlaying.Value)
                {
                    PushNextState = new MicReadyState(speechStateHandler);
                    return true;
                }
            }
            else
            {
                // On the other path a pending transcription takes precedence over the generator
                // becoming ready.
                if (speechStateHandler.AwaitingTranscription.Value)
                {
                    PushNextState = new AwaitingTranscription(speechStateHandler);
                    return true;
                }

                if (speechStateHandler.SpeechGenerator.IsReady)
                {
                    PushNextState = new MicReadyState(speechStateHandler);
                    return true;
                }
            }

            return false;
        }
    }
}
