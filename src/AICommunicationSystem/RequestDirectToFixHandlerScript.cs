/*
 * Decides how the controller answers a pilot's request to fly direct to a fix. It runs a fixed
 * series of checks and returns a one-line controller script at the first one that fails. The
 * checks are: the fix is already current, the fix is behind, the aircraft is being vectored, a
 * STAR or approach fix is requested before a descent, the fix is over 200 miles away, or a STAR
 * fix is over 50 miles away after a descent. A final check refuses an approach fix or a route that
 * passes waypoints outside the flight plan. Only if every check passes does the controller ask for
 * confirmation. An affirmative reply pushes DoDirectToFixScript, which makes the path change.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AICommunicationSystem
{
    public class RequestDirectToFixHandlerScript : ScriptGenerator
    {
        private Waypoint requestFix;

        public RequestDirectToFixHandlerScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Waypoint requestFix) : base(targetAircraft, controllerAI, isProxy)
        {
            this.requestFix = requestFix;
        }

        public override Script GenerateScript()
        {
            CommonData data = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);
            
            // The full flight-plan path is used for the behind check, which scans it from the
            // start.
            WaypointPath waypointPath = TargetAircraft.FlightPlan.ReturnCompletePath();
            Waypoint currentFix = TargetAircraft.WaypointPath.CurrentWaypoint;

            // if the current way point is the one the aircraft wants direct to
            if (currentFix.nameId == requestFix.nameId)
            {
                atcComm = script.NewAtcCommunication();

                atcComm.transmission.NewPhrase(
                        callsignText + ", " + requestFix.nameId +
                        " is your current waypoint. Continue direct " + requestFix.nameId + ".",
                        callsignSpoken + ", " + requestFix.nameSpoken +
                        " is your current waypoint. Continue direct " + requestFix.nameSpoken + ".");
                
                return script;
            }
            
            // check if behind
            bool isBehind = true;
            
            // Whichever fix appears first in the path decides the result. Example: for path A, B,
            // C, D with C current, a request for B meets B first, so isBehind stays true. A
            // request for D meets C first, so it becomes false. If neither fix is found, the
            // request is treated as behind.
            foreach (Waypoint waypoint in waypointPath.Waypoints)
            {
                if (waypoint.nameId == requestFix.nameId)
                    break;

                if (waypoint.nameId == currentFix.nameId)
                {
                    isBehind = false;
                    break;
                }
            }

            if (isBehind)
            {
                atcComm = script.NewAtcCommunication();

                atcComm.transmission.NewPhrase(
                        callsignText + ", " + requestFix.nameId +
                        " is behind you. Unable direct " + requestFix.nameId + ".",
                        callsignSpoken + ", " + requestFix.nameSpoken +
                        " is behind you. Unable direct " + requestFix.nameSpoken + ".");
                
                return script;
            }
            
            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;
            
            // if aircraft is currently being vectored... for now unable
            if (stateFlags.currentVectorInstruction.IsInVectorSegment)
            {
                atcComm = script.NewAtcCommunication();

                atcComm.transmission.NewPhrase(
                        callsignText + ", you're currently being vectored, unable " + requestFix.nameId +
                        " at this time.",
                        callsignSpoken + ", you're currently being vectored, unable " + requestFix.nameSpoken +
                        " at this time.");
                
                return script;
            }
            
            // check if the aircraft has a descent command or not
            if (!stateFlags.hasDescentInstruction)
            {
                // Without a descent instruction, only STAR and approach fixes are refused here.
                // Route fixes go on to the distance checks.
                if (requestFix.isStar || requestFix.isApproach) // if the request is a star or approach
                {
                    string procedureTypeText = requestFix.isStar ? "STAR" : "approach";
                    atcComm = script.NewAtcCommunication();

                    atcComm.transmission.NewPhrase(
                            callsignText + ", you have not yet been cleared for your descent and " +
                            requestFix.nameId + " is part of your " + procedureTypeText + ". Unable direct " +
                            requestFix.nameId + " at this time.",
                            callsignSpoken + ", you have not yet been cleared for your descent and " +
                            requestFix.nameSpoken + " is part of your " + procedureTypeText + ". Unable direct " +
                            requestFix.nameSpoken + " at this time.");
                    
                    return script;
                }
            }
            
            // if the distance between the waypoints and more than 200 miles, decline due to being too far away
            float distanceToWaypoint =
                TransformUtilities.WorldCoordDistanceMilesFloat(TargetAircraft.WorldPosition.worldCoord,
                    requestFix.worldPos.worldCoord);

            // The distance is in miles and the test is strict, so a fix exactly 200 miles away
            // passes this check.
            if (distanceToWaypoint > 200)
            {
                atcComm = script.NewAtcCommunication();

                atcComm.transmission.NewPhrase(
                        callsignText + ", " + requestFix.nameId +
                        " is too far from your current position to allow safe sequencing. Unable direct " +
                        requestFix.nameId + " at this time.",
                        callsignSpoken + ", " + requestFix.nameSpoken +
                        " is too far from your current position to allow safe sequencing. Unable direct " +
                        requestFix.nameSpoken + " at this time.");
                
                return script;
                
            }

            // if already in STAR and the fix being requested is part of that STAR... no more than 50 miles
            if (stateFlags.hasDescentInstruction)
            {
                // This tighter limit applies only after a descent instruction, when the plan has a
                // STAR and the fix is a STAR fix. Example: a STAR fix 120 miles away passes the
                // 200-mile check but is refused here.
                if (TargetAircraft.FlightPlan.planHasStar && requestFix.isStar && distanceToWaypoint > 50)
                {
                    TextSpeakPhrase starPhrase = TargetAircraft.FlightPlan.assignedStar.ProcedureName;
                    atcComm = script.NewAtcCommunication();

                    atcComm.transmission.NewPhrase(
                            callsignText + ", I need you following the " + starPhrase.text + "; " +
                            requestFix.nameId +
                            " would take you off track too far to allow safe sequencing. Unable direct " + requestFix.nameId +
                            " at this time.",
                            callsignSpoken + ", I need you following the " + starPhrase.speak + "; " +
                            requestFix.nameSpoken + 
                            " would take you off track too far to allow safe sequencing. Unable direct " + requestFix.nameSpoken +
                            " at this time.");
                    
                    return script;
                }
                
            }
            
            // if it would require the aircraft to deviate from its flight path... no (requesting the current fix)
            WaypointPath modifiedPath = TargetAircraft.FlightPlan.ReturnCompletePath();
            // A separate copy of the path is indexed at the current fix, so the scan below starts
            // at the aircraft's present position.
            modifiedPath.SetIndexFromSampleId(currentFix.nameId);

            bool offPath = false;
            
            // Waypoints are checked from the current fix up to the requested fix. Any waypoint on
            // the way that is not in the flight plan marks the request as off path. If the
            // requested fix never appears, the loop runs to the end of the path.
            for (int i = modifiedPath.WaypointIndex; i < modifiedPath.Waypoints.Count; i++)
            {
                Waypoint waypoint = modifiedPath.Waypoints[i];
                
                if (waypoint.nameId == requestFix.nameId)
                    break;

                if (!waypoint.isInFlightPlan)
                {
                    offPath = true;
                    break;
                }
                    
            }

            // Approach fixes that reach this point are refused even when the route to them stays
            // on the flight plan.
            if (offPath || requestFix.isApproach)
            {
                atcComm = script.NewAtcCommunication();

                atcComm.transmission.NewPhrase(
                        callsignText + ", I need you following your flight plan right now. Unable direct " +
                        requestFix.nameId + " at this time.",
                        callsignSpoken + ", I need you following your flight plan right now. Unable direct " +
                        requestFix.nameSpoken + " at this time.");

                return script;
            }
            
            atcComm = script.NewAtcCommunication();
            
            atcComm.transmission.NewPhrase(
                callsignText + ", confirm direct to " + requestFix.nameId + "?",
                callsignSpoken + ", confirm direct to " + requestFix.nameSpoken + "?");
            
            pilotComm = script.NewPilotCommunication();
            
            action = pilotComm.NewAction(TargetAircraft, data,
                "Affirmative",
                true,
                "Affirmative, " + callsignText + ".",
                "Affirmative, " + callsignSpoken + ".");
            
            // Any one of these keyword variants counts as an affirmative reply. Each keyword is
            // given the callsign number.
            evaluator = action.parseEntry.NewEvaluator();
            
            evaluator.NewKeyword("affirmative", KeywordParseRule.Exact, callsignNumber);
            evaluator.NewKeyword("affirm", KeywordParseRule.Exact, callsignNumber);
            evaluator.NewKeyword("afirm", KeywordParseRule.Exact, callsignNumber);
            evaluator.NewKeyword("yes", KeywordParseRule.Exact, callsignNumber);

            // This prompt asks the pilot to repeat the confirmation. It is attached only to the
            // affirmative evaluator.
            evaluator.atcResponse.NewPhrase(
                callsignText + ", I didn't get that, say again confirmation direct " + requestFix.nameId + ".",
                callsignSpoken + ", I didn't get that, say again confirmation direct " + requestFix.nameSpoken + ".");
            
            // The clearance is built with isProxy set to false, regardless of this script's own
            // IsProxy value.
            action.pushScriptOnSuccess =
                new DoDirectToFixScript(TargetAircraft, ControllerAI, false, requestFix);

            // The negative action pushes no follow-up script, so declining ends the exchange with
            // the path left unchanged.
            action = pilotComm.NewAction(TargetAircraft, data,
                "Negative",
                true,
                "Negative, " + callsignText + ".",
                "Negative, " + callsignSpoken + ".");
            
            evaluator = action.parseEntry.NewEvaluator();
            
            evaluator.NewKeyword("negative", KeywordParseRule.Exact, callsignNumber);
            evaluator.NewKeyword("no", KeywordParseRule.Exact, callsignNumber);

            return script;
        }
    }
}
