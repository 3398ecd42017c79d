/*
 * First clearance substate: it waits until the clearance frequency is tuned, then routes by flags.
 * It concludes if clearance is held, goes to waiting if a request was already submitted, and
 * otherwise goes to RequestClearanceState. With comms ignored it sets clearance and concludes at
 * once, without tuning.
 */
namespace TrafficAI
{
    public class TuneClearanceState : TrafficLogicStateBase
    {
        private TrafficIFRClearanceState trafficIfrClearanceState;
        private IStateMachine parentStateMachine;

        public TuneClearanceState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficIFRClearanceState trafficIfrClearanceState) : base(logicController)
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
                trafficIfrClearanceState.ConcludeClearance();
                return;
            }

            if (!logicController.TryTuneClearance())
            {
                // Tuning is retried every tick, and no flag is checked until it succeeds.
                return;
            }

            if (Flags.hasIfrClearance)
            {
                trafficIfrClearanceState.ConcludeClearance();
                return;
            }

            if (Flags.ifrClearanceRequestSubmitted)
            {
                parentStateMachine.PushSubstate<WaitingForClearanceState>();
                return;
            }

            parentStateMachine.PushSubstate<RequestClearanceState>();
        }
    }
}
