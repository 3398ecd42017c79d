/*
 * Post-rollout substate that gets the aircraft onto a ground or tower frequency and files a
 * taxi-to-gate request. Entry removes the aircraft when no closest airport exists or it is not the
 * player airport. If the airport has neither ground nor tower, entry skips straight to taxi. Ticks
 * wait until the tuned controller matches the chosen frequency and no longer reports the aircraft
 * as announced. Then they mark landed, switch off landing and strobe lights, submit the request
 * once and push WaitTaxiToGateInstructionState.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace TrafficAI
{
    public class RequestTaxiToGateState : TrafficLogicStateBase
    {
        private TrafficSplineController SplineController => logicController.SplineController;
        private TaxiReservationSystem reservationSystem => CurrentAirport.airportInstance.ReservationSystem;
        private IStateMachine parentStateMachine;
        private Frequency tuningToFrequency;

        public RequestTaxiToGateState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parent;
        }

        public override void OnEnter()
        {
            aircraft.AircraftData.SetIsOnGround(true);
            Airport airport = aircraft.ReturnClosestAirport();
            // Checked before isPlayerAirport is read, since that read needs a non-null airport.
            if (airport == null) {
                aircraft.AircraftData.TrafficManager.RemoveAircraft(aircraft);
                Debug.LogError($"Aircraft ({aircraft.AircraftData.Callsign}) trying to tune ground/tower, but no closest airport is found! Removing aircraft.");
                return;
            }

            if (!airport.isPlayerAirport) {
                aircraft.AircraftData.TrafficManager.RemoveAircraft(aircraft);
                Debug.LogError($"Aircraft ({aircraft.AircraftData.Callsign}) is entering taxi state on a non instanced airport! Removing aircraft.");
                return;
            }
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // Setting this stops TrafficFlightState's finished-spline check from pushing this
            // state again.
            flags.clearOfRunwayLanding = true;
            // Ground is preferred over tower. With neither, no contact is needed, so taxi
            // instructions are assumed.
            if (airport.hasGroundFrequency) {
                tuningToFrequency = Frequency.Ground;
                logicController.TryTuneController(Frequency.Ground);
            }
            else if (airport.hasTowerFrequency) {
                tuningToFrequency = Frequency.Tower;
                logicController.TryTuneController(Frequency.Tower);
            }
            else {
                tuningToFrequency = Frequency.None;
                flags.hasTaxiInstructions = true;
                logicController.PushFlightState(FlightState.Taxi);
            }
        }

        public override void OnTick()
        {
            // Feeds the position that CalculateSpeedKnots measures against.
            logicController.VelocityController.StoreLastPosition(transform.position);
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (!aircraft.TunedControllerAI) {
                
                return;
            }

            // With Frequency.None neither frequency check applies; the tuned-controller check
            // above still must pass.
            if (tuningToFrequency == Frequency.Ground && aircraft.TunedControllerAI.CommDetails.frequency != Frequency.Ground) {
                
                return;
            }

            if (tuningToFrequency == Frequency.Tower && aircraft.TunedControllerAI.CommDetails.frequency != Frequency.Tower) {
                
                return;
            }
            if (aircraft.TunedControllerAI.ReturnAircraftAnnounced(aircraft)) {
                
                return;
            }

            if (!aircraft.AircraftStateFlags.hasLanded) {
                aircraft.AircraftStateFlags.hasLanded = true;
            }

            if (aircraft.AircraftData.InSim) {
                aircraft.AircraftData.TrafficInjector.UpdateAircraftLandingLights(aircraft.AircraftData.SimObjectId, false);
                aircraft.AircraftData.TrafficInjector.UpdateAircraftStrobeLights(aircraft.AircraftData.SimObjectId, false);
            }
            aircraft.AircraftData.SetIsLandingLightOn(false);
            // The flag stops repeat submissions. While TrySubmit fails, the request is retried
            // every tick.
            if (flags.taxiToGateRequestSubmitted)
                return;
            if (logicController.TrySubmitRequestNoAction<AICommunicationSystem.TaxiToAssignedGateRequestAction>()) {
                flags.taxiToGateRequestSubmitted = true;
                parentStateMachine.PushSubstate<WaitTaxiToGateInstructionState>();
            }
        }
    }
}
