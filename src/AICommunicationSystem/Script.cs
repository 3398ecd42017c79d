/*
 * Holds an ordered list of communications together with the callback to run when the script
 * finishes. Each New... factory creates one communication, sets its exit flag, appends it and
 * returns it for configuration, so the order of calls is the order of the conversation.
 * CombineScripts appends another script's list after this one.
 */
using System;
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class Script
    {
        public List<Communication> communications = new List<Communication>();

        /// <summary>
        /// Set by the constructor and replaceable through SetOnScriptComplete; the generators pass
        /// their own OnScriptComplete method here.
        /// </summary>
        public Action OnScriptComplete { get; private set; }

        public Script(Action onScriptComplete)
        {
            OnScriptComplete = onScriptComplete;
        }      

        public void SetOnScriptComplete(Action onScriptComplete)
        {
            OnScriptComplete = onScriptComplete;
        }

        /// <summary>
        /// Adds a communication in which the player is evaluated without audible output
        /// </summary>
        public EvaluatorCommunication NewEvaluatorCommunication(bool evaluateCachedTranscription = false)
        {
            var communication = new EvaluatorCommunication();
            // The terminate flag is left at its default of false here, unlike in the other
            // factories.
            communication.evaluateCachedTranscription = evaluateCachedTranscription;
            communications.Add(communication);
            return communication;
        }

        public AtcCommunication NewAtcCommunication(bool terminateOnExit = false)
        {
            var communication = new AtcCommunication();
            communication.terminateScriptOnAtcExit = terminateOnExit;
            communications.Add(communication);
            return communication;
        }

        public PilotCommunication NewPilotCommunication(bool terminateOnExit = false)
        {
            var communication = new PilotCommunication();
            communication.terminateScriptOnAtcExit = terminateOnExit;
            communications.Add(communication);
            return communication;
        }     

        /// <summary>
        /// Unlike the other factories, this one defaults terminateOnExit to true.
        /// </summary>
        public PlayerAutoCommunication NewGenericCommunication(bool terminateOnExit = true)
        {
            var communication = new PlayerAutoCommunication();
            communication.terminateScriptOnAtcExit = terminateOnExit;
            communications.Add(communication);
            return communication;
        }        

        public TrafficCommunication NewTrafficCommunication(bool terminateOnExit = false)
        {
            var communication = new TrafficCommunication();
            communication.terminateScriptOnAtcExit = terminateOnExit;
            communications.Add(communication);
            return communication;
        }

        /// <summary>
        /// Adds the same communication objects rather than copies, so changing one afterwards
        /// affects both scripts; a null argument leaves this script unchanged. The added script's
        /// completion callback is not carried over.
        /// </summary>
        public void CombineScripts(Script addScript)
        {
            if (addScript == null) return;
            foreach (var communication in addScript.communications)
            {
                communications.Add(communication);
            }
        }
    }
}
