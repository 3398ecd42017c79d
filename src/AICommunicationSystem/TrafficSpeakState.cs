/*
 * Plays a non-player traffic transmission and holds the state until it has been spoken, then may
 * switch to the first action's success script. OnStart turns a PilotCommunication into a
 * TrafficCommunication using its first action's phrase, or uses a TrafficCommunication directly.
 * With no registered player it only waits as long as the phrase would take to say. Otherwise it
 * raises a traffic speech request, and EvaluateExitCondition waits for the NonPlayerSpeaking phase
 * to start and end. Both normal exits call TryPushScriptOnSuccess.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// This is a communication state used for traffic communications.
    /// </summary>
    public class TrafficSpeakState : CommunicationStateMachine
    {
        private bool hasEnteredSpeechState;

        public TrafficSpeakState(
            Script script,
            Communication thisCommunication,
            Communication lastCommunication,
            ControllerAI atcAI,
            Aircraft aircraft,
            List<ParseEvaluator> failedEvaluators
            ) : base(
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
            if (useNotOnFrequencyWait)
            {
                // Silent path: for example, a 3 s delay started at 50 s ends on the first check at
                // or after 53 s.
                if ((Time.time - notOnFrequencyWaitTime) < notOnFrequencyWaitDuration)
                {
                    return false;
                }

                TryPushScriptOnSuccess();
                return true;
            }

            // A speech error exits without pushing the success script.
            if (atcAI.SpeechError.Value)
            {
                atcAI.ResetSpeechHandler();
                return true;
            }

            if (atcAI.CommonData.SpeechState.State == Speech.SpeechInputState.NonPlayerSpeaking)
            {
                hasEnteredSpeechState = true;
                return false;
            }

            // Prevents exiting before the speech system has started this transmission.
            if (!hasEnteredSpeechState)
            {
                return false;
            }

            TryPushScriptOnSuccess();
            return true;
        }

        public override void OnStart()
        {
            nextCommunication = null;
            advanceScript = true;

            TrafficCommunication tc = null;

            // Down-converting a pilot communication uses only a random phrase from its first
            // action.
            if (thisCommunication is PilotCommunication)
            {
                PilotCommunication pc = (PilotCommunication)thisCommunication;

                if (pc.HasActions)
                {
                    TextSpeakPhrase ph = pc.playerActions[0].transmission.ReturnRandomPhrase();
                    tc = new TrafficCommunication();
                    tc.transmission.NewPhrase(ph);
                }
            }
            else if (thisCommunication is TrafficCommunication)
            {
                tc = (TrafficCommunication)thisCommunication;
            }

            // With no usable communication the error is logged and no wait or speech is set up;
            // useNotOnFrequencyWait keeps whatever value it already had.
            if (tc == null)
            {
                EventLogger.LogError($"Communication {thisCommunication} tried to down convert and failed!");
                return;
            }

            TextSpeakPhrase phrase = tc.transmission.ReturnRandomPhrase();

            useNotOnFrequencyWait = !atcAI.IsPlayerRegistered;

            if (useNotOnFrequencyWait)
            {
                notOnFrequencyWaitDuration = StringUtilities.CalculateSpokenDelayForStringSeconds(phrase.speak, atcAI.CommonData);
                notOnFrequencyWaitTime = Time.time;
                return;
            }

            hasEnteredSpeechState = false;
            WorldCoordinate worldCoordinate = atcAI.WorldPos.worldCoord;

            var distance = atcAI.IsCenter ? 100 : 20;

            SpeechEngine.SpeechTransmission t = new SpeechEngine.SpeechTransmission(
                phrase,
                SpeechEngine.SpeechTransmission.TransmissionType.Traffic,
                aircraft.ReturnCharacter(),
                UI.TransmissionLogType.Traffic,
                aircraft.RadioProperties.AudioSnapshotIndex,
                worldCoordinate,
                distance,
                aircraft.SpeaksTree,
                aircraft,
                true
                );

            // Static and tone settings come from the aircraft's radio properties and are applied
            // before the request is raised.
            t.staticIntensityIndex = aircraft.RadioProperties.StaticIntensity;
            t.useAudioTone = aircraft.RadioProperties.UseAudioTone;
            atcAI.CommonData.OnGenerateSpeechRequest.Invoke(t);
        }

        public override void OnExit() { }

        public override void OnReset() { }

        public override void OnTick() { }

        /// <summary>
        /// Only a PilotCommunication with actions can push a script, and only its first action's
        /// script is used; callers ignore the returned bool.
        /// </summary>
        private bool TryPushScriptOnSuccess()
        {
            if (thisCommunication is PilotCommunication)
            {
                PilotCommunication pc = (PilotCommunication)thisCommunication;

                if (pc.HasActions)
                {
                    PlayerAction act = pc.playerActions[0];

                    if (act.pushScriptOnSuccess != null)
                    {
                        if (aircraft.IsPlayer)
                        {
                            atcAI.OnSpeechRecognized.Invoke();
                        }

                        overrideBaseScript = act.pushScriptOnSuccess.GenerateScript();
                        atcAI.StateMachine.ResetRepeatCount();

                        return true;
                    }
                }
            }

            return false;
        }
    }
}
