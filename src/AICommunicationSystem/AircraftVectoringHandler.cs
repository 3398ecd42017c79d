/*
 * Issues vector headings and the direct clearances that follow them, one aircraft per call.
 * Aircraft are skipped if they are not handleable, lack either vector instruction object, are on
 * the ground, are cleared to the IF, or are cleared to the IAF without a vector-between-legs
 * waypoint. Aircraft that have called the field in sight are also skipped. For the rest, the
 * current vector instruction is ticked against the last one. If it holds an instruction, a
 * VectorInstructionScript is returned and the current instruction is copied into the last one. If
 * it holds none, the aircraft may be cleared direct to its current waypoint, either once its
 * heading lines up or when vectoring ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/Tower/Aircraft Vectoring Handler")]
    public class AircraftVectoringHandler : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.ControlledAircraft[i];
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft))
                    continue;

                var currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
                var stateFlags = aircraft.AircraftStateFlags;
                var currentVectorInstruction = stateFlags.currentVectorInstruction;
                var lastVectorInstruction = stateFlags.lastVectorInstruction;
                if (currentVectorInstruction == null || lastVectorInstruction == null)
                    continue;

                bool hasVectorToNextWaypoint = !currentWaypoint.Equals(Waypoint.invalidWaypoint) && currentWaypoint.isVectorBetweenLegs;
                
                // Being cleared to the IAF only blocks vectoring when the current waypoint does
                // not call for vectors between legs.
                if (aircraft.AircraftData.IsOnGround ||
                    stateFlags.isClearedIf ||
                    (stateFlags.isClearedIaf && !hasVectorToNextWaypoint))
                {
                    continue;
                }
                
                // if the field has been called in sight, don't do any vectoring
                if (stateFlags.calledFieldInSight)
                    continue;

                // check if we are at the waypoint that has enable vectoring between legs
                // and we haven't assigned that instruction yet
                bool resetVectorInstruction = false;
                // Resets the current instruction once per arrival at a vector-between-legs
                // waypoint. hasEnteredVectorBetweenLegs stays true until a direct clearance clears
                // it.
                if (hasVectorToNextWaypoint && !stateFlags.hasEnteredVectorBetweenLegs)
                {
                    // reset the last vector instruction, reset the instruction
                    currentVectorInstruction.ResetInstruction();
                    stateFlags.hasEnteredVectorBetweenLegs = true;
                    // Passed as the last VectorInstructionScript argument when this call reset the
                    // instruction.
                    resetVectorInstruction = true;
                }
                                
                // always tick the current vector instruction
                stateFlags.currentVectorInstruction.OnTick(lastVectorInstruction);
                
                // check we haven't gotten a descent instruction since this was called
                if (stateFlags.waitingCallReadyDescent && !stateFlags.hasDescentInstruction)
                    continue;

                // if we don't have any curremt instruction, but need one? assign it through a direct
                if (!currentVectorInstruction.HasAnyInstruction)
                {
                    var phr = new TextSpeakPhrase(currentWaypoint.nameId, currentWaypoint.nameSpoken);
                    // The aircraft counts as on route when it is in a vector segment, its current
                    // waypoint is in the flight plan, and the vector heading is not -1.
                    bool aircraftIsOnRoute = stateFlags.currentVectorInstruction.IsInVectorSegment &&
                                             currentWaypoint.isInFlightPlan &&
                                             !(stateFlags.currentVectorInstruction.VectorHeading == -1);
                    // True when a direct clearance to this same waypoint is already on record,
                    // which stops the direct from being repeated.
                    bool checkWaypointAssignment = !string.IsNullOrEmpty(stateFlags.clearedDirectWaypointId) &&
                                                   stateFlags.clearedDirectWaypointId == currentWaypoint.nameId;
                    if (aircraftIsOnRoute && !checkWaypointAssignment)
                    {
                        int wpVectorHeading = stateFlags.currentVectorInstruction.VectorHeading;
                        int currentHeading = Mathf.RoundToInt(aircraft.AircraftData.HeadingTrue);

                        // The direct is issued once the true heading is within 5 degrees of the
                        // vector heading. For example, a vector heading of 090 and a current
                        // heading of 093 qualifies. It clears both vector flags and records the
                        // waypoint as the direct target.
                        if (PositionUtilities.ValueWithinBearing(wpVectorHeading, currentHeading, 5))
                        {
                            var directScript =
                                new ClearedDirectScript(aircraft, atcAI, isProxy, phr, currentWaypoint.isTrafficTrackingWaypoint);
                            stateFlags.hasEnteredVectorBetweenLegs = false;
                            stateFlags.wasInVectorInstruction = false;
                            stateFlags.clearedDirectWaypointId = phr.text;
                            return (true, directScript, aircraft);
                        }
                    }
                                    
                    // When a vector segment has ended, wasInVectorInstruction is cleared even if
                    // no direct follows. The direct is only given for a named waypoint while the
                    // aircraft is not on approach, so the chance to give it is not retried.
                    if (!stateFlags.currentVectorInstruction.IsInVectorSegment &&
                        stateFlags.wasInVectorInstruction)
                    {
                        stateFlags.wasInVectorInstruction = false;
                        if (!string.IsNullOrEmpty(currentWaypoint.nameId) &&
                            !stateFlags.isOnApproach)
                        {
                            var directScript =
                                new ClearedDirectScript(aircraft, atcAI, isProxy, phr, currentWaypoint.isTrafficTrackingWaypoint);
                            stateFlags.hasEnteredVectorBetweenLegs = false;
                            stateFlags.clearedDirectWaypointId = phr.text;
                            return (true, directScript, aircraft);
                        }
                    }
                    continue;
                }
                
                // create the vector script
                var script = new VectorInstructionScript(aircraft, atcAI, isProxy, true, true, true, resetVectorInstruction);

                // set us in vector instruction and return the script if we had one
                stateFlags.wasInVectorInstruction = true;
                // we can get away with a shallow copy since we're accessing primitive fields
                lastVectorInstruction.CopyInstruction(currentVectorInstruction);
                // lastVectorInstruction now matches the instruction being announced, and it is
                // what OnTick receives on the next call.
                return (true, script, aircraft);
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            return null;
        }
    }
}
