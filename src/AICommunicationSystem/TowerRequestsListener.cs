/*
 * Decides the tower's next transmission, and in a second class the ground controller's handoff to
 * tower. Each OnEvaluate call returns at most one script. The first pending departure,
 * hold-for-release, arrival or go-around request is answered and handled. Only when no request is
 * answered does a pass over controlled aircraft issue a follow-up: clearing a held departure or a
 * continued arrival once the runway is free, telling a landed aircraft to vacate, then handing it
 * to ground. Both passes share the aircraft's state flags, which each step sets so that the next
 * call picks up where the last one left off, and ReturnRequestActions offers the player the call
 * that fits those same flags.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Answers departure, hold-for-release, arrival and go-around calls, then clears held departures
    /// and continued arrivals once the runway is free, tells landed aircraft to vacate and hands them
    /// to ground.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/Tower/Tower Requests Listener")]
    public class TowerRequestsListener : AITaskBase
    {
        /// <summary>
        /// Returns (true, script, aircraft) for the single transmission to make now, or (false,
        /// null, null) when nothing is due. Requests take precedence over follow-ups because the
        /// first loop returns before the second one runs.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            AirportRunwayController runways = atcAI.Airport.airportInstance.RunwayController;
            // Request types this task does not know reach the continue below and are left pending.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                Aircraft aircraft = request.Aircraft;
                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                ScriptGenerator script;
                if (request is TowerDepartureRequest || request is HoldForReleaseRequest)
                {
                    // Both flags are set whichever answer follows, so GroundTowerHandoff skips
                    // this aircraft from now on.
                    flags.handedOffTower = true;
                    flags.isReadyForDeparture = true;
                    // The ContainsKey test runs first and short-circuits, because
                    // WithinFeetOfRunway indexes runwaysById directly. An unknown runway and a
                    // position more than 600 ft from the centreline both get the not-near answer.
                    if (!atcAI.Airport.runwaysById.ContainsKey(flags.assignedRunway) || !WithinFeetOfRunway(atcAI, aircraft, 600f))
                        script = new AircraftNotNearDepartureRunwayScript(aircraft, atcAI, isProxy);
                    else if (runways.ReturnRunwayBlockedForCrossing(flags.assignedRunway, aircraft))
                    {
                        // Held short until the loop below clears it by command.
                        flags.holdShortRunwayInstruction = true;
                        flags.isToldToHoldTaxiPosition = true;
                        // The hold-position script is told whether another aircraft is taking off
                        // from or landing on that runway.
                        script = new AircraftTakeoffHoldPositionScript(aircraft, atcAI, isProxy, runways.ReturnHasAircraftTakingOffOrLanding(flags.assignedRunway, aircraft), 1);
                    }
                    else
                        script = ClearForTakeoff(atcAI, aircraft, isProxy, false, request is HoldForReleaseRequest);
                }
                else if (request is TowerArrivalRequest)
                {
                    // Set before the runway check, so the follow-up pass and ReturnRequestActions
                    // treat the aircraft as an arrival from now on.
                    flags.isLandingPhase = true;
                    // An arrival without a known runway is given the flight plan's validated
                    // destination runway before the blocked test, which needs a valid id.
                    if (!atcAI.Airport.runwaysById.ContainsKey(flags.assignedRunway))
                        flags.assignedRunway = aircraft.FlightPlan.GetAndValidateDestRunway(aircraft, atcAI.CommonData);
                    // A blocked runway gets a continue instead of a landing clearance. The second
                    // loop clears the aircraft to land once hasSpokenContinue is set and the
                    // runway is free.
                    script = runways.ReturnRunwayBlockedForCrossing(flags.assignedRunway, aircraft)
                        ? new TowerLandingContinueScript(aircraft, atcAI, isProxy)
                        : ClearToLand(atcAI, aircraft, isProxy);
                }
                else if (request is TowerGoAroundRequest)
                {
                    flags.SetToGoAroundState();
                    script = new GoAroundContextScript(aircraft, atcAI, isProxy, true);
                }
                else continue;

                // Reached only for a recognised request: the aircraft is announced and the request
                // is passed to HandleRequest before the script is returned.
                atcAI.AnnounceAircraft(aircraft);
                atcAI.HandleRequest(request);
                return (true, script, aircraft);
            }

            // Runs only when no pending request was answered. The first follow-up found ends the
            // call, so at most one aircraft is served per call.
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.ControlledAircraft[i];
                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                // Skipping aircraft without a known runway means the runwaysById lookups below
                // always find the runway.
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft) || !atcAI.Airport.runwaysById.ContainsKey(flags.assignedRunway)) continue;
                bool runwayBlocked = runways.ReturnRunwayBlockedForCrossing(flags.assignedRunway, aircraft);

                // A departure held short by the first loop is cleared as a command (isCommand
                // true) as soon as the runway is no longer blocked. ClearForTakeoff resets
                // holdShortRunwayInstruction, so this fires only once.
                if (flags.holdShortRunwayInstruction && !flags.hasTakeoffClearance && !runwayBlocked)
                    return (true, ClearForTakeoff(atcAI, aircraft, isProxy, true, false), aircraft);

                // An arrival told to continue is cleared to land while it is still airborne and
                // the runway is free. ClearToLand sets hasLandingClearance, so this fires only
                // once.
                if (flags.hasSpokenContinue && !flags.hasLandingClearance && !aircraft.AircraftData.IsOnGround && !runwayBlocked)
                    return (true, ClearToLand(atcAI, aircraft, isProxy), aircraft);

                // From here on only cleared arrivals on the ground remain: first the vacate call,
                // then the handoff.
                if (!flags.isLandingPhase || !flags.hasLandingClearance || !aircraft.AircraftData.IsOnGround) continue;
                // hasLanded records that the vacate call was given, so later calls move on to the
                // distance check.
                if (!flags.hasLanded)
                {
                    flags.hasLanded = true;
                    return (true, new VacateRunwayScript(aircraft, atcAI, isProxy), aircraft);
                }
                // The handoff waits until the aircraft is farther from the centreline than the
                // runway is wide. With a runway 150 ft wide, an aircraft 120 ft off the centreline
                // stays with tower and one 160 ft off is handed to ground.
                if (!WithinFeetOfRunway(atcAI, aircraft, atcAI.Airport.runwaysById[flags.assignedRunway].widthFeet))
                {
                    atcAI.HandoffAircraft(aircraft);
                    return (true, new TowerGroundHandoffScript(aircraft, atcAI, isProxy), aircraft);
                }
            }
            return (false, null, null);
        }

        /// <summary>
        /// Shared by the first-loop clearance and the held-departure follow-up. It drops the
        /// hold-short flag and reads the runway's last wake before adding this aircraft to the
        /// runway's take-offs and landings. It returns a release clearance when release is set,
        /// otherwise a take-off clearance carrying that wake and isCommand.
        /// </summary>
        private static ScriptGenerator ClearForTakeoff(ControllerAI atcAI, Aircraft aircraft, bool isProxy, bool isCommand, bool release)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            AirportRunwayController runways = atcAI.Airport.airportInstance.RunwayController;
            flags.holdShortRunwayInstruction = false;
            var wake = runways.ReturnLastWakeOnRunwayById(flags.assignedRunway);
            runways.AddAircraftToTakeoffLandings(flags.assignedRunway, aircraft);
            if (release) return new HoldForReleaseClearanceScript(aircraft, atcAI, isProxy);
            return new TakeoffClearanceScript(aircraft, atcAI, isProxy, isCommand, wake);
        }

        /// <summary>
        /// Sets the landing clearance and registers the aircraft on the runway before the script is
        /// built. Used both for an arrival request and for the continue follow-up.
        /// </summary>
        private static ScriptGenerator ClearToLand(ControllerAI atcAI, Aircraft aircraft, bool isProxy)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            flags.hasLandingClearance = true;
            atcAI.Airport.airportInstance.RunwayController.AddAircraftToTakeoffLandings(flags.assignedRunway, aircraft);
            // Traffic has its parking before it calls; the player is given it with the landing clearance.
            if (aircraft.IsPlayer && !flags.gateAssignmentComplete)
            {
                // gateAssignmentComplete stops any later landing clearance from assigning the
                // player another gate.
                flags.assignedGate = atcAI.Airport.airportInstance.GateController.AssignGateByPosition(aircraft, atcAI.CommonData, false, false);
                flags.gateAssignmentComplete = true;
            }
            return new LandingClearanceScript(aircraft, atcAI, isProxy);
        }

        /// <summary>Whether the aircraft is within the given feet of the assigned runway's centreline.</summary>
        public static bool WithinFeetOfRunway(ControllerAI atcAI, Aircraft aircraft, float feet)
        {
            // Indexes runwaysById without a check, so callers must make sure the assigned runway
            // is present.
            RunwayDetails runway = atcAI.Airport.runwaysById[aircraft.AircraftStateFlags.assignedRunway];
            PlayerData playerData = atcAI.CommonData.PlayerData;
            Vector3 position = aircraft.WorldPosition.Position;
            // Projects the position onto the path from the runway's start to its end and measures
            // to that point, so the distance is taken sideways from the centreline rather than
            // from a threshold.
            Vector3 onCentreline = TransformUtilities.PointAlongPath(runway.ReturnStartPos(playerData, false), runway.ReturnEndPos(playerData), position);
            return PositionUtilities.DistanceWithinFeet(feet, position, onCentreline);
        }

        /// <summary>
        /// Offers the player at most one call, or null for none. Aircraft that are not at this
        /// airport get nothing.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (aircraft.AircraftData.IsOnGround)
            {
                // Departures with a runway, until cleared; without a tower a release is asked for.
                if (flags.hasDescentInstruction || flags.hasTakeoffClearance || !flags.HasAssignedRunway) return null;
                return new List<PlayerAction> { atcAI.Airport.hasTowerFrequency
                    ? new TowerDepartureRequestAction(aircraft, commonData) : new HoldForReleaseRequestAction(aircraft, commonData) };
            }
            // An airborne aircraft with a landing clearance is offered only a go-around.
            if (flags.hasLandingClearance) return new List<PlayerAction> { new GoAroundRequestAction(aircraft, commonData) };
            // The test reads as announced || (!isLandingPhase && !hasDescentInstruction). So an
            // unannounced aircraft with a descent instruction that is not yet in its landing phase
            // still gets the arrival call.
            if (atcAI.ReturnAircraftAnnounced(aircraft) || !flags.isLandingPhase && !flags.hasDescentInstruction) return null;
            return new List<PlayerAction> { new TowerArrivalRequestAction(aircraft, commonData) };
        }
    }

    /// <summary>
    /// Ground hands a departure taxiing to its runway over to tower once it nears the runway with no crossing left.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/Ground/Tower Handoff")]
    public class GroundTowerHandoff : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Ground never hands off as a proxy, nor at an airport with no tower frequency.
            if (isProxy || !atcAI.Airport.hasTowerFrequency) return (false, null, null);
            for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.ControlledAircraft[i];
                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                // Only taxiing departures qualify: on the ground, with no descent instruction,
                // holding taxi instructions, not yet handed off, and with a known runway.
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft) || !aircraft.AircraftData.IsOnGround || flags.hasDescentInstruction) continue;
                if (!flags.hasTaxiInstructions || flags.handedOffTower || !atcAI.Airport.runwaysById.ContainsKey(flags.assignedRunway)) continue;
                // A null TaxiReadback makes the comparison false, so the aircraft is not skipped.
                // Any runway hold short still listed keeps it on ground.
                if (aircraft.TaxiReadback?.runwayHoldShorts.Count > 0) continue;
                if (!TowerRequestsListener.WithinFeetOfRunway(atcAI, aircraft, 600f)) continue;
                // Setting handedOffTower keeps the next call from handing the same aircraft off
                // again.
                flags.handedOffTower = true;
                atcAI.HandoffAircraft(aircraft);
                return (true, new GenericTowerHandoffScript(aircraft, atcAI, isProxy, false), aircraft);
            }
            return (false, null, null);
        }

        /// <summary>
        /// The player makes no request through this task.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData) => null;
    }
}
