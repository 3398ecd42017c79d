/*
 * Waits for pushback clearance and for the radio exchange carrying it to finish, then calls the
 * tug through RequestWaitTugState. Each tick rechecks the conditions in order: clearance, exchange
 * started, exchange complete. With comms ignored it sets both flags and goes straight to
 * DoPushbackState, skipping the tug.
 */
namespace TrafficAI
{
    public class WaitPushbackInstructionState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;

        public WaitPushbackInstructionState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficPushbackState trafficPushbackState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnTick()
        {
            // Ignore comms and just push to next state
            if (logicController.DebugIgnoreComms)
            {
                Flags.pushbackRequestSubmitted = true;
                Flags.hasPushbackClearance = true;
                parentStateMachine.PushSubstate<DoPushbackState>();
                return;
            }

            // Get instruction
            if (!Flags.hasPushbackClearance)
            {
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

            parentStateMachine.PushSubstate<RequestWaitTugState>();
        }
    }
}
