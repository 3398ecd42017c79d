/*
 * Picks, one aircraft per call, the next descent-phase transmission a controller AI should make.
 * OnEvaluate first answers the first pending ReadyDescentRequest it finds. If there is none, it
 * walks the controlled aircraft in list order and returns on the first one that needs an
 * expect-STAR notice, an approach handoff or approach instruction, a leaving-STAR reroute, or a
 * lower altitude. Aircraft that reach the end of the loop body only get silent updates to their
 * path or assigned altitude. Each branch that speaks sets a flag in AircraftStateFlags that its
 * own condition tests, such as hasSpokenExpectStar or isOnApproach. ReturnRequestActions offers
 * the player a ready-for-descent action only under a center controller.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/General/Aircraft Descent Handler")]
    public class AircraftDescentHandlerListener : AITaskBase
    {
        /// <summary>
        /// Returns (true, script, aircraft) for the single transmission due now, or (false, null,
        /// null) when no aircraft needs one. Pending requests are answered before any
        /// aircraft-driven check.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // is there a pending ready descent request?
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                // Only the first ReadyDescentRequest in the list is answered per call. The request
                // is handed to HandleRequest, and the aircraft is flagged hasDescentInstruction,
                // which the expect-STAR check below requires to be false and the later steps
                // require to be true.
                if (request is ReadyDescentRequest readyRequest)
                {
                    var stateFlags = readyRequest.Aircraft.AircraftStateFlags;
                    DescentInstructionScript script = new DescentInstructionScript(readyRequest.Aircraft, atcAI, isProxy, verifyCallsign: true);
                    stateFlags.hasDescentInstruction = true;
                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
            }

            // run a general descent handler
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.ControlledAircraft[i];
                var stateFlags = aircraft.AircraftStateFlags;
                // Aircraft this controller cannot handle, or that have no flight plan, are skipped
                // entirely, including the silent altitude updates at the end of the loop.
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft) || !stateFlags.hasFlightPlan)
                    continue;
                
                // check for a star expectation instruction
                if (aircraft.FlightPlan.planHasRoute)
                {
                    var tod = aircraft.TopOfDescent;
                    // Adds a 20-mile margin to the top-of-descent distance so the expect-STAR
                    // notice comes before the aircraft reaches it. For example, if
                    // ReturnTodDistance gives 40, the check below passes once the aircraft's point
                    // along the path is within 60 miles of the top of descent.
                    var todDistance = aircraft.ReturnTodDistance(atcAI.Region) + 20;
                    // True when the plan has a STAR, or when the route, SID or STAR ends on the
                    // approach's first waypoint.
                    bool isAtStar = aircraft.FlightPlan.lastInRouteIsFirstInApproach ||
                                    aircraft.FlightPlan.lastInSidIsFirstInApproach ||
                                    aircraft.FlightPlan.lastInStarIsFirstInApproach ||
                                    aircraft.FlightPlan.planHasStar;
                    // Straight-line miles from the aircraft to the last waypoint of the route.
                    float travel = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord,
                            aircraft.FlightPlan.route.ReturnLastWaypointInPath().worldPos.worldCoord);
                    float todDist = TransformUtilities.WorldCoordDistanceMilesFloat(tod.worldCoord, aircraft.ReturnAircraftPointAlongPath());
                    // Any one of these is enough: the notice is forced, the aircraft is under 20
                    // miles from the route's end and isAtStar holds, or it is inside the margin
                    // around the top of descent.
                    bool isExpectStarRange =
                        stateFlags.forceExpectStar || (travel < 20 && isAtStar) || todDist < todDistance;
                    // Fires at most once per aircraft, gated by hasSpokenExpectStar. It needs
                    // finalDescentPathComplete, which AircraftPathHandler sets after regenerating
                    // the destination plan, and is skipped once a descent instruction exists.
                    if (stateFlags.finalDescentPathComplete && isExpectStarRange && 
                        !stateFlags.hasSpokenExpectStar && !stateFlags.hasDescentInstruction)
                    {
                        stateFlags.hasSpokenExpectStar = true;
                        var script = new ExpectStarInstructionScript(aircraft, atcAI, isProxy);
                        return (true, script, aircraft);
                    }
                }

                // The approach, leaving-STAR and altitude steps below run only for aircraft that
                // are waiting to call ready for descent and already hold a descent instruction.
                // Aircraft that are going around or are cleared to the IAF or IF are excluded.
                if (!stateFlags.waitingCallReadyDescent || !stateFlags.hasDescentInstruction || stateFlags.isGoingAround ||
                      stateFlags.isClearedIaf || stateFlags.isClearedIf)
                    continue;
                
                var phr = atcAI.Region;
                bool isStarFp = aircraft.FlightPlan.planHasStar;
                // needDescent selects between the two STAR altitude branches below. When the STAR
                // carries altitude restrictions, guidance comes from restricted waypoints;
                // otherwise altitudes are stepped down by halving.
                bool needDescent = isStarFp && aircraft.FlightPlan.assignedStar.HasAltitudeRestrictions;
                string destIcao = aircraft.FlightPlan.planDestinationIcao;
                // Looked up by the plan's destination ICAO code. It is used for the approach
                // frequency test, the handoff script and approach regeneration.
                Airport destAirport = atcAI.CommonData.AirportData.ReturnAirportByIcao(destIcao);
                Waypoint curWp = aircraft.WaypointPath.CurrentWaypoint;
                bool isCenter = atcAI.IsCenter;
                bool notPlanCenterTransfer = aircraft.FlightPlan.doNotTransferToCenter;
                // The approach step runs when the controller type matches the plan's transfer
                // setting. That means a center controller for plans that allow transfer to center,
                // or a non-center controller for plans marked doNotTransferToCenter. It also runs
                // only before any approach instruction or approach state.
                if (((!notPlanCenterTransfer && isCenter) || (notPlanCenterTransfer && !isCenter)) &&
                    (!stateFlags.hasApproachInstruction && !stateFlags.isOnApproach))
                {
                    // is there an APT approach frequency?
                    // if so, we're going to do an approach handoff so they aren't in contact with both
                    bool hasAptApproachFreq = destAirport.hasApproachFrequency;
                    // Straight-line miles to the destination airport, used as the distance trigger
                    // for both phraseologies.
                    var destinationAirport = aircraft.ReturnDestAirport();
                    float distanceMiles = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord,
                        destinationAirport.WorldCoord);
                    bool firstApproachWp = false;
                    // if we have an approach plan and we are in front of the waypoint, handoff to approach
                    if (aircraft.FlightPlan.planHasApproach && aircraft.FlightPlan.lastInFpIsFirstInApproach)
                    {
                        // firstApproachWp becomes true only when the plan ends on the approach's
                        // first waypoint, that waypoint is valid, and the aircraft is under 20
                        // miles from it.
                        Waypoint startApproachWp = aircraft.FlightPlan.assignedApproach.ReturnFirstWaypointInPath();
                        if (!startApproachWp.Equals(Waypoint.invalidWaypoint))
                        {
                            var aircraftWorld = aircraft.WorldPosition;
                            var wpWorld = startApproachWp.worldPos;
                            float startWpDist = TransformUtilities.WorldCoordDistanceMilesFloat(aircraftWorld.worldCoord, wpWorld.worldCoord);
                            if (startWpDist < 20)
                                firstApproachWp = true;
                        }
                    }
                    // tower handles the approach vectoring
                    if (phr == Phraseology.ICAO)
                    {
                        // star aircraft entering approach: waypoint path is set to star, but update flag here
                        if (!stateFlags.hasEnteredStar)
                            stateFlags.hasEnteredStar = isStarFp && curWp.isStar;
                        // Altitude at or below 10,000 ft is one of the ICAO triggers for starting
                        // the approach.
                        bool w10k = aircraft.AircraftData.Altitude <= 10000;
                        bool leavingStar = isStarFp && !curWp.isStar;
                        // Under ICAO, any one trigger starts the approach phase. The triggers are
                        // nearness to the first approach waypoint, being at or below 10,000 ft,
                        // having left the STAR after entering it, or being under 40 miles from the
                        // destination. For example, an aircraft at 12,000 ft and 35 miles out
                        // qualifies on distance alone.
                        if (firstApproachWp || w10k || (leavingStar && stateFlags.hasEnteredStar) || distanceMiles < 40)
                        {
                            // When the destination has an approach frequency, the aircraft is
                            // handed off and flagged traconHandlesApproach. No runway is assigned
                            // and hasApproachInstruction stays false on this path.
                            if (hasAptApproachFreq)
                            {
                                // handoff to approach frequency if its the first waypoint in approach or 10,000 ft and star is over
                                atcAI.HandoffAircraft(aircraft);
                                var script = new ApproachHandoffScript(aircraft, atcAI, isProxy, destAirport, includeComm: true);
                                stateFlags.isOnApproach = true;
                                stateFlags.traconHandlesApproach = true;
                                return (true, script, aircraft);   
                            }
                            
                            // Without an approach frequency, this controller issues the approach
                            // itself. It marks the aircraft on approach with an approach
                            // instruction and stores the runway returned by
                            // GetAndValidateDestRunway before speaking.
                            stateFlags.isOnApproach = true;
                            stateFlags.hasApproachInstruction = true;
                            stateFlags.assignedRunway = aircraft.FlightPlan.GetAndValidateDestRunway(
                                aircraft, atcAI.CommonData);
                            TraconApproachInstructionScript approachScript = 
                                new TraconApproachInstructionScript(aircraft, atcAI, isProxy);
                            return (true, approachScript, aircraft);
                        }
                    }

                    if (phr == Phraseology.FAA)
                    {
                        // FAA phraseology has no altitude or STAR-exit trigger. Being under 50
                        // miles from the destination counts the same as being near the first
                        // approach waypoint.
                        if (!firstApproachWp)
                            firstApproachWp = distanceMiles < 50f;
                        if (firstApproachWp)
                        {
                            if (hasAptApproachFreq)
                            {
                                atcAI.HandoffAircraft(aircraft);
                                var script = new ApproachHandoffScript(aircraft, atcAI, isProxy, destAirport, includeComm: true);
                                stateFlags.isOnApproach = true;
                                stateFlags.traconHandlesApproach = true;
                                return (true, script, aircraft);   
                            }
                            
                            stateFlags.isOnApproach = true;
                            stateFlags.hasApproachInstruction = true;
                            stateFlags.assignedRunway = aircraft.FlightPlan.GetAndValidateDestRunway(
                                aircraft, atcAI.CommonData);
                            TraconApproachInstructionScript approachScript = 
                                new TraconApproachInstructionScript(aircraft, atcAI, isProxy);
                            return (true, approachScript, aircraft);
                        }
                    }
                }
                
                // if the aircraft has an approach and is past last star waypoint, we need to regen path
                if (isStarFp && aircraft.FlightPlan.assignedApproach.Waypoints.Count > 1 && stateFlags.hasEnteredStar)
                {
                    // Counts as past the STAR when the approach's first waypoint is not in the
                    // flight plan and the route does not end on the approach.
                    bool isPastLastWaypoint = !aircraft.FlightPlan.assignedApproach.ReturnFirstWaypointInPath().isInFlightPlan && 
                                              !aircraft.FlightPlan.lastInRouteIsFirstInApproach;
                    var starLastWaypoint = aircraft.FlightPlan.assignedStar.ReturnLastWaypointInProcedure();
                    // Fires once per aircraft, gated by hasSpokenLeavingStar. It needs the
                    // aircraft to be heading to the STAR's final waypoint and more than 65% of the
                    // way along the current segment.
                    if (isPastLastWaypoint && curWp.nameId == starLastWaypoint.nameId && 
                        !stateFlags.hasSpokenLeavingStar && aircraft.WaypointPath.CurrentSegmentProgress > 0.65f)
                    {
                        // The first two approach waypoints are read before RegenerateApproach
                        // runs. They are then passed to CalculateCustomVectorInstruction as
                        // approachWp2 first and startApproachWp second. The Waypoints.Count > 1
                        // test above keeps index 1 in range.
                        var startApproachWp = aircraft.FlightPlan.assignedApproach.Waypoints[0];
                        var approachWp2 = aircraft.FlightPlan.assignedApproach.Waypoints[1];
                        FlightPlanningUtilities.main.RegenerateApproach(aircraft, destAirport, atcAI.CommonData);
                        // The METAR regeneration lock is only attempted for the player's aircraft.
                        if (aircraft.IsPlayer)
                            atcAI.TryLockMetarRegeneration(aircraft);
                        stateFlags.customVectorInstruction.ResetInstruction();
                        stateFlags.customVectorInstruction.CalculateCustomVectorInstruction(approachWp2, startApproachWp);
                        var script = new LeavingStarInstructionScript(aircraft, atcAI, isProxy);
                        stateFlags.hasSpokenLeavingStar = true;
                        return (true, script, aircraft);
                    }
                }
                
                // we need an altitude during a star descent. if we don't have enough restrictions for a full star,
                // we will prescribe an altitude based off the target airport elevation
                if (isStarFp && !needDescent && !stateFlags.currentVectorInstruction.IsInVectorSegment)
                {
                    // The continue moves on to the next aircraft, so an aircraft with no positive
                    // assigned altitude gets no stepped-down altitude.
                    int assignedAlt = stateFlags.assignedAltitude;
                    // if we don't have any assigned altitude, don't do it
                    if (assignedAlt <= 0)
                        continue;

                    // check clearedDescentWaypointId to avoid changing alt to early
                    if (!string.IsNullOrEmpty(stateFlags.clearedDescentWaypointId))
                    {
                        // Once the aircraft reaches the cleared descent waypoint,
                        // descentWaypointSeen latches true. New altitudes are withheld until it
                        // has been seen and the aircraft has moved on to a different waypoint, so
                        // nothing is issued while still flying to or at that fix.
                        string currentWpId = aircraft.WaypointPath.CurrentWaypoint.nameId;
                        if (currentWpId == stateFlags.clearedDescentWaypointId)
                            stateFlags.descentWaypointSeen = true;
                        if (!stateFlags.descentWaypointSeen || currentWpId == stateFlags.clearedDescentWaypointId)
                            continue;
                    }
                    // check if we are within altitude window before assigning a new one
                    if (AltitudeUtilities.ReturnWithinAltitude(Mathf.RoundToInt(aircraft.AircraftData.Altitude),
                        stateFlags.assignedAltitude, threshold: 2000))
                    {
                        // The new altitude is half the assigned altitude rounded to the nearest
                        // thousand, floored at the highest planned altitude on the approach. For
                        // example, an assigned 18,000 with an approach high point of 5,000 gives
                        // max(9,000, 5,000) = 9,000. An approach high point of 10,000 would give
                        // 10,000 instead.
                        int maximumApproachAltitude = aircraft.FlightPlan.assignedApproach.ReturnHighestPlannedAltInPath();
                        assignedAlt = Mathf.Max((assignedAlt / 2).RoundToNearestThousand(), maximumApproachAltitude);
                        // since descent is 1:30 we just need the guidance to be lower than our current alt
                        if (assignedAlt < stateFlags.assignedAltitude)
                        {
                            // Only a strictly lower altitude is issued, so a floor at or above the
                            // current assignment produces no instruction.
                            stateFlags.assignedAltitude = assignedAlt;
                            var script = new VectorInstructionScript(aircraft, atcAI, isProxy,
                                false, true, true, false);
                            return (true, script, aircraft);
                        }
                    }
                }
                // star with altitude restrictions, provide guidance: use waypoint alt and star altitude
                else if (isStarFp && needDescent && 
                         !stateFlags.currentVectorInstruction.IsInVectorSegment && phr == Phraseology.ICAO)
                {
                    // if the waypoint order out of order, don't fuck around with it
                    if (!stateFlags.isClearedIf && !stateFlags.isClearedIaf)
                    {
                        // Locates the current waypoint in the flight plan's complete path, then
                        // looks up the next waypoint that carries a restriction. This ICAO branch
                        // applies only when the STAR has altitude restrictions.
                        string currentWpId = aircraft.WaypointPath.CurrentWaypoint.nameId;
                        var waypoints = aircraft.FlightPlan.ReturnCompletePath();
                        waypoints.SetIndexFromSampleId(currentWpId, false);
                        var restrictedWp = waypoints.ReturnNextWaypointWithRestriction(
                            -1, true, true);
                        if (!restrictedWp.Equals(Waypoint.invalidWaypoint))
                        {
                            int assignedAlt = restrictedWp.plannedAlt;
                            if (assignedAlt > 0)
                            {
                                // The restricted waypoint's planned altitude is floored at the
                                // plan's shelfAltitide and rounded to the nearest hundred. For
                                // example, a planned 6,000 with a shelf of 7,000 gives 7,000. The
                                // result is spoken only if it is below the current assignment.
                                assignedAlt = ExtensionMethods.RoundToNearestHundred(Mathf.Max(assignedAlt, aircraft.FlightPlan.shelfAltitide));
                                if (assignedAlt < stateFlags.assignedAltitude)
                                {
                                    stateFlags.assignedAltitude = assignedAlt;
                                    var script = new VectorInstructionScript(aircraft, atcAI, isProxy,
                                        false, true, true, false);
                                    return (true, script, aircraft);
                                }
                            }
                        }
                    }
                }
                // if we aren't a star waypoint and doesn't equal our current waypoint, set the current waypoints
                // altitude as our guidance altitude
                else if (!isStarFp)
                {
                    // if we are controlling the aircraft at all, update the current waypoint so that they arent
                    // part of the flight plan anymore
                    if (!aircraft.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint) &&
                        aircraft.WaypointPath.CurrentWaypoint.isRoute)
                    {
                        // The changed waypoint is written back into the path list at startIndex.
                        // startIndex is WaypointIndex + 1 once the path has started, and
                        // WaypointIndex otherwise.
                        if (aircraft.WaypointPath.CurrentWaypoint.isInFlightPlan)
                        {
                            Waypoint currWp = aircraft.WaypointPath.CurrentWaypoint;
                            currWp.isInFlightPlan = false;
                            int startIndex = aircraft.WaypointPath.PathStarted 
                                ? aircraft.WaypointPath.WaypointIndex + 1 : aircraft.WaypointPath.WaypointIndex;
                            aircraft.WaypointPath.Waypoints[startIndex] = currWp;
                        }
                    }
                    
                    // For plans without a STAR, the current waypoint's planned altitude is floored
                    // at the shelf altitude and rounded. It lowers assignedAltitude silently: no
                    // script is returned and the loop goes on to the next aircraft.
                    if (!curWp.isRunway)
                    {
                        int assignedAlt = curWp.plannedAlt;
                        if (assignedAlt > 0)
                        {
                            assignedAlt = ExtensionMethods.RoundToNearestHundred(Mathf.Max(assignedAlt, aircraft.FlightPlan.shelfAltitide));
                            if (assignedAlt < stateFlags.assignedAltitude)
                                stateFlags.assignedAltitude = assignedAlt;
                        }
                    }
                }
            }
            // Reached when no request was pending and no aircraft needed a transmission this call.
            return (false, null, null);
        }

        /// <summary>
        /// Offers a single ReadyDescentAction only when this controller can handle the aircraft, is
        /// a center, and the aircraft has no descent instruction yet. Every other case returns
        /// null.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            if (!atcAI.ReturnAircraftCanBeHandled(aircraft))
                return null;
            
            if (!atcAI.IsCenter)
                return null;

            if (!aircraft.AircraftStateFlags.hasDescentInstruction)
            {
                return new List<PlayerAction> {new ReadyDescentAction(aircraft, commonData)};
            }

            return null;
        }
    }
}
