/*
 * Controller AI tasks, each an asset type created through CreateAssetMenu, whose OnEvaluate scans
 * one ControllerAI's pending requests or controlled aircraft and returns (handled, script,
 * aircraft) for the first aircraft needing a transmission, or (false, null, null) when none does.
 * State lives on each aircraft's AircraftStateFlags: a task sets a flag as it issues an
 * instruction, and the same flag later filters the aircraft out, so an instruction is not repeated
 * on the next evaluation. The tower task releases departures by setting readyForRadarContact,
 * which the with-you listener requires before giving radar contact, and a separate task hands
 * climbing departures to center. The approach task walks arrivals through IAF or IF clearance,
 * visual field-in-sight calls, ICAO STAR descents and the tower handoff, while the go-around task
 * only updates flags. ReturnRequestActions lists the player actions a task offers for a given
 * aircraft.
 */
using System;
using System.Collections.Generic;
using Pathing;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Tower-side departure release: warns a player who takes off uncleared, then once the aircraft
    /// is airborne and clear of the runway it checks the squawk and hands off to approach or
    /// center.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/Tower/Takeoff Handler")]
    public class TowerTakeoffHandler : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // The loop returns on the first aircraft that produces a script, so at most one
            // transmission comes out of each evaluation.
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.ControlledAircraft[i];
                AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;

                // Only departures from this airport that have a runway, no descent instruction and
                // have not yet been released are considered; readyForRadarContact marks a release
                // already done.
                if (atcAI.ReturnIsAircraftAtThisAirport(aircraft) == false)
                    continue;
                
                if (stateFlags.HasAssignedRunway == false)
                    continue;
                
                if (stateFlags.hasDescentInstruction)
                    continue;
                
                if (stateFlags.readyForRadarContact)
                    continue;

                // This check runs before ReturnAircraftCanBeHandled, so the warning fires even for
                // an aircraft that the rest of the method would skip. Example: a player rolling at
                // 55 knots with no takeoff clearance gets the warning once, because
                // wrongfulTakeoffWarning then stays true.
                if (aircraft.IsPlayer &&
                    aircraft.AircraftData.IsOnGround &&
                    stateFlags.hasTakeoffClearance == false &&
                    aircraft.AircraftData.AirSpeedKnots > 50f &&
                    stateFlags.wrongfulTakeoffWarning == false)
                {
                    stateFlags.wrongfulTakeoffWarning = true;

                    AircraftTookOffWithoutPermissionScript tookOffWithoutPermissionScript =
                           new AircraftTookOffWithoutPermissionScript(aircraft, atcAI, isProxy);

                    return (true, tookOffWithoutPermissionScript, aircraft);
                }
                    
                // From here on only handleable, airborne aircraft go on to the release checks.
                if (atcAI.ReturnAircraftCanBeHandled(aircraft) == false)
                    continue;
                
                if (aircraft.AircraftData.IsOnGround)
                    continue;

                // Taxi instructions no longer apply once the aircraft has left the ground.
                aircraft.ResetAllTaxiInstructions();

                string runwayId = stateFlags.assignedRunway;

                // An empty or unknown runway id skips the aircraft, since the runway geometry
                // below needs a valid entry in runwaysById.
                if (string.IsNullOrEmpty(stateFlags.assignedRunway) || atcAI.Airport.runwaysById.ContainsKey(runwayId) == false)
                    continue;

                RunwayDetails runway = atcAI.Airport.runwaysById[runwayId];
                Vector3 planePos = aircraft.WorldPosition.Position;
                Vector3 runwayEnd = runway.ReturnEndPos(atcAI.CommonData.PlayerData);
                // Progress is measured from the runway start, honouring the assigned extended
                // threshold, to the runway end at the plane's position; 1320 feet is the radius
                // around the runway end treated as still close.
                float percentAlongPath = TransformUtilities.ReturnPercentAlongPath(runway.ReturnStartPos(atcAI.CommonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold), runwayEnd, planePos);
                bool closeToRunwayEnd = PositionUtilities.DistanceWithinFeet(1320f, planePos, runwayEnd);

                // Below 1000 feet the aircraft waits until it is both past the end of the path and
                // farther than 1320 feet from the runway end; at 1000 feet or higher it is
                // released wherever it is. Example: at 800 feet, 500 feet beyond the runway end,
                // it is still within 1320 feet, so it is skipped this time.
                if (aircraft.AircraftData.GroundAltitude < 1000f && (percentAlongPath < 1f | closeToRunwayEnd) )
                    continue;

                string assignedSquawk = stateFlags.assignedSquawk;
                string ourSquawk = aircraft.FlightPlan.squawkCode;

                // A missing squawk or a transponder that differs from the assigned code triggers
                // one reminder; once squawkReminder is set, a still-wrong code makes the aircraft
                // skip every evaluation until the transponder matches, so no handoff happens
                // before that.
                if (stateFlags.HasAssignedSquawk == false || aircraft.AircraftData.TransponderValue != assignedSquawk)
                {
                    if (stateFlags.squawkReminder == false)
                    {
                        // The flight plan's code becomes the assigned code, so from the next
                        // evaluation on the transponder is compared against it.
                        stateFlags.assignedSquawk = ourSquawk;
                        stateFlags.squawkReminder = true;
                        
                        AssignSquawkCodeScript assignSquawkCodeScript = 
                            new AssignSquawkCodeScript(aircraft, atcAI, isProxy);

                        return (true, assignSquawkCodeScript, aircraft);
                    }
                }
                else
                {
                    // With an approach frequency the aircraft goes to approach; otherwise the
                    // center branch below is tried.
                    if (atcAI.Airport.hasApproachFrequency)
                    {
                        // Set before the proxy return so the filter above skips this aircraft from
                        // now on, even when no script is produced.
                        stateFlags.readyForRadarContact = true;

                        if (aircraft.IsPlayer)
                        {
                            atcAI.TryUnlockMetarRegeneration(aircraft);
                        }
                        if (aircraft.IsPlayer)
                        {
                            atcAI.TryUnlockRunwayRegeneration(aircraft);
                        }

                        // A proxy evaluation only updates flags and regeneration locks; the
                        // handoff and its transmission happen only when not a proxy.
                        if (isProxy)
                        {
                            return (false, null, null);
                        }

                        stateFlags.handedOffTracon = true;
                        atcAI.HandoffAircraft(aircraft);
                        
                        ApproachHandoffScript approachHandoffScript = 
                            new ApproachHandoffScript(aircraft, atcAI, isProxy, atcAI.Airport, true);

                        return (true, approachHandoffScript, aircraft);
                    }
                    
                    // Center handoff needs a center covering the aircraft's coordinate and an
                    // aircraft not already handed off; if either check fails nothing is sent, and
                    // the aircraft is tried again next evaluation.
                    if (atcAI.Airport.hasApproachFrequency == false && 
                        atcAI.ReturnAircraftHandedOff(aircraft) == false &&
                        atcAI.CommonData.OnReturnCenterByCoord.Invoke(aircraft, aircraft.WorldPosition.worldCoord) != null)
                    {
                        stateFlags.handedOffCenter = true;
                        atcAI.HandoffAircraft(aircraft);
                        
                        CenterHandoffScript centerHandoffScript = 
                            new CenterHandoffScript(aircraft, atcAI, isProxy);
                        
                        if (aircraft.IsPlayer)
                        {
                            // Runway regeneration is locked for a player going to center, whereas
                            // the approach branch unlocks it.
                            atcAI.TryLockRunwayRegeneration(aircraft);
                        }
                        
                        return (true, centerHandoffScript, aircraft);
                    }
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// This task offers the player no actions.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }
    
    /// <summary>
    /// Approach-side sequencing for arrivals on approach: answers field-in-sight and established
    /// reports, clears to the IF or IAF, runs the visual approach calls, issues ICAO STAR descents
    /// and finally hands off to tower.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/Tracon/Aircraft Approach Handler")]
    public class AircraftApproachHandler : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Pending requests are answered before any aircraft is sequenced, and the first
            // matching request wins.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];

                if (request is AirportInSightRequest)
                {
                    AircraftStateFlags stateFlags = request.Aircraft.AircraftStateFlags;
                    
                    // The script is built before calledFieldInSight is set and the request is
                    // handled, so its constructor sees the flags as they were before this report.
                    TraconClearedVisualScript traconClearedVisualScript = 
                        new TraconClearedVisualScript(request.Aircraft, atcAI, isProxy);
                    
                    stateFlags.calledFieldInSight = true;
                    atcAI.HandleRequest(request);
                    
                    return (true, traconClearedVisualScript, request.Aircraft);
                }

                if (request is ReportEstablishedRequest)
                {
                    AircraftStateFlags stateFlags = request.Aircraft.AircraftStateFlags;
                    
                    // Same order as above: script first, then calledEstablished, then the request
                    // is marked handled.
                    TraconAcknowledgeEstablishedScript acknowledgeEstablishedScript = 
                        new TraconAcknowledgeEstablishedScript(request.Aircraft, atcAI, isProxy);

                    stateFlags.calledEstablished = true;
                    atcAI.HandleRequest(request);

                    return (true, acknowledgeEstablishedScript, request.Aircraft);
                }
            }

            // Only handleable aircraft with a flight plan, a descent instruction and isOnApproach
            // set get here; these flags are set by the with-you listener when it gives approach
            // instructions.
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.ControlledAircraft[i];
                
                if (atcAI.ReturnAircraftCanBeHandled(aircraft) == false)
                    continue;

                var stateFlags = aircraft.AircraftStateFlags;

                if (stateFlags.hasFlightPlan == false)
                    continue;

                if (stateFlags.hasDescentInstruction == false)
                    continue;

                if (stateFlags.isOnApproach == false)
                    continue;

                Airport airport = aircraft.ReturnDestAirport();
                Airport.ApproachType approachType = aircraft.ReturnApproachType(airport);
                Phraseology region = atcAI.Region;
                // Clearance calls are made only when the approach follows straight on from the
                // flight plan or is a Procedure approach; in any other case the IF and IAF blocks
                // below stay silent.
                bool isCleared = aircraft.FlightPlan.lastInFpIsFirstInApproach || aircraft.ReturnApproachType(airport) == Airport.ApproachType.Procedure;
                Waypoint currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
                Waypoint nextWaypoint = aircraft.WaypointPath.NextWaypoint;

                // some approaches have us perform a final vector onto the centerline (like a visual)
                // update assigned altitude accordingly
                if (stateFlags.currentVectorInstruction.IsInVectorSegment && stateFlags.isClearedIf == false && currentWaypoint.isRunway == false)
                {
                    // first, find our if in the approach and get its altitude
                    int newAssignedAlt = 0;
                    
                    // Uses the planned altitude of the first IF waypoint in the assigned approach;
                    // 0 means none was found.
                    foreach (var waypoint in aircraft.FlightPlan.assignedApproach.Waypoints)
                    {
                        if (waypoint.isIF)
                        {
                            newAssignedAlt = waypoint.plannedAlt;
                            break;
                        }
                    }

                    // With no IF altitude, the highest planned altitude among final waypoints is
                    // used instead.
                    if (newAssignedAlt == 0)
                    {
                        foreach (var waypoint in aircraft.FlightPlan.assignedApproach.Waypoints)
                        {
                            if (waypoint.isFinal && waypoint.plannedAlt > newAssignedAlt)
                            {
                                newAssignedAlt = waypoint.plannedAlt;
                            }
                        }
                    }

                    // Within half a mile of the current waypoint the next waypoint's altitude is
                    // used as the floor. Example: IF found at 3000 and next waypoint planned at
                    // 2000 gives an assigned altitude of max(2000, 3000) = 3000.
                    bool hasNext = nextWaypoint.Equals(Waypoint.invalidWaypoint) == false;
                    var waypointDist = TransformUtilities.WorldCoordDistanceMiles(aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord);
                    
                    if (hasNext && waypointDist < 0.5f)
                    {
                        if(newAssignedAlt == 0)
                            newAssignedAlt = nextWaypoint.plannedAlt;
                            
                        stateFlags.assignedAltitude = Mathf.Max(nextWaypoint.plannedAlt, newAssignedAlt);
                    }
                    else
                    {
                        // When no approach altitude was found, the waypoint's own planned altitude
                        // is used, so the Max below returns it unchanged.
                        if(newAssignedAlt == 0)
                            newAssignedAlt = currentWaypoint.plannedAlt;
                            
                        stateFlags.assignedAltitude = Mathf.Max(currentWaypoint.plannedAlt, newAssignedAlt);
                    }
                }
                    
                // intermediate fix
                if(currentWaypoint.Equals(Waypoint.invalidWaypoint) == false && currentWaypoint.isIF && isCleared && stateFlags.isClearedIf == false)
                {
                    // Starts from the current assignment and switches to the runway's FAF altitude
                    // when the assigned runway is known.
                    int flightPlanAlt = stateFlags.assignedAltitude;
                    string runwayId = stateFlags.assignedRunway;
                    
                    if (airport.runwaysById.ContainsKey(runwayId))
                    {
                        RunwayDetails runway = airport.runwaysById[runwayId];
                        flightPlanAlt = runway.fafAltitude;
                    }

                    // if we have not received our final altitude... get the fix altitude
                    int ifAlt = currentWaypoint.plannedAlt;
                    
                    // An assignment of -1 keeps the IF's planned altitude; otherwise the higher of
                    // the two is taken and rounded. Example: FAF 2500 and IF planned 3000 give
                    // 3000; FAF 3240 and IF 3000 give RoundToNearestHundred(3240).
                    if (stateFlags.assignedAltitude != -1)
                        ifAlt = Mathf.Max(flightPlanAlt, currentWaypoint.plannedAlt).RoundToNearestHundred();
                    
                    // Flags are set before the check below, so an aircraft already cleared to the
                    // IAF and not vectored between legs gets its IF clearance silently and falls
                    // through.
                    stateFlags.isClearedIf = true;
                    stateFlags.clearedDirectWaypointId = currentWaypoint.nameId;

                    if (stateFlags.isClearedIaf == false || stateFlags.hasEnteredVectorBetweenLegs)
                    {
                        Waypoint approachIf = Waypoint.invalidWaypoint;

                        // The procedure IF's own positive planned altitude overrides the value
                        // computed above.
                        foreach (var waypoint in aircraft.FlightPlan.assignedApproach.Waypoints)
                        {
                            if (waypoint.isIF && waypoint.isProcedure)
                            {
                                if (waypoint.plannedAlt > 0)
                                {
                                    ifAlt = waypoint.plannedAlt;
                                }

                                approachIf = waypoint;
                                break;
                            }
                        }

                        // With no procedure IF in the approach, the current waypoint is named in
                        // the clearance.
                        if(approachIf.Equals(Waypoint.invalidWaypoint))
                            approachIf = currentWaypoint;

                        ClearedDirectIf clearedDirectIfInstruction = 
                            new ClearedDirectIf(aircraft, atcAI, isProxy, approachIf, currentWaypoint, ifAlt, isCleared);
                
                        return (true, clearedDirectIfInstruction, aircraft);
                    }
                }
                
                bool isAtIaf = false;

                // When the approach continues straight from the flight plan, the IAF is the
                // approach's first waypoint, matched by name; otherwise it is any IAF waypoint
                // within 6 miles.
                if (aircraft.FlightPlan.lastInFpIsFirstInApproach)
                {
                    string iafName = aircraft.FlightPlan.assignedApproach.ReturnFirstWaypointInPath().nameId;
                    
                    isAtIaf = currentWaypoint.Equals(Waypoint.invalidWaypoint) == false && currentWaypoint.nameId == iafName;
                }
                else if (currentWaypoint.Equals(Waypoint.invalidWaypoint) == false && currentWaypoint.isIAF &&
                         TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord) < 6f)
                {
                    isAtIaf = true;
                }
                
                // initial approach fix
                if(isAtIaf && isCleared && stateFlags.isClearedIaf == false && stateFlags.isClearedIf == false)
                {
                    // Only reached when neither the IAF nor the IF has been cleared; the clearance
                    // uses the IAF's planned altitude as is.
                    int iafAlt = currentWaypoint.plannedAlt;
                    
                    stateFlags.isClearedIaf = true;
                    stateFlags.clearedDirectWaypointId = currentWaypoint.nameId;

                    ClearedDirectIaf clearedDirectIaf = 
                        new ClearedDirectIaf(aircraft, atcAI, isProxy, currentWaypoint, iafAlt, isCleared);
                
                    return (true, clearedDirectIaf, aircraft);
                }

                bool readyToLand = false;

                if (approachType == Airport.ApproachType.Procedure || aircraft.FlightPlan.lastInFpIsFirstInApproach)
                {
                    // An aircraft already past the IF or IAF without either clearance is marked
                    // cleared to the IF with no transmission, so the landing check can proceed.
                    bool shouldBeCleared = stateFlags.isClearedIaf || stateFlags.isClearedIf;
                    
                    if (shouldBeCleared == false && currentWaypoint.isPastIfOrIaf)
                    {
                        stateFlags.isClearedIf = true;
                        shouldBeCleared = true;
                    }
                    
                    // aircraft might be heading directly to airport
                    if (aircraft.FlightPlan.planHasApproach && shouldBeCleared)
                    {
                        // Range is measured along the track, 10 miles by default; see
                        // ReturnAircraftInRangeToRunway.
                        if (ReturnAircraftInRangeToRunway(aircraft))
                            readyToLand = true;
                    }
                    else if (aircraft.FlightPlan.planHasApproach == false && ReturnAircraftInRangeToRunway(aircraft))
                    {
                        // A plan without an approach needs no clearance, only the range check.
                        readyToLand = true;
                    }
                }
                else if (approachType == Airport.ApproachType.Visual)
                {
                    // Visual approach sequence: the field-in-sight request is sent first, the
                    // pilot's report sets calledFieldInSight, and only then can the tower handoff
                    // happen.
                    if (stateFlags.waitingCallFieldInSight && stateFlags.calledFieldInSight)
                    {
                        if (ReturnAircraftInRangeToRunway(aircraft))
                            readyToLand = true;
                    }
                    else
                    if (stateFlags.waitingCallFieldInSight && stateFlags.calledFieldInSight == false)
                    {
                        // An aircraft still waiting to call the field within 4 miles straight-line
                        // of the runway start is sent around rather than handed to tower.
                        if (ReturnAircraftWithinRangeToRunway(aircraft, 4))
                        {
                            TraconInitiateGoAroundScript traconInitiateGoAroundScript =
                                new TraconInitiateGoAroundScript(aircraft, atcAI, isProxy);

                            // Go-around state is reset before it is set, and
                            // isGoingAroundFromVisual records which kind of approach was
                            // abandoned.
                            stateFlags.ResetGoAroundState();
                            stateFlags.SetToGoAroundState();
                            stateFlags.isGoingAroundFromVisual = true;

                            return (true, traconInitiateGoAroundScript, aircraft);
                        }
                    }
                    else if(stateFlags.waitingCallFieldInSight == false && stateFlags.calledFieldInSight == false)
                    {
                        // runwaysById is indexed directly here, so the assigned runway must exist
                        // at the destination airport.
                        string runwayId = stateFlags.assignedRunway;
                        RunwayDetails runway = airport.runwaysById[runwayId];
                        Vector3 extendedRunwayStart = runway.ReturnStartPos(atcAI.CommonData.PlayerData, stateFlags.assignedExtendedThreshold);
                        
                        // A going-around aircraft is not offered the visual again until it has
                        // passed the airport; the go-around handler sets that flag.
                        if (stateFlags.isGoingAround && stateFlags.hasGoAroundPassedAirport == false)
                            continue;

                        // Aircraft still on a SID, en-route or STAR waypoint are not yet set up
                        // for a visual.
                        if (currentWaypoint.isSid || currentWaypoint.isRoute || currentWaypoint.isStar)
                            continue;
                        
                        // Turns the airport visibility into a track-distance limit in miles: 1 to
                        // 9 become visibility + 2, anything else 15. Example: 5 gives 7, 12 gives
                        // 15, and 0 gives 15.
                        int visibility = airport.visibilityMiles;

                        // only work at visibilites of less than 10 ... 
                        if(visibility <= 0 || visibility >= 10)
                        {
                            visibility = 15;
                        }
                        else
                        {
                            visibility += 2;
                        }
                        
                        // Remaining track miles from the current position along the waypoint path
                        // must be within that limit.
                        if (aircraft.WaypointPath.ReturnTrackMilesRemaining(aircraft.WorldPosition.Position, false) > visibility)
                            continue;

                        Vector3 aircraftFwdVector =
                            PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);

                        // The heading must not point against the runway direction (dot product
                        // below zero).
                        if (Vector3.Dot(runway.ReturnRunwayDir(atcAI.CommonData.PlayerData), aircraftFwdVector) < 0.0f)
                            continue;
                        
                        // The extended threshold must lie within about 60 degrees of the nose, as
                        // a dot product of 0.5 between unit vectors is cos 60.
                        if (Vector3.Dot((extendedRunwayStart - aircraft.WorldPosition.Position).normalized, aircraftFwdVector) < 0.5f)
                            continue;
                        
                        // Waiting sets up the ReportFieldInSight player action offered by
                        // ReturnRequestActions and keeps this branch from firing again.
                        stateFlags.waitingCallFieldInSight = true;

                        TraconReportFieldInSightScript traconReportFieldInSightScript =
                            new TraconReportFieldInSightScript(aircraft, atcAI, isProxy);

                        return (true, traconReportFieldInSightScript, aircraft);
                    }
                }

                // Under ICAO phraseology, an aircraft not yet ready to land still flying a STAR
                // with altitude restrictions gets stepwise descents.
                if (region == Phraseology.ICAO && readyToLand == false)
                {
                    bool hasStar = aircraft.FlightPlan.planHasStar;
                    bool hasAlts = hasStar && aircraft.FlightPlan.assignedStar.HasAltitudeRestrictions;

                    if (hasStar && hasAlts)
                    {
                        if (currentWaypoint.isStar && stateFlags.isClearedIf == false && stateFlags.currentVectorInstruction.IsInVectorSegment == false)
                        {
                            // Descends only while on a STAR waypoint that is not yet cleared to
                            // the IF and not being vectored; a missing next restriction or a
                            // non-positive restriction altitude skips the aircraft.
                            Waypoint restrictionWaypoint = aircraft.WaypointPath.ReturnNextWaypointWithRestriction(-1, true, true, true);

                            if (restrictionWaypoint.Equals(Waypoint.invalidWaypoint))
                            {
                                continue;
                            }

                            int alt = restrictionWaypoint.plannedAlt;

                            if (alt <= 0)
                            {
                                continue;
                            }

                            // The restriction is floored at the flight plan's shelf altitude and
                            // rounded. Example: restriction 7000, shelf 8000 and assigned 10000
                            // give a descent to 8000; with assigned 8000 no instruction is sent.
                            alt = Mathf.Max(alt, aircraft.FlightPlan.shelfAltitide).RoundToNearestHundred();

                            if (alt >= stateFlags.assignedAltitude)
                            {
                                continue;
                            }

                            // Stored before the script is built so the vector instruction carries
                            // the new altitude and the same restriction is not issued again.
                            stateFlags.assignedAltitude = alt;

                            VectorInstructionScript vectorInstructionScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, false);

                            return (true, vectorInstructionScript, aircraft);
                        }
                    }
                }

                if (readyToLand)
                {
                    // Landing phase starts, go-around state is cleared and the controller releases
                    // the aircraft before either handoff script is returned.
                    stateFlags.isLandingPhase = true;
                    stateFlags.ResetGoAroundState();
                    atcAI.HandoffAircraft(aircraft);
                    
                    // Airports without a tower frequency get a no-frequency transmission naming
                    // "tower" in its place.
                    if (airport.hasTowerFrequency)
                    {
                        GenericTowerHandoffScript towerHandoffScript =
                            new GenericTowerHandoffScript(aircraft, atcAI, isProxy, true);

                        return (true, towerHandoffScript, aircraft);
                    }
                    else
                    {
                        GenericNoFrequencyScript noFrequencyScript = 
                            new GenericNoFrequencyScript(aircraft, atcAI, isProxy, "tower");

                        return (true, noFrequencyScript, aircraft);
                    }
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// If the last waypoint on the path is a final waypoint, the test is straight-line distance
        /// to the airport under 12 miles and range is not used; otherwise it is track miles along
        /// the complete flight-plan path, indexed from that last waypoint's name, under range.
        /// </summary>
        private bool ReturnAircraftInRangeToRunway(Aircraft aircraft, float range = 10f)
        {
            Airport airport = aircraft.ReturnDestAirport();
            float distToAirport = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, airport.WorldCoord);

            if (aircraft.WaypointPath.LastWaypoint.Equals(Waypoint.invalidWaypoint) == false && aircraft.WaypointPath.LastWaypoint.isFinal)
            {
                return distToAirport < 12f;
            }
            
            string waypointName = aircraft.WaypointPath.LastWaypoint.nameId;
            Vector3 planePos = aircraft.WorldPosition.Position;
            WaypointPath path = aircraft.FlightPlan.ReturnCompletePath(true);
            // The going-around flag is passed to both the indexing and the track-miles call, so a
            // missed approach is measured on a different basis than a normal arrival.
            path.SetIndexFromSampleId(waypointName, aircraft.AircraftStateFlags.isGoingAround);
            return path.ReturnTrackMilesRemaining(planePos, aircraft.AircraftStateFlags.isGoingAround == false) < range;
        }
        
        /// <summary>
        /// Straight-line distance in miles to the assigned runway's start coordinate, honouring the
        /// extended threshold; the assigned runway must exist at the destination airport.
        /// </summary>
        private bool ReturnAircraftWithinRangeToRunway(Aircraft aircraft, int range)
        {
            Airport airport = aircraft.ReturnDestAirport();
            string runwayId = aircraft.AircraftStateFlags.assignedRunway;
            WorldCoordinate runwayEnd = airport.runwaysById[runwayId].ReturnStartCoord(aircraft.AircraftStateFlags.assignedExtendedThreshold);
            float distToAirport = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, runwayEnd);
            return distToAirport < range;
        }
        
        /// <summary>
        /// The field-in-sight report takes precedence; the established report is offered only after
        /// an IAF or IF clearance and only until it has been made.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
            List<PlayerAction> playerActions = new List<PlayerAction>();
            
            if (stateFlags.waitingCallFieldInSight && stateFlags.calledFieldInSight == false)
            {
                playerActions.Add(new ReportFieldInSightAction(aircraft, commonData));
            }
            else
            if (stateFlags.calledEstablished == false && (stateFlags.isClearedIaf || stateFlags.isClearedIf))
            {
                playerActions.Add(new EstablishedOnILSAction(aircraft, commonData));
            }
            
            // Returns null rather than an empty list when no action applies.
            return playerActions.Count > 0 ? playerActions : null;
        }
    }
        
    /// <summary>
    /// Tracks go-around progress and altitude for aircraft flying a missed approach; it never
    /// produces a transmission.
    /// </summary>
    [CreateAssetMenuAttribute(menuName = "TorriLio/AITasks/Tracon/Aircraft Go Around Handler")]
    public class AircraftGoAroundHandler : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.ControlledAircraft[i];
                
                if (atcAI.ReturnAircraftCanBeHandled(aircraft) == false)
                    continue;

                AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;

                if (stateFlags.isGoingAround == false)
                    continue;
                
                // Once true, hasGoAroundPassedAirport is never recomputed here, so it latches for
                // the rest of the go-around.
                if (stateFlags.hasGoAroundPassedAirport == false)
                {
                    var airport = aircraft.ReturnDestAirport();
                    string runwayId = stateFlags.assignedRunway;
                    Vector3 runwayEnd = airport.runwaysById[runwayId].ReturnStartPos(atcAI.CommonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);
                    Vector3 planePos = aircraft.WorldPosition.Position;
                    float planeHeading = aircraft.AircraftData.HeadingTrue;
                    // The aircraft counts as past the airport when the direction to the runway
                    // start falls behind its true heading.
                    Vector3 targetDir = (runwayEnd - planePos).normalized;

                    // determine if we have passed the runway threshold
                    stateFlags.hasGoAroundPassedAirport =
                        PositionUtilities.ReturnFrontBehindFromBearing(planeHeading, targetDir) == 
                        PositionUtilities.FrontBehind.Behind;
                }

                // While being vectored before IF clearance, the assigned altitude follows the
                // current waypoint's planned altitude on every evaluation.
                if (stateFlags.currentVectorInstruction.IsInVectorSegment && stateFlags.isClearedIf == false)
                {
                    stateFlags.assignedAltitude = aircraft.WaypointPath.CurrentWaypoint.plannedAlt;
                }


            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }
    
    /// <summary>
    /// Hands climbing departures to center once they are close to their assigned altitude and a
    /// center covers their position.
    /// </summary>
    [CreateAssetMenuAttribute(menuName = "TorriLio/AITasks/Tracon/Approach Departure Center Handoff")]
    public class ApproachDepartureCenterHandoff : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.ControlledAircraft[i];
                
                if (atcAI.ReturnAircraftCanBeHandled(aircraft) == false)
                    continue;

                // Aircraft with an assigned altitude of -1, arrivals with a descent instruction,
                // go-arounds and flight plans marked not to transfer are left alone.
                if (aircraft.AircraftStateFlags.assignedAltitude == -1)
                    continue;

                // only run this algo when we can handle it
                // ideally, if it doesn't have a descent instruction do this on departure
                // if it has a descent instruction, do this on an approach
                if (aircraft.AircraftStateFlags.hasDescentInstruction)
                    continue;
                
                if (aircraft.AircraftStateFlags.isGoingAround)
                    continue;
                
                if(aircraft.FlightPlan.doNotTransferToCenter)
                    continue;

                // Altitude is rounded to whole feet before the 3000-foot band check against the
                // assignment. Example: climbing through 11,400 with 14,000 assigned is 2,600 away.
                int aircraftAlt = Mathf.RoundToInt(aircraft.AircraftData.Altitude);
                int aircraftAssignment = aircraft.AircraftStateFlags.assignedAltitude;

                if (AltitudeUtilities.ReturnWithinAltitude(aircraftAlt, aircraftAssignment, 3000))
                {
                    // Without a center at the aircraft's coordinate nothing is sent, and the check
                    // repeats on later evaluations.
                    if (atcAI.CommonData.OnReturnCenterByCoord.Invoke(aircraft, aircraft.WorldPosition.worldCoord) != null)
                    {
                        aircraft.AircraftStateFlags.handedOffCenter = true;
                        atcAI.HandoffAircraft(aircraft);
                        
                        CenterHandoffScript centerHandoffScript = 
                            new CenterHandoffScript(aircraft, atcAI, isProxy);
                        
                        return (true, centerHandoffScript, aircraft);
                    }
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }

    /// <summary>
    /// Answers "with you" calls from aircraft and proactively calls radar contact for announced
    /// departures, choosing go-around, approach or departure phrasing from the aircraft's flags.
    /// </summary>
    [CreateAssetMenuAttribute(menuName = "TorriLio/AITasks/Tracon/Approach Departure With You")]
    public class ApproachDepartureWithYouListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];

                // A with-you call without a flight plan is answered with the no-flight-plan script
                // and consumed.
                if (request is GenericWithYou)
                {
                    Aircraft aircraft = request.Aircraft;
                    
                    if (aircraft.AircraftStateFlags.hasFlightPlan == false)
                    {
                        NoFlightPlanScript noFlightPlanScript =
                            new NoFlightPlanScript(aircraft, atcAI, isProxy);

                        atcAI.HandleRequest(request);
                        
                        return (true, noFlightPlanScript, request.Aircraft);
                    }
                    
                    // HandleAircraft always reports success, so every with-you request with a
                    // flight plan is consumed here and the aircraft is announced to the
                    // controller.
                    var response = HandleAircraft(request.Aircraft, atcAI, isProxy, true);
                    
                    if (response.Item1)
                    {
                        atcAI.HandleRequest(request);
                        atcAI.AnnounceAircraft(aircraft);
                        return (true, response.Item2, aircraft);
                    }
                }
            }


            // Departures that never called in are contacted once they are announced, released by
            // the tower and airborne; givenRadarContact stops repeat contacts.
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.ControlledAircraft[i];
                
                if (atcAI.ReturnAircraftAnnounced(aircraft) == false)
                    continue;
                
                if (aircraft.AircraftStateFlags.hasFlightPlan == false)
                    continue;
                
                // skip aircraft setup for departures without "ready for take off" flag up
                if(aircraft.AircraftStateFlags.readyForRadarContact == false)
                    continue;
                
                if (aircraft.AircraftStateFlags.givenRadarContact)
                    continue;
                
                if (aircraft.AircraftData.IsOnGround)
                    continue;

                var response = HandleAircraft(aircraft, atcAI, isProxy, false);

                if (response.Item1)
                {
                    return (true, response.Item2, aircraft);
                }
            }

            return (false, null, null);
        }

        private (bool, ScriptGenerator) HandleAircraft(Aircraft aircraft, ControllerAI atcAI, bool isProxy, bool isCallIn)
        {
            AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;

            ScriptGenerator scriptGenerator;
            
            // Go-around takes precedence over descent, so a missed approach gets the go-around
            // phrasing even with a descent instruction.
            if (stateFlags.isGoingAround)
            {
                scriptGenerator = new TraconGoAroundWithYouScript(aircraft, atcAI, isProxy);
            }
            else if (stateFlags.hasDescentInstruction)
            {
                // Puts the arrival on approach and fixes its runway; these flags are what let
                // AircraftApproachHandler start sequencing it.
                stateFlags.isOnApproach = true;
                stateFlags.hasApproachInstruction = true;
                Airport destAirport = aircraft.ReturnDestAirport();
                stateFlags.assignedRunway = aircraft.FlightPlan.GetAndValidateDestRunway(aircraft, atcAI.CommonData);
                
                scriptGenerator = new TraconApproachInstructionScript(aircraft, atcAI, isProxy);
            }
            else 
            {
                // Only the departure branch sets givenRadarContact.
                stateFlags.givenRadarContact = true;

                scriptGenerator = new TraconDepartureWithYouScript(aircraft, atcAI, isProxy, isCallIn);
            }

            return (true, scriptGenerator);
        }
        
        /// <summary>
        /// The with-you action is offered only to unannounced, airborne aircraft with a flight
        /// plan.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (atcAI.ReturnAircraftAnnounced(aircraft))
                return null;

            if (aircraft.AircraftStateFlags.hasFlightPlan == false)
                return null;
            
            if (aircraft.AircraftData.IsOnGround)
                return null;

            // The ATIS letter is included only for arrivals with a descent instruction that are
            // not going around, at an airport with ATIS; otherwise an empty letter is passed.
            bool useAtis = atcAI.Airport.hasAtisFrequency &&
                           aircraft.AircraftStateFlags.hasDescentInstruction &&
                           aircraft.AircraftStateFlags.isGoingAround == false;
            string atisLetter = useAtis ? atcAI.Airport.atisInformationLetter : string.Empty;
            
            return new List<PlayerAction>() { new GenericWithYouAction(aircraft, commonData, useAtis, atisLetter) };
        }
    }

}
