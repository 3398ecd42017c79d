using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Parking decides the next step: landed or path-less aircraft go to the landed park state,
    /// others go back to clearance.
    /// </summary>
    public class TrafficParkedState : TrafficLogicTopStateBase
    {
        public override FlightState FlightState { get; protected set; } = FlightState.Parked;

        public TrafficParkedState(TrafficLogicController logicController) : base(logicController)
        {
        }

        public override void OnEnter()
        {
            // For landed aircraft, the controller registration and spline are also released.
            if (aircraft.AircraftStateFlags.hasLanded)
            {
                aircraft.AircraftData.TrafficInjector.AircraftToLandedParkState(aircraft);
                // A landed aircraft is parked at its destination, where it turns around.
                aircraft.AircraftData.SetTrafficAtDestination(true);

                // Unregister from tuned controllers
                if (aircraft.TunedControllerAI)
                {
                    aircraft.TunedControllerAI.UnregisterAircraft(aircraft);
                }

                // Destroy spline
                aircraft.AILogicController.SplineController.DestroySpline();
            }
            else // Parked at spawn in, since we return if there is no taxi path.
            {
                // An aircraft that could not find a taxi path is parked for good instead of
                // retrying clearance.
                if (aircraft.AircraftStateFlags.hasNoTaxiPath)
                {
                    aircraft.AircraftData.TrafficInjector.AircraftToLandedParkState(aircraft);
                }
                else
                {
                    aircraft.AircraftData.TrafficInjector.AircraftToClearanceState(aircraft);
                }
            }

            // Used for hiding toplabels
            aircraft.AircraftData.SetIsParked(true);
        }

        public override void OnExit()
        {
            aircraft.AircraftData.SetIsParked(false);
        }
    }
}
