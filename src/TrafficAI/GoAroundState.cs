/*
 * Go-around substate. On entry it marks the go-around as entered and replaces the flight spline
 * with a freshly generated one. Each tick flies the departure profile, unregisters from airport
 * instances once after the airport is passed, and returns to Descend when the current waypoint is
 * outside the flight plan.
 */
using UnityEngine;

namespace TrafficAI
{
    public class GoAroundState : TrafficLogicStateBase
    {
        private bool hasUnregistered;
        private IStateMachine parent;
        public GoAroundState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
        {
            this.parent = parent;
        }
          
        public override void OnEnter()
        {
            // Reset on every entry so a later go-around unregisters again.
            hasUnregistered = false;
            // TrafficFlightState checks this flag, which stops it re-requesting a go-around while
            // this state runs.
            aircraft.AircraftStateFlags.enteredGoAroundState = true;
            // The extra true argument separates this spline from the regular incoming one built
            // elsewhere with the same direction.
            logicController.UpdateFlightSpline(
                FlightSplineGenerator.GenerateFlightSpline(aircraft, Pathing.TaxiDirection.Incoming, true));
        }
          
        public override void OnTick()
        {
            FlightController.Departure(aircraft, aircraft.AILogicController.FlightSpline);
            if (!hasUnregistered && aircraft.AircraftStateFlags.hasGoAroundPassedAirport)
            {
                hasUnregistered = true;
                aircraft.AircraftData.TrafficManager.UnregisterAircaftFromAirportInstances(aircraft);
            }
            if (!aircraft.WaypointPath.CurrentWaypoint.isInFlightPlan)
            {
                parent.PushSubstate<DescendFlightState>();
            }
        }
    }
}
