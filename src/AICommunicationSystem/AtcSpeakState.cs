/*
 * A controller's spoken turn in a scripted radio exchange. OnStart picks a random phrase and
 * either sends a speech request or, when the player is not registered with this controller, starts
 * a timer as long as the phrase would take to say. EvaluateExitCondition then polls either that
 * timer or the shared speech state until playback has started and finished. OnExit clears the
 * player's transcription, keeps repeats from advancing the script and pushes any info box items.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SpeechEngine;
using UI;
using UnityEngine;

namespace AICommunicationSystem {
    public class AtcSpeakState : CommunicationStateMachine
    {
        /// <summary>
        /// Set once the speech state reads NonPlayerSpeaking, so the idle state seen before
        /// playback begins does not end the turn early.
        /// </summary>
        private bool hasEnteredSpeechState;
        private bool isTrafficCommunication;
        public AtcSpeakState(Script script, Communication thisCommunication, Communication lastCommunication, ControllerAI atcAI, Aircraft aircraft, List<ParseEvaluator> failedEvaluators, bool isTrafficCommunication) : base(script, thisCommunication, lastCommunication, atcAI, aircraft, failedEvaluators)
        {
            this.isTrafficCommunication = isTrafficCommunication;
        }

        public override bool EvaluateExitCondition()
        {
            // With no registered player nothing is voiced; the turn just lasts as long as speaking
            // the phrase would take, then exits.
            if (useNotOnFrequencyWait) {
                if (Time.time - notOnFrequencyWaitTime < notOnFrequencyWaitDuration) { return false; }
                else { return true; }
            }

            // A speech error resets the handler and ends the turn at once, so the machine does not
            // wait on playback that will not come.
            if (atcAI.SpeechError.Value) {
                atcAI.ResetSpeechHandler();
                return true;
            }
            if (atcAI.CommonData.SpeechState.State == Speech.SpeechInputState.RequestSubmitted) {
                return false;
            }
            if (atcAI.CommonData.SpeechState.State == Speech.SpeechInputState.NonPlayerSpeaking) {
                hasEnteredSpeechState = true;
                return false;
            }
            // Any other state ends the turn only after speaking was seen, which is how the end of
            // playback is detected.
            if (!hasEnteredSpeechState) { return false; }
            return true;         
        }

        public override void OnStart()
        {
            nextCommunication = null;
            // The script moves forward only when no parse evaluators failed on the previous
            // exchange.
            advanceScript = failedEvaluators.Count == 0;
            var phraseObject = ((AtcCommunication)thisCommunication).transmission.ReturnRandomPhrase();
            useNotOnFrequencyWait = !atcAI.IsPlayerRegistered;
            if (useNotOnFrequencyWait) {
                // Wait length is derived from the phrase text, so longer phrases hold the
                // unregistered turn longer.
                notOnFrequencyWaitDuration = StringUtilities.CalculateSpokenDelayForStringSeconds(phraseObject.speak, atcAI.CommonData);
                notOnFrequencyWaitTime = Time.time;
                return;
            }
            
            hasEnteredSpeechState = false;
            var coord = atcAI.WorldPos.worldCoord;
            // Center controllers use a reach of 100 and others 20 when the transmission is
            // created.
            var radius = atcAI.IsCenter ? 100 : 20;
            var speechTransmission = new SpeechTransmission(phraseObject, SpeechTransmission.TransmissionType.ATC, atcAI.Character, TransmissionLogType.ATC, atcAI.RadioProperties.AudioSnapshotIndex, coord, radius, atcAI.SpeaksTree, aircraft, true, "", 0, false, atcAI.BackgroundChatterIndex);
            speechTransmission.staticIntensityIndex = atcAI.RadioProperties.StaticIntensity;
            speechTransmission.useAudioTone = false;
            atcAI.CommonData.OnGenerateSpeechRequest.Invoke(speechTransmission);
        }

        public override void OnExit()
        {

            // Get rid of any transcriptions that might still be around (only do it for our player callsign)
            if (aircraft is PlayerAircraft) {
                atcAI.CommonData.SpeechTranscription.ClearTranscription();
            }
            
            // A repeated transmission never advances the script and skips the info box update
            // below.
            if (thisCommunication.isRepeat) {
                advanceScript = false;
                return;
            }
            // Traffic calls leave the info box alone; only a direct transmission with at least one
            // item raises the update event.
            if (isTrafficCommunication) { return; }

            var localComm = (AtcCommunication)thisCommunication;
            if (localComm.infoBoxItemData.infoBoxItems.Count > 0) {
                atcAI.OnUpdateInfoBoxItems.Invoke(localComm.infoBoxItemData);
            }
        }
        

        public override void OnReset()
        {
            
        }

        public override void OnTick()
        {
            
        }
    }
}
