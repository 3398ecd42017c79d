/*
 * Climb substate of the flight state machine. On entry it marks IFR and takeoff clearances; if no
 * controller is tuned, it tunes Center above 10,000 ft or the departure frequency below, and
 * unregisters the aircraft from airport instances. Each tick flies the departure along the flight
 * spline and pushes Cruise within 150 ft of the planned cruise level. It also moves the frequency
 * to Center, or to departure, as hand-off flags are set.
 */
using UnityEngine;

namespace TrafficAI
{
    public class ClimbFlightState : TrafficLogicStateBase
    {
        private IStateMachine parent;
        public ClimbFlightState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
        {
            this.parent = parent;
        }
        public override void OnEnter()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            flags.hasIfrClearance = true;
            flags.hasTakeoffClearance = true;
            if (aircraft.TunedControllerAI)
                return;
            Frequency frequency = aircraft.AircraftData.Altitude > 10_000 ? Frequency.Center : CurrentAirport.GetDepartureFrequencyType();
            logicController.TryTuneController(frequency);
            aircraft.AircraftData.TrafficManager.UnregisterAircaftFromAirportInstances(aircraft);
        }
        public override void OnTick()
        {
            FlightController.Departure(aircraft, aircraft.AILogicController.FlightSpline);
            // planCruiseLevelFeet is a string parsed each tick, so "35000" switches at 34,850 ft.
            // No return follows the push, so the frequency checks below still run this tick.
            if (aircraft.AircraftData.Altitude >= (float.Parse(aircraft.FlightPlan.planCruiseLevelFeet))-150) {
                parent.PushSubstate<CruiseFlightState>();
            }
            // A Center hand-off takes precedence and returns early, which skips the departure
            // check.
            if (aircraft.AircraftStateFlags.handedOffCenter && aircraft.TunedControllerAI.CommDetails.frequency != Frequency.Center) {
                logicController.TryTuneController(Frequency.Center);
                return;
            }
            // Tunes departure once TRACON has handed off and the aircraft is more than 1,500 ft
            // above its origin field: at 2,000 ft with the origin at 400 ft, 1,600 > 1,500.
            if (!aircraft.AircraftStateFlags.handedOffCenter && 
                   aircraft.AircraftStateFlags.handedOffTracon && 
                   aircraft.TunedControllerAI.CommDetails.frequency != CurrentAirport.GetDepartureFrequencyType() &&
                   (int)aircraft.AircraftData.Altitude - aircraft.FlightPlan.planOriginAirportAltitude > 1500) {
                logicController.TryTuneDeparture();
            }
        }
    }
}
