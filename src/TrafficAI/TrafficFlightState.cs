/*
 * Top-level Flight state owning the climb, cruise, descent, landing, go-around and post-landing
 * substates. Entry picks a starting substate, rebuilds a stale spline and sets the squawk. Each
 * tick runs the current substate and rechecks spline staleness every 20 s. It also handles a
 * finished spline (removal, taxi request or switch to Taxi), go-arounds and descent instructions.
 * Exit clears the spline.
 */
using System.Linq;
using UnityEngine;

namespace TrafficAI
{
    public class TrafficFlightState : StateMachineStateBase
    {
          public override FlightState FlightState { get; protected set; } = FlightState.Flight;

          /// <summary>
          /// Starts at the full interval, so the first staleness recheck comes 20 s after
          /// construction.
          /// </summary>
          private float updateTimer = updatePathInterval;
          private const float updatePathInterval = 20;

          public TrafficFlightState(TrafficLogicController logicController) : base(logicController)
          {
               subStates.Add(new ClimbFlightState(this, logicController));
               subStates.Add(new CruiseFlightState(this, logicController));
               subStates.Add(new DescendFlightState(this, logicController));
               subStates.Add(new LandFlightState(this, logicController));
               subStates.Add(new RequestTaxiToGateState(this, logicController));
               subStates.Add(new WaitTaxiToGateInstructionState(this, logicController));
               subStates.Add(new GoAroundState(this, logicController));
          }
          public override void OnEnter()
          {
               aircraft.AircraftData.SetIsOnGround(false);
               // With no waypoints loaded, the start substate comes from the flight-plan waypoint
               // picked for the aircraft's position; otherwise it starts in Climb.
               if (aircraft.WaypointPath.Waypoints.Count == 0) {
                    Waypoint waypoint = WaypointPath.ReturnCurrentWaypointFromPath(aircraft.FlightPlan.ReturnCompletePath().Waypoints.ToList(), aircraft.transform.position);
                    // Branch order matters: a final or past-IF/IAF point lands even if it is also
                    // a STAR point. An off-plan point that is neither approach nor departure
                    // vector descends.
                    if (waypoint.isPastIfOrIaf || waypoint.isFinal ) {
                         PushSubstate<LandFlightState>();
                    } else if (waypoint.isStar || 
                               (!waypoint.isInFlightPlan && waypoint.isApproach) ||
                               (!waypoint.isInFlightPlan && !waypoint.isApproach && !waypoint.isDepartureVector)) {
                         PushSubstate<DescendFlightState>();
                    } else if (waypoint.isRoute) {
                         PushSubstate<CruiseFlightState>();
                    } else if (waypoint.isSid || (!waypoint.isInFlightPlan && waypoint.isDepartureVector)) {
                         PushSubstate<ClimbFlightState>();
                    } else {
                         // Any waypoint matching none of the categories falls back to Cruise.
                         PushSubstate<CruiseFlightState>();
                    }
               }
               else {
                    PushSubstate<ClimbFlightState>();
               }
               
               if (FlightSplineGenerator.IsPathStale(logicController.FlightSpline, aircraft)) {
                    logicController.UpdateFlightSpline(FlightSplineGenerator.GenerateFlightSpline(aircraft, Pathing.TaxiDirection.Incoming));
               }
               aircraft.AircraftData.SetTransponderValue(aircraft.FlightPlan.squawkCode);
               aircraft.AircraftStateFlags.assignedSquawk = aircraft.FlightPlan.squawkCode;
          }
          public override void OnExit()
          {
               logicController.ClearFlightSpline();
          }

          public override void OnTick()
          {
               // Nothing runs until a substate has been pushed.
               if (currentSubstate == null) {
                    return;
               }
               currentSubstate.OnTick();
               // Counts down by frame time; on reaching zero the timer resets and the spline is
               // rebuilt only if stale.
               updateTimer -= Time.deltaTime;
               if (updateTimer <= 0) {
                    updateTimer = updatePathInterval;
                    if (FlightSplineGenerator.IsPathStale(logicController.FlightSpline, aircraft)) {
                         EventLogger.Log($"Rebuilding spline path - {aircraft.AircraftData.AIExternalId}");
                         logicController.UpdateFlightSpline(FlightSplineGenerator.GenerateFlightSpline(aircraft, Pathing.TaxiDirection.Incoming));
                    }
               }
               logicController.TryAnnounceOnFrequency();
               AircraftStateFlags flags = aircraft.AircraftStateFlags;

               if (logicController.FlightSpline.IsDone) {
                    // Destroy check
                    if (flags.destroyAtRunwayTurnoff) {
                         Debug.LogError($"Aircraft ({aircraft.AircraftData.Callsign}) was unable to find an exit from the runway and was removed.");
                         aircraft.AircraftData.TrafficManager.RemoveAircraft(aircraft);
                         return;
                    }

                    // Convert to taxi check
                    if (!flags.clearOfRunwayLanding) {
                         if (!aircraft.ReturnClosestAirport().isPlayerAirport) {
                              aircraft.AircraftData.TrafficManager.RemoveAircraft(aircraft);
                              return;
                         }

                         if (!flags.hasTaxiInstructions) {
                              this.PushSubstate<RequestTaxiToGateState>();
                         } else {
                              logicController.PushFlightState(FlightState.Taxi);
                         }
                    }
               }

               // Until go-around entry is flagged, it tries to obtain a go-around path each tick,
               // switches once one is assigned, and returns early so the descent check is skipped.
               if (flags.isGoingAround && !flags.enteredGoAroundState) {
                    AICommunicationSystem.AircraftPathHandler.TryPushGoAround(aircraft, CurrentAirport);
                    if (flags.isAssignedGoAroundPath && !IsSubstateSame<GoAroundState>()) {
                         PushSubstate<GoAroundState>();
                    }
                    return;
               }
               // A descent instruction forces Descend unless already landing or already
               // descending.
               if (!flags.isLandingPhase && flags.hasDescentInstruction) {
                    if (!IsSubstateSame<DescendFlightState>()) {
                         this.PushSubstate<DescendFlightState>();
                    }
               }
          }
    }
}
