/*
 * Base for the speech states driven by SpeechStateHandler. Each frame the handler ticks the state
 * and calls EvaluateExitCondition; when that returns true, PushNextState names the state to switch
 * to. Subclasses set SpeechState in their constructor and build each successor with the same
 * handler.
 */
using SpeechEngine;

namespace Speech
{
    public abstract class SpeechStateBase : IStateMachine
    {
        public SpeechInputState SpeechState { get; protected set;}
        /// <summary>
        /// Next state chosen by the most recent EvaluateExitCondition call. The handler reads it
        /// only after a true result.
        /// </summary>
        public SpeechStateBase PushNextState { get; protected set; }

        protected SpeechStateHandler speechStateHandler;

        protected SpeechStateBase(SpeechStateHandler speechStateHandler)
        {
            this.speechStateHandler = speechStateHandler;
        }

        public virtual bool EvaluateExitCondition()
        {
            return true;
        }
        public virtual void OnExit()
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnTick()
        {
        }

        /// <summary>
        /// Shared playback check, where ATIS takes priority over the generator. If the generator is
        /// playing with no current request, this returns false and callers keep waiting. Otherwise
        /// the request's transmission type picks PlayerAutoRespond or NonPlayerSpeaking, and every
        /// true result has set PushNextState.
        /// </summary>
        protected bool SpeechEngineSpeaking()
        {
            if (speechStateHandler.AtisPlaying.Value)
            {
                PushNextState = new NonPlayerSpeaking(speechStateHandler);
                return true;
            }

            if (speechStateHandler.SpeechGenerator.IsPlaying)
            {
                if (speechStateHandler.SpeechGenerator.CurrentSpeechRequest == null)
                    return false;

                if (speechStateHandler.SpeechGenerator.CurrentSpeechRequest.transmissionType == SpeechTransmission.TransmissionType.Player)
                {
                    PushNextState = new PlayerAutoRespond(speechStateHandler);
                }
                else
                {
                    PushNextState = new NonPlayerSpeaking(speechStateHandler);
                }

                return true;
            }

            return false;
        }
    }
}
