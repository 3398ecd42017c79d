/*
 * Top-level takeoff state with three steps: line up and hold, throttle up, roll. On entry it makes
 * sure a taxi path to the departure runway exists, generating one if needed and removing the
 * aircraft if that fails. It then builds the runway-entry spline, requests the aircraft's state
 * from the sim when present, sets the injector to line-up and starts at
 * TaxiToPositionAndHoldState. Each tick runs the current substate, plus a backup check that moves
 * to Flight.
 */
using UnityEngine;

namespace TrafficAI
{
    public class TrafficTakeoffState : StateMachineStateBase
    {
        public override FlightState FlightState { get; protected set; } = FlightState.Takeoff;

        private TrafficSplineController splineController => logicController.SplineController;

        public TrafficTakeoffState(TrafficLogicController logicController) : base(logicController)
        {
            subStates.Add(new TaxiToPositionAndHoldState(this, logicController));
            subStates.Add(new ThrottleUpHoldState(this, logicController));
            subStates.Add(new TakeoffRollState(logicController));
        }

        public override void OnEnter()
        {
            if (!splineController.TaxiToRunway)
            {
                if (!logicController.GenerateTaxiPathToRunway(aircraft.FlightPlan.planDepartRunway, true, aircraft.AircraftStateFlags.assignedExtendedThreshold))
                {
                    aircraft.AircraftData.TrafficManager.RemoveAircraft(aircraft, true);
                    Debug.LogError("Aircraft " + aircraft.name + " was unable to generate a taxi path to the runway. Removing aircraft.");
                    // After removal no substate is pushed and the transponder is not set.
                    return;
                }
            }

            // Generate runway spline
            splineController.GenerateTaxiOntoRunwaySpline();

            // Request taxi position to simconnect
            if (aircraft.AircraftData.InSim)
            {
                Singleton<SimConnectServerCommunicator>.main.RequestAICraftResponse(aircraft);
            }

            aircraft.AircraftData.TrafficInjector.AircraftToLineUpState(aircraft);

            PushSubstate<TaxiToPositionAndHoldState>();
            logicController.TrySetTransponder();
        }

        public override void OnExit()
        {
            if (currentSubstate == null)
            {
                return;
            }

            // Forwards exit to the active substate; the parent itself has no cleanup.
            currentSubstate.OnExit();
        }

        public override void OnTick()
        {
            if (currentSubstate == null)
            {
                return;
            }

            currentSubstate.OnTick();

            // Sometimes stalls might happen whether takeoff roll stalls or something else, so just do a backup check during takeoff to set to flight if the aircraft somehow decides to takeoff without the takeoff roll state.
            // Decreasing tower's work basically
            if (currentSubstate is TakeoffRollState && (int)aircraft.AircraftData.Altitude - aircraft.FlightPlan.planOriginAirportAltitude > 500 && aircraft.AircraftData.GroundSpeedKnots > aircraft.AircraftPerformanceData.takeoff.speed + 5)
            {
                // Backup transition during the roll: truncated altitude more than 500 above the
                // origin, and ground speed more than 5 knots above takeoff speed. Example: origin
                // 100, altitude 650 and takeoff speed 140 moves to Flight at 150 knots but not at
                // 145.
                logicController.PushFlightState(FlightState.Flight);
            }
        }
    }
}
