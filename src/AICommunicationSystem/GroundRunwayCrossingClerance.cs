/*
 * Issues runway crossing clearances to taxiing aircraft whose taxi readback contains a runway
 * hold-short. OnEvaluate first answers the first pending waiting-to-cross request. It either holds
 * the aircraft short when the runway controller reports the runway blocked, or adds the aircraft
 * to the runway and clears it across. If no request produced a reply, it scans ControlledAircraft
 * and clears at most one eligible aircraft per call once the runway is free. An AI aircraft must
 * be waiting at the hold-short with room to enter; a player must have asked already or be near the
 * runway. Each clearance uses the first hold-short in the readback and is recorded on both the
 * runway controller and the aircraft.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/Ground/Runway Crossing Clearance")]
    public class GroundRunwayCrossingClerance : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                
                if (request is WaitingToCrossRequest)
                {
                    Aircraft aircraft = request.Aircraft;
                    AircraftStateFlags flags = aircraft.AircraftStateFlags;

                    // A request with no hold-short is logged, handled and skipped, and the loop
                    // moves on to the next request instead of returning.
                    if (aircraft.TaxiReadback.runwayHoldShorts.Count == 0)
                    {
                        Debug.LogError("Waiting to cross action has been processed but no Taxi Readback exists for " + aircraft.name + ". This should not be possible!");
                        atcAI.HandleRequest(request);
                        continue;
                    }

                    // Only the first hold-short is used; later crossings on the same route are not
                    // considered in this step.
                    RunwayHoldShort rHs = aircraft.TaxiReadback.runwayHoldShorts[0];
                    string holdRunwayIdentifier = rHs.RunwayIdentifier;

                    // Blocked: the request is consumed and isWaitingRunwayCrossing is set, so the
                    // scan below can clear the aircraft later without a new request.
                    if (atcAI.Airport.airportInstance.RunwayController.ReturnRunwayBlockedForCrossing(holdRunwayIdentifier, aircraft))
                    {
                        atcAI.HandleRequest(request);
                        flags.isWaitingRunwayCrossing = true;
                        RunwayCrossingHoldShortScript holdScript = new RunwayCrossingHoldShortScript(aircraft, atcAI, isProxy, holdRunwayIdentifier);
                        return (true, holdScript, aircraft);
                    }

                    // Add crossing
                    atcAI.Airport.airportInstance.RunwayController.AddAircraftOnRunwayById(holdRunwayIdentifier, aircraft);
                    aircraft.AddRunwayClearanceIssued(holdRunwayIdentifier);
                    atcAI.HandleRequest(request);
                    RunwayCrossingScript script = new RunwayCrossingScript(aircraft, atcAI, isProxy);
                    return (true, script, aircraft);


                }

            }


            // Reached only when the first loop answered no waiting-to-cross request.
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.ControlledAircraft[i];

                // Exclude aircraft that cannot be handled
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft)) continue;
                
                // Exclude aircraft not at this airport
                if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) continue;
                
                // Exclude airborne aircraft
                if (!aircraft.AircraftData.IsOnGround) continue;
                   
                // Must be taxiing to be able to accept script crossing
                if (!aircraft.AircraftStateFlags.hasTaxiInstructions) continue;
                
                // Takeoff clearance exclusion unless aircraft has special override
                if (aircraft.AircraftStateFlags.hasTakeoffClearance && !aircraft.AircraftStateFlags.isLandingPhase) continue;

                // The guards above do not check the readback. This check keeps the index below
                // from running on an aircraft with no hold-shorts.
                if (aircraft.TaxiReadback == null || aircraft.TaxiReadback.runwayHoldShorts.Count == 0) continue;

                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                RunwayHoldShort rHs = aircraft.TaxiReadback.runwayHoldShorts[0];
                string holdRunwayIdentifier = rHs.RunwayIdentifier;
                RunwayDetails rD = atcAI.Airport.runwaysById[holdRunwayIdentifier];


                // For a player, waitingRunwayCrossingTime grows by Time.deltaTime on each call
                // while the aircraft is waiting, and drops back to zero when it is not.
                if (aircraft.IsPlayer)
                {
                    if (flags.isWaitingRunwayCrossing)
                    {
                        flags.waitingRunwayCrossingTime += Time.deltaTime;
                    }
                    else
                    {
                        flags.waitingRunwayCrossingTime = 0f;
                    }


                }

                // While the runway is blocked, nothing is issued and the aircraft is checked again
                // on a later call.
                if (!atcAI.Airport.airportInstance.RunwayController.ReturnRunwayBlockedForCrossing(holdRunwayIdentifier, aircraft))
                {
                    if (aircraft.IsPlayer)
                    {
                        // If not waiting and not in the holding area do not grant runway crossing - player must talk to ATC
                        if (!flags.isWaitingRunwayCrossing)
                        {
                            // A player who has not asked is cleared only when close to the runway.
                            // The position is projected onto the line from runway start to runway
                            // end, and the distance to that point is tested by DistanceWithinFeet
                            // with the runway width in feet and the 80 offset.
                            Vector3 runwayStart = rD.ReturnStartPos(atcAI.CommonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);
                            Vector3 runwayEnd = rD.ReturnEndPos(atcAI.CommonData.PlayerData);
                            Vector3 position = aircraft.WorldPosition.Position;
                            Vector3 pointOnPath = TransformUtilities.PointAlongPath(runwayStart, runwayEnd, position);

                            bool isNear = PositionUtilities.DistanceWithinFeet(rD.widthFeet, position, pointOnPath, 80f); // offset for some leniency

                            if (!isNear)
                            {
                                continue;
                            }

                        }
                        
                    }
                    else
                    {
                        // An AI aircraft is cleared only when it is waiting at the hold-short, has
                        // room to enter, and has a hold-short set.
                        if (!flags.isWaitingRunwayHoldShort || !flags.hasRoomToEnterHoldShortRunway 
                            || !(flags.runwayHoldShort != null) 
                            || atcAI.Airport.airportInstance.RunwayController.ReturnRunwayBlockedForCrossing(holdRunwayIdentifier, aircraft)
                        )
                        {
                            continue;
                        }

                    }
                    
                    atcAI.Airport.airportInstance.RunwayController.AddAircraftOnRunwayById(holdRunwayIdentifier, aircraft);
                    aircraft.AddRunwayClearanceIssued(rD.runwayIdentifier);
                    // Clearing this flag brings the crossing request back into the player menu,
                    // which hides the request while the flag is set.
                    flags.isWaitingRunwayCrossing = false;
                    RunwayCrossingScript script = new RunwayCrossingScript(aircraft, atcAI, isProxy);
                    return (true, script, aircraft);
                }

            }
            
            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Exclude aircraft not at this airport
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            
            // Exclude airborne aircraft
            if (!aircraft.AircraftData.IsOnGround) return null;
            
            // Must be taxiing to be able to accept script crossing
            if (!aircraft.AircraftStateFlags.hasTaxiInstructions) return null;
            
            // Takeoff clearance exclusion unless aircraft has special override
            if (aircraft.AircraftStateFlags.hasTakeoffClearance && !aircraft.AircraftStateFlags.hasDescentInstruction) return null;

            if (aircraft.TaxiReadback == null) return null;

            if (aircraft.TaxiReadback.runwayHoldShorts.Count == 0) return null;

            // Hidden while the aircraft is waiting, so a held player cannot send the request again
            // until the crossing is granted.
            if (aircraft.AircraftStateFlags.isWaitingRunwayCrossing) return null;
            return new List<PlayerAction>
            {
                new WaitingToCrossRequestAction(aircraft, atcAI, commonData)
            };
        }
    }

}
