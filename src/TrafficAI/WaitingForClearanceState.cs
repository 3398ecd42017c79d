/*
 * Last clearance substate: it waits until clearance is held and the radio exchange has started and
 * completed, then concludes the clearance state through the parent. With comms ignored it sets
 * both flags and concludes at once.
 */
namespace TrafficAI
{
    public class WaitingForClearanceState : TrafficLogicStateBase
    {
        private TrafficIFRClearanceState trafficIfrClearanceState;
        private IStateMachine parentStateMachine;

        public WaitingForClearanceState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficIFRClearanceState trafficIfrClearanceState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficIfrClearanceState = trafficIfrClearanceState;
        }

        public override void OnTick()
        {
            // Ignore comms and just push to next state
            if (logicController.DebugIgnoreComms)
            {
                Flags.hasIfrClearance = true;
                Flags.ifrClearanceRequestSubmitted = true;
                trafficIfrClearanceState.ConcludeClearance();
                return;
            }

            // Get clearance
            if (!Flags.hasIfrClearance)
            {
                // The checks run in order each tick, so holding clearance alone is not enough; the
                // exchange must also finish.
                return;
            }

            // Start comms check
            if (!Flags.trafficCommunicationStarted)
            {
                return;
            }

            if (!logicController.ReturnAndConsumeCommunicationComplete())
            {
                return;
            }

            trafficIfrClearanceState.ConcludeClearance();
        }
    }
}
