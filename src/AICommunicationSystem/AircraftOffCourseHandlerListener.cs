/*
 * Watches player aircraft for drifting off the leg between their last and current waypoint, and
 * answers player questions about the next fix. For each announced player aircraft that is not
 * under vectors, OnEvaluate projects the aircraft onto that leg. Within the first 60% of the leg,
 * if the aircraft is 10 miles or more from that point, it returns one OffCourseScript. The
 * hasSpokenOffCourse flag then holds the call back until the aircraft comes within 10 miles or is
 * vectored. Pending NextFixRequest or HeadingToFixRequest entries are answered only when no
 * aircraft needs an off-course call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/General/Aircraft Off Course Handler")]
    public class AircraftOffCourseHandlerListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.ControlledAircraft[i];
                if (!atcAI.ReturnAircraftAnnounced(aircraft) || !aircraft.IsPlayer)
                    continue;
                var path = aircraft.WaypointPath;
                // Aircraft whose path index is still 0 are skipped.
                if (path.WaypointIndex == 0)
                    continue;
                // vector aircraft are most likely off course
                var stateFlags = aircraft.AircraftStateFlags;
                // Being under vectors re-arms the off-course call, so drifting after the vectors
                // end can be reported again.
                if (stateFlags.currentVectorInstruction.IsInVectorSegment)
                {
                    stateFlags.hasSpokenOffCourse = false;
                    continue;
                }

                // The leg check applies only to plans with a STAR, or to aircraft that have not
                // yet been given a descent instruction.
                if (aircraft.FlightPlan.planHasStar || !stateFlags.hasDescentInstruction)
                {
                    var lastWp = path.LastWaypoint;
                    var currentWp = path.CurrentWaypoint;
                    if (lastWp.Equals(Waypoint.invalidWaypoint) || currentWp.Equals(Waypoint.invalidWaypoint))
                        continue;
                    // Both ends of the leg must be valid flight-plan waypoints; legs involving a
                    // waypoint outside the plan are not checked.
                    if (!lastWp.isInFlightPlan || !currentWp.isInFlightPlan)
                        continue;

                    // progressAlong is the aircraft's fraction of the way from the last waypoint
                    // to the current one. A value of 0, or anything above 0.6, skips the check.
                    // For example, an aircraft at 0.3 along the leg is tested, while one at 0.7 is
                    // left alone.
                    float progressAlong = TransformUtilities.ReturnPercentAlongPath(
                        lastWp.worldPos.Position, currentWp.worldPos.Position, aircraft.WorldPosition.Position);
                    // don't handle off course aircraft behind the last passed waypoint
                    if (progressAlong == 0 || progressAlong > .6f)
                        continue;
                    
                    // grab the ideal spot aircraft *should* be
                    WorldCoordinate pointAlongPath = TransformUtilities.InverseTransformCoord(
                        TransformUtilities.PointAlongPath(lastWp.worldPos.Position, currentWp.worldPos.Position,
                            aircraft.WorldPosition.Position), atcAI.CommonData.PlayerData);
                    // is the aircraft 10 or more miles away from the ideal path?
                    float distance = TransformUtilities.WorldCoordDistanceMilesFloat(
                        aircraft.WorldPosition.worldCoord, pointAlongPath);
                    // Coming back within 10 miles of the leg re-arms the call for a later drift.
                    if (distance < 10f)
                    {
                        stateFlags.hasSpokenOffCourse = false;
                        continue;
                    }
                    // if we haven't already called the aircraft we need to
                    if (!stateFlags.hasSpokenOffCourse)
                    {
                        // No off-course call is made while the aircraft holds a direct clearance
                        // to its current waypoint. A direct clearance naming any other waypoint is
                        // cleared before the call is made.
                        if (!string.IsNullOrEmpty(stateFlags.clearedDirectWaypointId))
                        {
                            if (stateFlags.clearedDirectWaypointId == currentWp.nameId)
                                continue;
                            if (currentWp.nameId != stateFlags.clearedDirectWaypointId)
                                stateFlags.clearedDirectWaypointId = string.Empty;
                        }
                        var script = new OffCourseScript(aircraft, atcAI, isProxy, currentWp);
                        stateFlags.hasSpokenOffCourse = true;
                        return (true, script, aircraft);
                    }
                }
            }
            
            // Only the first NextFixRequest or HeadingToFixRequest in the list is answered per
            // call, and it is passed to HandleRequest.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                if (request is NextFixRequest fixRequest)
                {
                    ConfirmNextFixHeadingScript script = new ConfirmNextFixHeadingScript(fixRequest.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);
                    return (true, script, fixRequest.Aircraft);
                }
                if (request is HeadingToFixRequest headingToFix)
                {
                    HeadingToFixScript script = new HeadingToFixScript(headingToFix.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);
                    return (true, script, headingToFix.Aircraft);
                }
            }
            
            return (false, null, null);
        }

        /// <summary>
        /// Announced aircraft that are airborne get both request actions, heading-to-fix and
        /// next-fix. All others get null.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (!atcAI.ReturnAircraftAnnounced(aircraft))
                return null;
            if (aircraft.AircraftData.IsOnGround)
                return null;
            return new List<PlayerAction>
            {
                new HeadingToFixRequestAction(aircraft, commonData),
                new NextFixRequestAction(aircraft, commonData)
            };
        }
    }
}
