/*
 * Holds the aircraft stopped while it waits for taxi instructions. Each tick it stores position
 * and zeroes taxi velocity and throttle. It moves to the Taxi flight state once instructions are
 * held and the radio exchange has started and completed.
 */
namespace TrafficAI
{
    public class WaitTaxiToGateInstructionState : TrafficLogicStateBase
    {
        public WaitTaxiToGateInstructionState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
        {
        }

        public override void OnTick()
        {
            logicController.VelocityController.StoreLastPosition(transform.position);
            // Runs before the checks, so the aircraft stays held even on ticks that return early.
            logicController.VelocityController.CalculateTaxiVelocity(0f, true);
            logicController.VelocityController.SetThrottleNormalized(0f);

            // Get instructions
            var stateFlags = aircraft.AircraftStateFlags;
            if (!stateFlags.hasTaxiInstructions)
            {
                return;
            }

            // Start comms check
            if (!stateFlags.trafficCommunicationStarted)
            {
                return;
            }

            if (!logicController.ReturnAndConsumeCommunicationComplete())
            {
                return;
            }

            logicController.PushFlightState(FlightState.Taxi);
        }
    }
}
