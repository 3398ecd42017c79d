/*
 * Asks the pilot for the fix name after a direct-to request. When failureToUnderstand is set, it
 * uses "say again" wording instead. One pilot choice is built for each waypoint in the complete
 * path that is in the flight plan and is neither a go-around nor a runway waypoint. Automatic
 * responding is turned off for this step. The evaluator step that follows pushes
 * RequestDirectToFixEvaluatorScript with both flags set to true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AICommunicationSystem
{
    public class RequestDirectToFixSayWaypointScript : ScriptGenerator
    {
        private bool failureToUnderstand;

        public RequestDirectToFixSayWaypointScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool failureToUnderstand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.failureToUnderstand = failureToUnderstand;
        }

        public override Script GenerateScript()
        {
            CommonData data = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);
            
            if (failureToUnderstand)
            {
                atcComm = script.NewAtcCommunication();
    
                // Two alternative wordings are added to the same transmission in the retry case.
                // The first request gets a single wording.
                atcComm.transmission.NewPhrase(
                    callsignText + ", you broke up, say again fix name.",
                    callsignSpoken + ", you broke up, say again fix name.");
                
                atcComm.transmission.NewPhrase(
                    callsignText + ", I didn't get the fix name, say again.",
                    callsignSpoken + ", I didn't get the fix name, say again.");
            }
            else
            {
                atcComm = script.NewAtcCommunication();
    
                atcComm.transmission.NewPhrase(
                    callsignText + ", roger, say fix name.",
                    callsignSpoken + ", roger, say fix name.");
            }

            pilotComm = script.NewPilotCommunication();
            pilotComm.suppressAutoRespond = true;

            List<Waypoint> waypoints = new List<Waypoint>();
            
            // Waypoints are collected into a list first, so only flight-plan fixes that are not
            // go-around or runway points become choices. If none qualify, the pilot communication
            // has no actions.
            foreach (Waypoint waypoint in TargetAircraft.FlightPlan.ReturnCompletePath(false).Waypoints)
            {
                if (waypoint.isInFlightPlan && !waypoint.isGoAround && !waypoint.isRunway)
                    waypoints.Add(waypoint);
            }

            foreach (Waypoint waypoint in waypoints)
            {

                // Each action is keyed by the waypoint's nameId, and its text and speech are the
                // full direct-to request for that fix.
                action = pilotComm.NewAction(TargetAircraft, data,
                    waypoint.nameId,
                    true,
                    "Request direct to " + waypoint.nameId + ", " + callsignText + ".",
                    "Request direct to " + waypoint.nameSpoken + ", " + callsignSpoken + ".");

                action.cacheTranscription = true;
                
                evaluator = action.parseEntry.NewEvaluator();
            }

            EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication();
            evaluatorComm.pushScriptOnStart =
                new RequestDirectToFixEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, true, true);
            
            
            return script;
        }
    }
}
