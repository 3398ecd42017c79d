/*
 * Requests taxi-to-runway instructions and moves to TaxiState once they are held. Position is
 * stored every tick for the velocity controller. A submitted request without instructions goes to
 * WaitingForTaxiInstructionsState. A fresh successful submit only sets the flag, so the move to
 * waiting happens on the next tick.
 */
using AICommunicationSystem;

namespace TrafficAI
{
    public class RequestTaxiInstructionsState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;

        public RequestTaxiInstructionsState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnTick()
        {
            // Runs before any branch, so the last position is stored even on ticks that return
            // early.
            logicController.VelocityController.StoreLastPosition(transform.position);

            if (logicController.DebugIgnoreComms)
            {
                Flags.hasTaxiInstructions = true;
                Flags.taxiToRunwayRequestSubmitted = true;
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }

            // If get instructions, push to taxi to follow to new spline
            if (Flags.hasTaxiInstructions)
            {
                parentStateMachine.PushSubstate<TaxiState>();
                // Only aircraft present in the sim get the forced altitude of 0; the TaxiState
                // push has already happened above.
                if (aircraft.AircraftData.InSim)
                {
                    aircraft.AircraftData.TrafficInjector.AircraftForceAlt(aircraft.AircraftData.SimObjectId, 0);
                }
                return;
            }

            // Skip request if already been submitted
            if (Flags.taxiToRunwayRequestSubmitted)
            {
                parentStateMachine.PushSubstate<WaitingForTaxiInstructionsState>();
                return;
            }

            if (CurrentAirport == null)
            {
                return;
            }

            // Attempt to submit.
            if (!logicController.TrySubmitRequestAction<TaxiToRunwayRequestAction>())
            {
                return;
            }

            // No state push here; the submitted-flag branch above moves the aircraft to waiting on
            // the next tick.
            Flags.taxiToRunwayRequestSubmitted = true;
        }
    }
}
