/*
 * Speech state for speech played on the player's behalf. The mic stays disabled until that
 * playback, and any transcription tied to it, is finished; then control returns to MicReady.
 */
namespace Speech
{
    public class PlayerAutoRespond : SpeechStateBase
    {
        public PlayerAutoRespond(SpeechStateHandler speechStateHandler) : base(speechStateHandler)
        {
            SpeechState = SpeechInputState.PlayerAutoRespond;
        }

        public override void OnStart()
        {
            speechStateHandler.MicDisabledState.SetValue(true);
        }

        public override bool EvaluateExitCondition()
        {
            // Don't exit out of this state until the player announce text is complete
            if (speechStateHandler.IsPlayerAnnounce.Value)
            {
                if (!speechStateHandler.SpeechGenerator.IsReady)
                    return false;

                speechStateHandler.IsPlayerAnnounce.SetValue(false);
                PushNextState = new MicReadyState(speechStateHandler);
                return true;
            }

            // Both conditions must hold: a consumed transcription alone does not exit while the
            // generator is still not ready.
            if (speechStateHandler.SpeechTranscription.Consumed && speechStateHandler.SpeechGenerator.IsReady)
            {
                PushNextState = new MicReadyState(speechStateHandler);
                return true;
            }
            
            return false;
        }
    }
}
