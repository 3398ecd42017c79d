/*
 * Runs one script of radio exchanges for ControllerAI as a chain of state objects, one per
 * communication. Initialize chooses the state for the first communication by its type; Update
 * ticks it each frame and, once its exit condition holds, exits it and builds the state for the
 * next communication, either one the state returns or the next entry of the base list. The run
 * ends through ControllerAI.CommunicationComplete when the list is used up, an ATC step asks to
 * terminate, the aircraft disappears or the player unregisters. A state may also return a new
 * script, which restarts Initialize.
 */
using System;
using UnityEngine;

using System.Collections.Generic;
using System.Linq;

namespace AICommunicationSystem
{
    public class ControllerAICommunicator : MonoBehaviour
    {
        public enum CommunicationType
        {
            AtcBroadcast,
            Player,
            Traffic,
        }

        [field: SerializeField]
        public Script Script { get; private set; }
        [field: SerializeField]
        public Aircraft CommunicatingAircraft { get; private set; }
        public CommunicationType CommType { get; private set; }
        [SerializeField]
        private ControllerAI atcAI;

        /// <summary>
        /// Changed only through the four methods below; this class never resets them on its own.
        /// </summary>
        public int TransmissionRepeatCount { get; private set; } = 0;
        public int TransmissionFailureCount { get; private set; } = 0;

        public string TranscriptionOnStart { get; private set; } = string.Empty;
        public List<string> TranscriptionWordsOnStart { get; private set; } = new List<string>();

        private CommunicationStateMachine stateMachine = null;
        /// <summary>
        /// The same list object as the script's communications, so a leading pilot line removed for
        /// traffic is gone from it too; scriptIndex walks it whenever a state returns no next
        /// communication.
        /// </summary>
        private List<Communication> baseCommunications = new List<Communication>();
        private Communication thisComm;
        /// <summary>
        /// The last ATC line started, replayed when the player asks for a say-again; it is kept
        /// across scripts.
        /// </summary>
        private Communication lastAtcComm;
        private bool isInitialized;
        private int scriptIndex = 0;
        /// <summary>
        /// A traffic aircraft is marked as finished with its traffic communication only if ATC
        /// spoke during the script.
        /// </summary>
        private bool hasAtcSpoken = false;

        
        /// <summary>
        /// Non-traffic scripts that end on a pilot line get a thank-you evaluator first, and
        /// traffic scripts drop a leading pilot line. An empty result completes at once without
        /// starting any state. Otherwise the transcription is cached and the first state is chosen
        /// by communication type; the first pilot state gets true for both trailing flags, while
        /// later ones get false.
        /// </summary>
        public void Initialize(Script script, Aircraft aircraft, CommunicationType communicationType)
        {
            Script = script;
            CommunicatingAircraft = aircraft;
            CommType = communicationType;
            hasAtcSpoken = false;
            
            bool isTrafficComm = communicationType == CommunicationType.Traffic;
            if (!isTrafficComm && script.communications.Count > 0 && script.communications[^1] is PilotCommunication)
            {
                ThankYouEvaluatorScript.ReturnThankYouEvaluator(ref script, aircraft, atcAI, false);
            }

            scriptIndex = 0;
            baseCommunications = script.communications;

            if (isTrafficComm && script.communications.Count > 0 && script.communications[0] is PilotCommunication)
            {
                script.communications.RemoveAt(0);
            }

            if (script.communications.Count == 0)
            {
                atcAI.CommunicationComplete(Script, true);
                return;
            }

            atcAI.CommonData.SpeechTranscription.CacheTranscription();
            
            thisComm = script.communications.First();
            if (thisComm is EvaluatorCommunication)
            {
                stateMachine = new EvaluatorState(Script, thisComm, null, atcAI, aircraft, new List<ParseEvaluator>());
            }
            else if (thisComm is PlayerAutoCommunication)
            {
                stateMachine = new PlayerAutoRespondSpeakState(Script, thisComm, null, atcAI, aircraft, new List<ParseEvaluator>());
            }
            else if (thisComm is AtcCommunication)
            {
                hasAtcSpoken = true;
                lastAtcComm = thisComm;
                stateMachine = new AtcSpeakState(Script, thisComm, null, atcAI, aircraft, new List<ParseEvaluator>(), isTrafficComm);
            }
            else if (thisComm is PilotCommunication)
            {
                if (isTrafficComm)
                {
                    stateMachine = new TrafficSpeakState(Script, thisComm, thisComm, atcAI, aircraft, new List<ParseEvaluator>());
                }
                else
                {
                    stateMachine = new PilotSpeakState(Script, thisComm, null, atcAI, aircraft, new List<ParseEvaluator>(), true, true);
                }
            }
            else if (thisComm is TrafficCommunication)
            {
                stateMachine = new TrafficSpeakState(Script, thisComm, null, atcAI, aircraft, new List<ParseEvaluator>());
            }

            if (isTrafficComm && aircraft != null)
            {
                aircraft.AircraftStateFlags.trafficCommunicationStarted = true;
            }
            stateMachine.OnStart();
            isInitialized = true;
        }
        
