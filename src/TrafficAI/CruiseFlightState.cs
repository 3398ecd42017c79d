/*
 * Cruise substate. On entry it sets the flight-plan phase to Cruise, removing the aircraft if that
 * fails, and tunes Center when no controller is tuned. Each tick flies the flight spline and
 * pushes Descend once the current waypoint is a STAR or approach point, or is neither in the
 * flight plan nor a departure vector.
 */
using UnityEngine;

namespace TrafficAI
{
     public class CruiseFlightState : TrafficLogicStateBase
     {
          private const float acceleration = 0.1f;
          private IStateMachine parent;
          public CruiseFlightState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
          {
               this.parent = parent;
          }
          public override void OnEnter()
          {
               // On failure the aircraft is removed and the method returns before any tuning.
               bool success = FlightPlanningUtilities.SetFlightPhase(aircraft, (int) Phase.Cruise, logicController.CommonData);
               if (!success) {
                    Debug.LogError($"Aircraft {aircraft.name} was unable to set their flight state. Removing aircraft.");
                    aircraft.AircraftData.TrafficManager.RemoveAircraft(aircraft);
                    return;
               }
               if (aircraft.TunedControllerAI)
                    return;
               logicController.TryTuneController(Frequency.Center);
          }
          public override void OnTick()
          {
               FlightController.Fly(aircraft, aircraft.AILogicController.FlightSpline);
               Waypoint waypoint = aircraft.WaypointPath.CurrentWaypoint;
               // With no valid current waypoint, the aircraft stays in cruise for this tick.
               if (waypoint.Equals(Waypoint.invalidWaypoint))
                    return;
               if (waypoint.isStar || waypoint.isApproach || (!waypoint.isInFlightPlan && !waypoint.isDepartureVector)) {
                    parent.PushSubstate<DescendFlightState>();
                    return;
               }
          }
     }
}
