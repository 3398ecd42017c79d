/*
 * Turns SID and STAR waypoint speed restrictions into spoken speed instructions, one aircraft per
 * call. Aircraft that cannot be handled, have no plan, are waiting to call ready for descent, are
 * going around, or are cleared to the IAF or IF are skipped. A current waypoint without a
 * restriction clears a previously entered one by setting assignedSpeed and instructionOnSpeed to
 * -1. When the aircraft is outside a SID or STAR restriction, the restricted speed is assigned and
 * spoken. instructionOnSpeed records the speed last spoken, so the same value is not announced
 * twice.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/General/Aircraft Speed Handler")]
    public class AircraftSpeedHandler : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // loop through all controlled aircraft
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.ControlledAircraft[i];
                var stateFlags = aircraft.AircraftStateFlags;
                // don't handle aircraft we are not in contact with
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft) || !stateFlags.hasFlightPlan 
                                                                || stateFlags.waitingCallReadyDescent || stateFlags.isGoingAround || 
                                                                stateFlags.isClearedIaf || stateFlags.isClearedIf)
                    continue;
                
                var waypoint = aircraft.WaypointPath.CurrentWaypoint;
                if (waypoint.Equals(Waypoint.invalidWaypoint))
                    continue;
                if (!waypoint.HasSpeedRestriction)
                {
                    // Clears both speeds to -1 and returns an instruction only if a restriction
                    // was entered earlier; otherwise the aircraft is simply skipped.
                    if (stateFlags.hasEnteredSpeedRestriction)
                    {
                        stateFlags.assignedSpeed = -1;
                        stateFlags.instructionOnSpeed = -1;
                        // if we were on a star and no longer have a restriction, clear it
                        var script = new VectorInstructionScript(aircraft, atcAI, isProxy, false, false, true, false);
                        return (true, script, aircraft);
                    }
                    
                    continue;
                }
                // Restrictions on waypoints that belong to neither a SID nor a STAR are ignored.
                if (!waypoint.isSid && !waypoint.isStar)
                    continue;
                
                // check for star speed restrictions
                int currentKnots = UnityEngine.Mathf.RoundToInt(aircraft.AircraftData.AirSpeedKnots);
                bool outsideWindow = false;
                // An At restriction always counts as outside the window. AtAbove is outside when
                // the aircraft is slower than the restriction, and AtBelow when it is faster. For
                // example, with AtBelow 250 at 262 knots the window is broken and 250 is assigned.
                // Other restriction types leave outsideWindow false.
                switch (waypoint.speedRestrictionType)
                {
                    case Waypoint.SpeedRestriction.At:
                        outsideWindow = true;
                        break;
                    case Waypoint.SpeedRestriction.AtAbove:
                        outsideWindow = currentKnots < waypoint.speedRestriction;
                        break;
                    case Waypoint.SpeedRestriction.AtBelow:
                        outsideWindow = currentKnots > waypoint.speedRestriction;
                        break;
                }

                if (!outsideWindow)
                    continue;
                // we are outside the window, assign the new speed
                stateFlags.assignedSpeed = waypoint.speedRestriction;
                // assignedSpeed is written even when the instruction is skipped. The skip happens
                // when instructionOnSpeed already equals it, which prevents repeating the same
                // speed.
                if (stateFlags.instructionOnSpeed == stateFlags.assignedSpeed)
                    continue;

                stateFlags.hasEnteredSpeedRestriction = true;
                stateFlags.instructionOnSpeed = stateFlags.assignedSpeed;
                var speedScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, false, true, false);
                return (true, speedScript, aircraft);
            }
            
            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAi,
            CommonData commonData)
        {
            return null;
        }
    }
}