        /// <summary>
        /// Replaces the running state with a player auto-respond state for nextComm. For a
        /// say-again, the previous communication is the last ATC line, or the current one if there
        /// is none, marked as a repeat; otherwise the current communication is passed with isRepeat
        /// set false.
        /// </summary>
        public void SubmitPlayerAction(Aircraft aircraft, Communication nextComm, PlayerAction playerAction)
        {
            if (isInitialized) stateMachine.OnExit();
            Communication comm = playerAction.sayAgainAction ? (lastAtcComm ?? thisComm) : thisComm;
            comm.isRepeat = playerAction.sayAgainAction;
            stateMachine = new PlayerAutoRespondSpeakState(Script, nextComm, comm, atcAI, aircraft, new List<ParseEvaluator>());
            stateMachine.OnStart();
        }

        public void IterateRepeatCount() => TransmissionRepeatCount++;
        public void ResetRepeatCount() => TransmissionRepeatCount = 0;
        public void IterateFailureCount() => TransmissionFailureCount++;
        public void ResetFailureCount() => TransmissionFailureCount = 0;

        /// <summary>
        /// Stops quietly once the controller is back to Evaluating, which means the run was
        /// completed elsewhere. A missing aircraft ends the run without firing OnScriptComplete; a
        /// player run whose player unregistered clears response actions and ends normally.
        /// </summary>
        void Update()
        {
            if (!isInitialized) return;
            // state reset
            if (atcAI.State == ControllerAI.AIState.Evaluating)
            {
                isInitialized = false;
                return;
            }
            // if aircraft unregistered, end script
            if (CommType != ControllerAICommunicator.CommunicationType.AtcBroadcast && CommunicatingAircraft == null)
            {
                atcAI.CommunicationComplete(Script, false);
                return;
            }
            if (CommType == CommunicationType.Player && !atcAI.IsPlayerRegistered)
            {
                atcAI.CommonData.ActionStack.ClearResponseActions();
                atcAI.CommunicationComplete(Script, true);
                return;
            }
            
            bool isTrafficComm = CommType == CommunicationType.Traffic;
            // tick state machine logic
            stateMachine.OnTick();
            // evaluate exit condition
            if (!stateMachine.EvaluateExitCondition()) return;

            // exit state machine
            stateMachine.OnExit();

            // if atc terminateOnExit is set
            if ((thisComm is AtcCommunication || thisComm is PlayerAutoCommunication) && thisComm.terminateScriptOnAtcExit)
            {
                // reply to pilot was last part, terminating script
                atcAI.CommunicationComplete(Script, true);
                return;
            }

            // grab next communication
            (bool stateMachineFin, Communication nextComm, List<ParseEvaluator> newEvaluators, Script newScript) = stateMachine.ReturnNextCommunication();
            // A state can branch into another script; the communicator reinitializes with it,
            // keeping the same aircraft and type, and the pending evaluators are dropped.
            if (newScript != null && newScript.communications.Count > 0)
            {
                newEvaluators.Clear();
                Initialize(newScript, CommunicatingAircraft, CommType);
                return;
            }
            // reached end of script, terminating script
            if (nextComm == null)
            {
                // A finished state that returns no next line advances scriptIndex. Example: with
                // three base communications and scriptIndex 2, it becomes 3 and the run ends. If
                // the state did not report finished, the entry at the current index is started
                // again.
                if(stateMachineFin)
                {
                    scriptIndex++;
                    // back to normal operation, reset transcription
                    if (CommType == CommunicationType.Player && atcAI.IsPlayerRegistered)
                    {
                        atcAI.CommonData.SpeechTranscription.ClearTranscription();
                    }
                }

                if (scriptIndex >= baseCommunications.Count)
                {
                    if (isTrafficComm && hasAtcSpoken && CommunicatingAircraft != null)
                    {
                        CommunicatingAircraft.AircraftStateFlags.trafficCommunicationComplete = true;
                    }
                    atcAI.CommunicationComplete(Script, true);
                    return;
                }
                else
                {
                    nextComm = baseCommunications[scriptIndex];
                }
            }

            // initialize communication
            if (nextComm is EvaluatorCommunication)
            {
                // The next state is chosen by type as in Initialize, now with thisComm as the
                // previous communication; later pilot states get false for both trailing flags.
                stateMachine = new EvaluatorState(Script, nextComm, thisComm, atcAI, CommunicatingAircraft, newEvaluators);
            }
            else if (nextComm is PlayerAutoCommunication)
            {
                stateMachine = new PlayerAutoRespondSpeakState(Script, nextComm, null, atcAI, CommunicatingAircraft, newEvaluators);
            }
            else if (nextComm is AtcCommunication)
            {
                hasAtcSpoken = true;
                lastAtcComm = nextComm;
                stateMachine = new AtcSpeakState(Script, nextComm, thisComm, atcAI, CommunicatingAircraft, newEvaluators, isTrafficComm);
            }
            else if (nextComm is PilotCommunication)
            {
                if (isTrafficComm)
                {
                    stateMachine = new TrafficSpeakState(Script, nextComm, thisComm, atcAI, CommunicatingAircraft, newEvaluators);
                }
                else
                {
                    stateMachine = new PilotSpeakState(Script, nextComm, thisComm, atcAI, CommunicatingAircraft, newEvaluators, false, false);
                }
            }
            else if (nextComm is TrafficCommunication)
            {
                stateMachine = new TrafficSpeakState(Script, nextComm, thisComm, atcAI, CommunicatingAircraft, newEvaluators);
            }
            stateMachine.OnStart();
            // thisComm moves only after the new state starts, so the constructors above still
            // receive the line just finished as the previous one.
            thisComm = nextComm;
        }
    }
}
