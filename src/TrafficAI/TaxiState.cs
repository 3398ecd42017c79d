/*
 * Moves one aircraft along its taxi path on each tick and decides whether it must brake. OnTick
 * collects brake reasons in turn: an empty path or debug hold, a taxi collision (kept until that
 * blocker clears), a required runway hold short, a reservation conflict with another aircraft that
 * a swap did not resolve, and a hold-position instruction. The final decision goes to the spline
 * controller. The point just reached is then dropped from the front of the path and the
 * reservation is updated. When the path runs out, or a point on the departure runway is reached,
 * control passes to the Takeoff or Parked flight state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Pathing;

namespace TrafficAI
{
    public class TaxiState : TrafficLogicStateBase
    {
        /// <summary>
        /// Owning TrafficTaxiState, used to push sibling substates such as SwitchToTowerTaxiState.
        /// </summary>
        private IStateMachine parentStateMachine;
        private TrafficTaxiState trafficTaxiState;
        /// <summary>
        /// Distance to a held-for aircraft's hold position within which the reservation conflict
        /// triggers braking or a swap attempt.
        /// </summary>
        const float holdDistanceAircraft = 10f;
        /// <summary>
        /// Distance to a runway hold-short point within which the aircraft stops and is marked as
        /// waiting at the hold short.
        /// </summary>
        const float holdDistanceRunway = 5f;
        /// <summary>
        /// Grows by 2 each time a path point is reached and is never reduced, so it is positive
        /// whenever the removal check runs.
        /// </summary>
        int totalPathCount;
        /// <summary>
        /// Seconds of braking after a swap attempt before another swap may be tried.
        /// </summary>
        const float swapWaitTimeMax = 5f;
        /// <summary>
        /// Time.time of the last swap attempt, compared against swapWaitTimeMax.
        /// </summary>
        float swapWaitTimer;
        /// <summary>
        /// Limits swap attempts to one per blocking episode, unless the aircraft is ready for
        /// departure.
        /// </summary>
        bool triedSwapReservations;
        private AirportTaxiManager TaxiManager => CurrentAirport.airportInstance.TaxiManager;
        private AircraftVelocityController TaxiLocomotion => logicController.VelocityController;
        /// <summary>
        /// Live list owned by the spline controller; this state removes reached points from its
        /// front, so index 0 is always the last point passed.
        /// </summary>
        private List<TaxiPoint> TaxiPath => logicController.SplineController.TaxiPath;
        private List<RunwayHoldShort> RunwayHoldShorts => logicController.SplineController.RunwayHoldShorts;
        private TaxiReservationSystem ReservationSystem => logicController.SplineController.ReservationSystem;
        private TrafficSplineController SplineController => logicController.SplineController;

        /// <summary>
        /// Both are set at the end of a tick and read at the start of the next, so the hold-short
        /// check uses the previous tick's target. Both are null until the first tick reaches that
        /// assignment.
        /// </summary>
        private TaxiPoint currentPoint, lastPoint;

        /// <summary>
        /// Blocker found by the last collision check. While it is set, only that blocker is
        /// rechecked, and the aircraft brakes.
        /// </summary>
        private AirportTaxiManager.TaxiBlocker waitingForBlocker;
        /// <summary>
        /// Position the collision was detected from. The recheck uses this stored point, not the
        /// aircraft's current position.
        /// </summary>
        private WorldPosition waitingForBlockerPos;

        public TaxiState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficTaxiState trafficTaxiState) : base(logicController) 
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficTaxiState = trafficTaxiState;
        }

        public override void OnTick()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            // OnEnter sets HasBlockers to true, so the first tick clears this aircraft's taxi
            // blockers once and then resets the flag.
            if (trafficTaxiState.HasBlockers)
            {
                CurrentAirport.airportInstance.TaxiManager.ClearTaxiBlockers(aircraft);
                trafficTaxiState.SetHasBlockers(false);
            }

            bool shouldApplyBrakes = false;

            if (logicController.DebugHoldAircraft)
            {
                shouldApplyBrakes = true;
            }

            if (TaxiPath.Count == 0)
            {
                shouldApplyBrakes = true;
            }

            // Spoilers and flaps are retracted only once. Resetting the flags stops the sim call
            // from repeating on every tick.
            if (aircraft.AircraftData.isSpoilerSet == true)
            {
                if (aircraft.AircraftData.InSim == true)
                {
                    aircraft.AircraftData.TrafficInjector.AircraftSpoilersOff(aircraft.AircraftData.SimObjectId);
                }

                aircraft.AircraftData.SetIsSpoilerSet(false);
            }

            if (aircraft.AircraftData.isFlapsSet == true)
            {
                if (aircraft.AircraftData.InSim == true)
                {
                    aircraft.AircraftData.TrafficInjector.AircraftFlapsRetract(aircraft.AircraftData.SimObjectId);
                }

                aircraft.AircraftData.SetIsFlapsSet(false);
            }

            // Collision logic runs only when nothing has already forced a stop.
            if (shouldApplyBrakes == false && CurrentAirport != null)
            {
                if (waitingForBlocker == null)
                {

                    Vector3 from = aircraft.transform.position;
                    // The look-ahead point is used when taxiing to a runway, or when at least two
                    // points remain. On the last point toward a gate, the aircraft's own position
                    // is used.
                    if(SplineController.TaxiToRunway == true || (SplineController.TaxiToRunway == false && TaxiPath.Count >= 2))
                    {
                        from = SplineController.OnTickLookAhead();
                    }

                    (bool hasCollision, AirportTaxiManager.TaxiBlocker taxiBlocker) = TaxiManager.DetectCollision(aircraft, from);


                    // The blocker and the check position are stored, so later ticks take the else
                    // branch instead of running a full detection again.
                    if (hasCollision)
                    {
                        shouldApplyBrakes = true;
                        waitingForBlocker = taxiBlocker;
                        waitingForBlockerPos = new WorldPosition(from, logicController.CommonData.PlayerData);
                    }

                }
                else
                {
                    shouldApplyBrakes = true;

                    // The aircraft keeps braking until this blocker no longer collides at the
                    // stored position. Then waitingForBlocker is cleared and a full detection runs
                    // again on the next tick.
                    bool collision = TaxiManager.DetectCollisionSingleBlocker(waitingForBlockerPos.Position,
                        waitingForBlocker);

                    if (!collision)
                    {
                        waitingForBlocker = null;
                    }
                }

            }

            (Aircraft holdAircraft, Vector3 holdPosition, TaxiPoint holdPoint) =
                ReservationSystem.ReturnNextHoldPoint(aircraft);

            // Hold-short handling applies only while the current target is a runway hold-short
            // point, the aircraft is not being taxied onto the runway, and comms are not bypassed.
            // Otherwise the crossing wait timer is reset.
            if (currentPoint != null && trafficTaxiState.TaxiOntoRunway == false &&
                !logicController.DebugIgnoreComms && currentPoint.IsRunwayHoldShort)
            {
                RunwayPath holdShort = currentPoint.RunwayHoldShortTarget;
                string id1 = holdShort.IdentifierStart;
                string id2 = holdShort.IdentifierEnd;

                // True when neither runway end has had a crossing issued; a hold short is then
                // required only if this runway is in the path's hold-short list.
                bool noCrossingIssued = !aircraft.RunwayIdCrossingsIssued.Contains(id1) &&
                                        !aircraft.RunwayIdCrossingsIssued.Contains(id2);
                bool holdShortRequired = false;

                // After handoff to tower while taxiing out, the hold short of the target runway is
                // always required. Once the aircraft has stopped there, SwitchToTowerTaxiState
                // takes over.
                if (Flags.handedOffTower && SplineController.TaxiToRunway)
                {
                    if (SplineController.RunwayTargetId == id1 || SplineController.RunwayTargetId == id2)
                    {
                        holdShortRequired = true;
                      
                        if (TaxiLocomotion.IsStopped)
                        {
                            parentStateMachine.PushSubstate<SwitchToTowerTaxiState>();
                        }
                    }
                }

                // Outside that case, a hold short is needed only for runways with no crossing
                // issued that also appear in the path's hold-short list.
                if (!holdShortRequired && noCrossingIssued)
                {
                    foreach (RunwayHoldShort runwayHoldShort in RunwayHoldShorts)
                    {
                        if (runwayHoldShort.RunwayPathTarget == holdShort)
                        {
                            holdShortRequired = true;
                            break;
                        }
                    }
                }


                if (holdShortRequired)
                {
                    Vector3 holdShortPosition = currentPoint.Position;
                    float holdDist = Vector3.Distance(aircraft.transform.position, holdShortPosition);

                    // Within 5 units of the hold-short point, the aircraft stops and records which
                    // runway it is holding for.
                    if (holdDist < holdDistanceRunway)
                    {
                        Flags.isWaitingRunwayHoldShort = true;
                        Flags.runwayHoldShort = holdShort;
                        shouldApplyBrakes = true;

                        // holdPoint is where this aircraft must stop for another aircraft. The
                        // loop sums path length from TaxiPath[0] up to that point, skipping points
                        // inside a runway, to see if there is space off the runway.
                        if (holdPoint != null)
                        {
                            TaxiPoint lastStopPoint = TaxiPath[0];
                            float holdInBetweenDistance = 0f;


                            foreach (TaxiPoint point in TaxiPath)
                            {
                                if (!point.IsPointWithinRunway)
                                {
                                    if (point.Equals(holdPoint))
                                    {
                                        break;
                                    }

                                    float dist = Vector3.Distance(lastStopPoint.Position, point.Position);
                                    holdInBetweenDistance += dist;
                                    lastStopPoint = point;
                                }

                            }

                            // Example: off-runway segments of 8 and 15 units before holdPoint give
                            // 23, which is more than 20, so there is room. With no holdPoint at
                            // all, room is assumed.
                            Flags.hasRoomToEnterHoldShortRunway = holdInBetweenDistance > 20;

                        } else
                        {
                            Flags.hasRoomToEnterHoldShortRunway = true;
                        }



                    }
                }
                else if (Flags.isWaitingRunwayHoldShort && Flags.trafficCommunicationStarted &&
                         logicController.ReturnAndConsumeCommunicationComplete())
                {
                    Flags.isWaitingRunwayHoldShort = false;
                    Flags.runwayHoldShort = null;
                }
                else if (Flags.isWaitingRunwayHoldShort)
                {
                    // Waiting with comms not yet complete keeps the brakes on, even once the
                    // aircraft is outside the 5-unit range.
                    shouldApplyBrakes = true;
                }

                if (shouldApplyBrakes)
                {
                    // Time spent braking at a hold short adds up each frame. It goes back to 0
                    // only when the hold-short branch is not taken.
                    Flags.waitingRunwayCrossingTime += Time.deltaTime;
                }
            }
            else
            {
                Flags.waitingRunwayCrossingTime = 0;
            }

            // Waiting at a hold short without room to move off the runway. This still runs the
            // aircraft conflict check below, so a swap can be tried.
            bool inProgressRunwayCrossing =
                Flags.isWaitingRunwayHoldShort == true && Flags.hasRoomToEnterHoldShortRunway == false;

            // Parsed as (no takeoff clearance and no lineup-and-wait) or landing phase. Aircraft
            // cleared onto the runway ignore conflicts from reservations while departing.
            bool blockAircraftCollisionRule = Flags.hasTakeoffClearance == false &&
                                              Flags.lineupAndWaitInstruction == false ||
                                              Flags.isLandingPhase == true;

            if ((!shouldApplyBrakes || inProgressRunwayCrossing) && holdPoint != null && holdAircraft != null &&
                blockAircraftCollisionRule)
            {
                if (Vector3.Distance(aircraft.transform.position, holdPosition) < holdDistanceAircraft ||
                    inProgressRunwayCrossing)
                {
                    bool result = false;
                    // A swap is tried once per episode, or on every tick once the aircraft is
                    // ready for departure. The try also restarts the retry timer.
                    if (triedSwapReservations == false || flags.isReadyForDeparture)
                    {
                        result = ReservationSystem.TrySwapReservationWithTargetAircraft(aircraft, holdAircraft);

                        triedSwapReservations = true;
                        swapWaitTimer = Time.time;
                    }


                    // The other aircraft's reservation still holds, so this aircraft must stop.
                    if (result == false)
                    {
                        shouldApplyBrakes = true;

                        // only mark as waiting for the other aircraft if they are not facing the same direction
                        Vector3 forwardOwnAircraft =
                            PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);
                        Vector3 forwardOtherAircraft =
                            PositionUtilities.ReturnVectorFromHeading(holdAircraft.AircraftData.HeadingTrue);
                        // For unit heading vectors, a dot product below 0.5 means the headings
                        // differ by more than 60 degrees. Aircraft heading roughly the same way
                        // are not marked as waiting for each other.
                        bool facingDifferentDirection =
                            Vector3.Dot(forwardOwnAircraft, forwardOtherAircraft) <
                            0.5f;

                        if (facingDifferentDirection)
                        {
                            flags.isWaitingForTaxiAircraft = true;
                            flags.holdingForTaxiAircraft = holdAircraft;
                        }
                    }
                }
            }
            else
            {
                // No conflict applies this tick, so the next conflict may try a swap at once.
                triedSwapReservations = false;
                flags.isWaitingForTaxiAircraft = false;
            }

            // Example: a swap tried at Time.time 100 with brakes still on allows another try after
            // 105.
            if (triedSwapReservations == true && shouldApplyBrakes)
            {
                if (Time.time - swapWaitTimer > swapWaitTimeMax)
                {
                    triedSwapReservations = false;
                }
            }

            float multiplier = 1;
            // On the last point toward a gate, speed scales with remaining distance, clamped
            // between the profile minimum and 1. For example, 0.4 units away with a minimum of 0.2
            // gives 0.4, and 5 units away gives 1.
            if (TaxiPath.Count == 1 && SplineController.TaxiToRunway == false && shouldApplyBrakes == false)
            {
                multiplier = Mathf.Clamp(Vector3.Distance(aircraft.transform.position, TaxiPath[0].Position),
                    logicController.TaxiProfile.MinSpeedModifierIntoGateByDistance, 1f);
            }

            // Any moving aircraft is no longer waiting on another.
            if (shouldApplyBrakes == false)
            {
                flags.isWaitingForTaxiAircraft = false;
                flags.holdingForTaxiAircraft = null;
            }

            // This comes after the waiting flags are cleared, so a hold-position instruction stops
            // the aircraft without marking it as waiting for traffic. Lineup-and-wait or takeoff
            // clearance overrides it.
            if (flags.isToldToHoldTaxiPosition == true && flags.lineupAndWaitInstruction == false &&
                flags.hasTakeoffClearance == false)
            {
                shouldApplyBrakes = true;
            }

            // Must come after every brake override above, because this call applies the final
            // decision to the spline.
            SplineController.OnTickTaxi(
                shouldApplyBrakes, multiplier);

            // The path can be empty here, for example on a tick when no route exists.
            if (TaxiPath.Count == 0)
            {
                return;
            }

            // currentPoint is the next target (TaxiPath[1]) and lastPoint the point just passed
            // (TaxiPath[0]). With one point left, both are that point.
            currentPoint = TaxiPath.Count == 1 ? TaxiPath[0] : TaxiPath[1];
            lastPoint = TaxiPath.Count == 1 ? currentPoint : TaxiPath[0];

            if (TaxiPath.Count == 1 && SplineController.TaxiToRunway == false && shouldApplyBrakes == false)
            {
                // On the final point to a gate, the point counts as reached only within 0.02
                // units, so the multiplier above eases the aircraft in.
                if (Vector3.Distance(aircraft.transform.position, currentPoint.Position) >= 0.02)
                {
                    return;
                }
            }

            // When both points are the same, progress is taken as complete. Otherwise the
            // aircraft's projection onto the lastPoint-to-currentPoint segment is measured.
            float percentageAlongPath = lastPoint == currentPoint ? 1 : TransformUtilities.ReturnPercentAlongPath(
                lastPoint.Position,
                currentPoint.Position,
                aircraft.transform.position);

            bool inRange1 = percentageAlongPath >= 1f;

            bool inRange2 = false;
            if (currentPoint != null)
            {
                inRange2 = Vector3.Distance(aircraft.transform.position, currentPoint.Position) <
                           3f;
            }


            bool isStopped = shouldApplyBrakes;
            // A point counts as reached when the segment is complete or the aircraft is within 3
            // units of it. Nothing advances while braking.
            bool inRange = (inRange2 || inRange1);
            if (isStopped || inRange == false)
            {
                return;
            }

            totalPathCount += 2;

            // Hand off to takeoff when taxiing out with no readback hold shorts left, and either
            // on a runway point while ready for departure, or with at most one point left.
            if (SplineController.TaxiToRunway && currentPoint != null &&
                aircraft.TaxiReadback.runwayHoldShorts.Count == 0 &&
                (currentPoint.IsPointWithinRunway && flags.isReadyForDeparture || TaxiPath.Count <= 1))
            {
                bool proceedToTakeoff = true;

                // On a runway point, takeoff follows only if that point lies on the planned
                // departure runway. Otherwise the path continues.
                if (currentPoint.IsPointWithinRunway)
                {
                    string departureRunwayId = logicController.Aircraft.FlightPlan.planDepartRunway;
                    proceedToTakeoff = false;

                    foreach (RunwayPath runwayPath in currentPoint.PointWithinRunways)
                    {
                        if (runwayPath.RunwayPathContainsIdentifier(departureRunwayId))
                        {
                            proceedToTakeoff = true;
                            break;
                        }

                    }
                }


                if (proceedToTakeoff)
                {
                    // The reservation and spline are dropped before the state change, and the
                    // current point becomes the runway hold-short position for takeoff.
                    ReservationSystem.ReleaseReservation(aircraft);

                    SplineController.DestroySpline();
                    SplineController.SetRunwayHoldShortPos(currentPoint);

                    logicController.PushFlightState(FlightState.Takeoff);
                    return;
                }

            }

            if (totalPathCount > 0)
            {
                // The reached point leaves the front of the path, and the reservation is updated
                // to match the remaining route.
                TaxiPath.RemoveAt(0);
                ReservationSystem.UpdateReservationPath(aircraft, TaxiPath);
            }


            // The path is used up. Outbound aircraft go to Takeoff with no hold-short position,
            // and inbound aircraft are parked.
            if (TaxiPath.Count == 0)
            {
                ReservationSystem.ReleaseReservation(aircraft);

                SplineController.DestroySpline();

                if (SplineController.TaxiToRunway)
                {
                    SplineController.SetRunwayHoldShortPos(null);
                    logicController.PushFlightState(FlightState.Takeoff);
                }
                else
                {
                    logicController.PushFlightState(FlightState.Parked);
                }
            }

        }

    }
}
