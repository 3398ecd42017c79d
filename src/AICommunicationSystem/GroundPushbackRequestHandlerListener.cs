/*
 * Grants or denies pushback and startup for aircraft, and warns player aircraft that move without
 * clearance. OnEvaluate first answers the first pending pushback or startup request. A pushback is
 * approved only when EvaluatePushbackClear finds the computed pushback path free; otherwise the
 * aircraft is marked as waiting. With no such request pending, it walks ControlledAircraft, warns
 * a player who rolls without clearance once, and re-checks waiting aircraft so that a denied
 * pushback is approved once the path clears. Each branch that sets hasPushbackClearance and
 * waitingPushbackClearance sets them to opposite values, and ReturnRequestActions hides the menu
 * while either one is true.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/Ground/Pushback Request Listener")]
    public class GroundPushbackRequestHandlerListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                
                // Pushback is the only request here that can be denied; the startup request below
                // is always approved.
                if (request is PushbackRequest)
                {
                    Aircraft aircraft = request.Aircraft;

                    // Evaluate traffic situation
                    (bool clear, Aircraft blockingAircraft) = EvaluatePushbackClear(atcAI, aircraft);

                    // Handle approved clearance
                    if (clear)
                    {
                        // Approval sets the clearance flags and, for a player, generates the
                        // outgoing path inside CreatePushbackApprovedScript before the script is
                        // returned.
                        ScriptGenerator approved = CreatePushbackApprovedScript(request.Aircraft, atcAI, isProxy);
                        atcAI.AnnounceAircraft(aircraft);
                        atcAI.HandleRequest(request);
                        return (true, approved, aircraft);
                    }

                    // Otherwise Pushback Denied scenarios
                    PushbackDeniedScript denied = new PushbackDeniedScript(request.Aircraft, atcAI, isProxy, blockingAircraft);
                    // Marking the aircraft as waiting lets the ControlledAircraft loop below
                    // approve it later without a new request.
                    aircraft.AircraftStateFlags.hasPushbackClearance = false;
                    aircraft.AircraftStateFlags.waitingPushbackClearance = true;
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    return (true, denied, aircraft);



                }
                else if (request is StartupRequest)
                {
                    Aircraft aircraft = request.Aircraft;
                    
                    // Handle approved clearance
                    StartupApprovedScript approved = new StartupApprovedScript(request.Aircraft, atcAI, isProxy);
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    
                    // Startup approval counts as pushback clearance. The aircraft stops seeing
                    // pushback and startup actions and passes the pushback check in the departure
                    // taxi listener.
                    aircraft.AircraftStateFlags.hasPushbackClearance = true;
                    aircraft.AircraftStateFlags.waitingPushbackClearance = false;
                    
                    return (true, approved, aircraft);
                }
                
            }

            // Loop through and find stuck and place back waiting tasks
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                // This loop runs only when no pushback or startup request was pending, and it
                // returns on the first aircraft that needs a message.
                Aircraft aircraft = atcAI.ControlledAircraft[i];
                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                // If player is rolling without a pushback or clearance, reject and ask to stop
                if (aircraft.IsPlayer && !aircraft.AircraftPerformanceData.isGA && !flags.hasTaxiInstructions 
                    && !flags.hasTakeoffClearance && aircraft.AircraftData.IsOnGround && !flags.isLandingPhase
                    && !flags.hasPushbackClearance && !flags.wrongfulPushbackWarning && aircraft.AircraftData.GroundSpeedKnots > 3f)
                {
                    // Fires for a non-GA player on the ground who is not landing, has no taxi,
                    // takeoff or pushback clearance, and is moving faster than 3 knots. For
                    // example, a player pushing back at 4 knots without asking gets this script.
                    AircraftPushbackWithoutPermissionScript script = new AircraftPushbackWithoutPermissionScript(aircraft, atcAI, isProxy);
                    // Because the condition requires wrongfulPushbackWarning to be false, setting
                    // it makes this a one-time warning per aircraft.
                    flags.wrongfulPushbackWarning = true;
                    return (true, script, aircraft);
                }
                
                // Re-checks aircraft that were denied earlier. An aircraft that is still blocked
                // is skipped silently and checked again on a later call.
                if (atcAI.ReturnAircraftCanBeHandled(aircraft) && flags.waitingPushbackClearance)
                {
                    (bool clear, Aircraft blockingAircraft) = EvaluatePushbackClear(atcAI, aircraft);

                    if (clear)
                    {
                        // Handle approved clearance
                        ScriptGenerator approved = CreatePushbackApprovedScript(aircraft, atcAI, isProxy);
                        // No HandleRequest here, because the original request was already handled
                        // when the denial was sent.
                        return (true, approved, aircraft);

                    }
                }
            }

            return (false, null, null);
        }
        
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Each guard returns null. The menu goes only to a grounded aircraft at this airport
            // that has no descent instruction, taxi instructions or pushback clearance, is not
            // already waiting, and is not held for release.
            if (aircraft.AircraftStateFlags.hasDescentInstruction) return null;
            if (!aircraft.AircraftData.IsOnGround) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (aircraft.AircraftStateFlags.hasTaxiInstructions) return null;
            if (aircraft.AircraftStateFlags.hasPushbackClearance) return null;
            if (aircraft.AircraftStateFlags.waitingPushbackClearance) return null;
            if (aircraft.FlightPlan.holdForRelease) return null;
            
            return new List<PlayerAction>
            {
                new PushbackRequestAction(aircraft, commonData),
                new StartupRequestAction(aircraft, commonData)
            };
        }


        /// <summary>
        /// Builds the approval script and sets hasPushbackClearance to true and
        /// waitingPushbackClearance to false. Both the request branch and the waiting-aircraft loop
        /// use it.
        /// </summary>
        private ScriptGenerator CreatePushbackApprovedScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy )
        {
            // For a player, an outgoing path from the gate to the planned departure runway is
            // generated first. This happens only when the flight plan names a runway and the
            // controller has an airport.
            if (aircraft.IsPlayer)
            {
                string departRunway = aircraft.FlightPlan.planDepartRunway;
                if (!string.IsNullOrEmpty(departRunway) && atcAI.Airport != null)
                {
                    atcAI.Airport.airportInstance.Pathing.GenerateOutgoingPathByGateRadius(aircraft.WorldPosition, departRunway, aircraft.AircraftStateFlags.assignedExtendedThreshold);
                }
            }

            PushbackApprovedScript approved = new PushbackApprovedScript(aircraft, atcAI, isProxy);
            aircraft.AircraftStateFlags.hasPushbackClearance = true;
            aircraft.AircraftStateFlags.waitingPushbackClearance = false;

            return approved;
        }


        /// <summary>
        /// searches a path a for single aircraft from their gate, and sees if a pushback can happen
        /// </summary>
        private (bool, Aircraft) EvaluatePushbackClear(ControllerAI atcAI, Aircraft queryAircraft)
        {
            // If there isn't a home airport for the ATC for some reason default to always clear.
            Airport atcAirport = atcAI.Airport;
            // Each early (true, null) return approves the pushback when the check cannot be made:
            // no airport, no airport instance, no taxi readback, or no pushback path.
            if (atcAirport == null)
            {
                return (true, null);
            }

            AirportInstance airportInstance = atcAirport.airportInstance;
            if (airportInstance == null)
            {
                return (true, null);
            }

            // Get necessary objects 
            Pathing.TaxiPathCalculator tPC = airportInstance.Pathing.PathCalculator;
            string departRunway = queryAircraft.FlightPlan.planDepartRunway;
            Vector3 startPos = queryAircraft.WorldPosition.Position;
            // The runway path is looked up by the same flight-plan runway id as departRunway, and
            // endPos is taken from that runway path relative to startPos.
            Pathing.RunwayPath startRunway = atcAirport.airportInstance.Pathing.ReturnRunwayPathById(queryAircraft.FlightPlan.planDepartRunway);
            Vector3 endPos = startRunway.ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(departRunway, startPos);

            // Calculate initial pushback path to see if anything is already here
            TaxiReadback readback = tPC.ReturnTaxiReadback(startPos, endPos, departRunway, new List<string>(), 
                Pathing.TaxiDirection.Outgoing, Vector3.zero, true, false, true, true, Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle);

            if (readback == null)
            {
                return (true, null);
            }

            // The pushback path is derived from the readback's taxi point path, and both checks
            // below test against it.
            List<WorldPosition> path = tPC.CalculatePushbackPath(readback.taxiPointPath, queryAircraft);
            if (path == null)
            {
                return (true, null);
            }

            // An aircraft is in the way when it is within 8 world units of any path point. For
            // example, one at 5 units from a point blocks the pushback; one at 9 units from every
            // point does not.
            float bufferDistance = 8f; // larger values run the risk of always rejecting

            foreach (Aircraft aircraft in airportInstance.AircraftAtAirport)
            {
                if (aircraft == queryAircraft) continue;

                if (aircraft.AircraftData.IsParked) continue; // ignore parked aircraft

                // Only landing aircraft or aircraft already cleared to push back count in this
                // proximity test; all other unparked aircraft are ignored here.
                if (!aircraft.AircraftStateFlags.isLandingPhase && !aircraft.AircraftStateFlags.hasPushbackClearance)
                {
                    continue;
                }


                foreach (WorldPosition pathWp in path)
                {
                    // The first match returns that aircraft as the blocker, so at most one
                    // blocking aircraft is reported.
                    if (Vector3.Distance(aircraft.transform.position, pathWp.Position) <= bufferDistance)
                    {
                        // In the pathways and not parked so we return false
                        return (false, aircraft);
                    }
                }

            }

            // Now check the path for taxi collisions
            foreach (WorldPosition wp in path)
            {
                (bool collision, AirportTaxiManager.TaxiBlocker blocker) = airportInstance.TaxiManager.DetectCollision(queryAircraft, wp.Position);
                // In the second pass the taxi manager is asked about each path point, and the
                // first collision returns its blocking aircraft.
                if (collision)
                {
                    return (false, blocker.blockingAircraft);
                }
            }


            // If all else fails it's clear 
            return (true, null);
        }
        

    }

}
