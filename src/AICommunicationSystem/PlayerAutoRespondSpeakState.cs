/*
 * Speaks an automatic player transmission for the current communication and holds the state until
 * the speech system has played it. OnStart picks a random phrase, posts its text as the
 * transcription and raises a speech request. EvaluateExitCondition then watches the speech input
 * state, first for the request to be taken up and then for the PlayerAutoRespond phase to end. At
 * exit, the previous communication, if any, becomes the next one. Without a registered player
 * nothing is spoken and the state exits at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// This is a communication state used for automatic player responses.
    /// </summary>
    public class PlayerAutoRespondSpeakState : CommunicationStateMachine
    {
        private bool hasEnteredSpeechState;

        public PlayerAutoRespondSpeakState(
            Script script,
            Communication thisCommunication,
            Communication lastCommunication,
            ControllerAI atcAI,
            Aircraft aircraft,
            List<ParseEvaluator> failedEvaluators
            ) : 
            base(
                script,
                thisCommunication,
                lastCommunication,
                atcAI,
                aircraft,
                failedEvaluators
                )
        { }

        public override bool EvaluateExitCondition()
        {
			if (!atcAI.IsPlayerRegistered)
			{
				return true;
			}
			
            if (atcAI.SpeechError.Value)
            {
                atcAI.ResetSpeechHandler();
                return true;
            }

            // RequestSubmitted means the request has not been taken up yet, so the state keeps
            // waiting.
            if (atcAI.CommonData.SpeechState.State == Speech.SpeechInputState.RequestSubmitted)
            {
                return false;
            }
            
            if (atcAI.CommonData.SpeechState.State == Speech.SpeechInputState.PlayerAutoRespond)
            {
                hasEnteredSpeechState = true;
                return false;
            }

            // Until PlayerAutoRespond has been seen, any other speech state counts as not yet
            // started, so the state cannot exit before the speech plays.
            if (!hasEnteredSpeechState)
            {
                return false;
            }

            if (lastCommunication != null)
            {
                nextCommunication = lastCommunication;
            }

            return true;
        }

        public override void OnStart()
        {
            nextCommunication = null;
            advanceScript = true;

            // The announce flag is set even when no player is registered.
            atcAI.CommonData.IsPlayerAnnounce.SetValue(true);

			if (!atcAI.IsPlayerRegistered)
			{
				return;
			}

            hasEnteredSpeechState = false;

            PlayerAutoCommunication pac = (PlayerAutoCommunication)thisCommunication;

            TextSpeakPhrase phrase = pac.transmission.ReturnRandomPhrase();
            WorldCoordinate worldCoordinate = atcAI.WorldPos.worldCoord;

            SpeechEngine.SpeechTransmission t = new SpeechEngine.SpeechTransmission(
                phrase,
                SpeechEngine.SpeechTransmission.TransmissionType.Player,
                aircraft.ReturnCharacter(),
                UI.TransmissionLogType.Player,
                0,
                worldCoordinate,
                999f,
                aircraft.SpeaksTree,
                aircraft,
                true
                );

            List<string> words = StringUtilities.ReturnWordsInStringAsList(phrase.text);

            // Posts through PostTranscription, not the PostLastTranscription call that
            // PilotSpeakState uses for its automatic reply.
            atcAI.CommonData.SpeechTranscription.PostTranscription(phrase.text, words, true);

            atcAI.CommonData.OnGenerateSpeechRequest.Invoke(t);
        }

        public override void OnExit() { }

        public override void OnReset() { }

        public override void OnTick() { }
    }
}
