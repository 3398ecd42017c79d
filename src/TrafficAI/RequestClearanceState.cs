/*
 * Submits the IFR clearance request and moves to WaitingForClearanceState once it is sent. If
 * clearance is already held it concludes the clearance state. With comms ignored it sets both
 * flags and concludes directly.
 */
using AICommunicationSystem;

namespace TrafficAI
{
    public class RequestClearanceState : TrafficLogicStateBase
    {
        private TrafficIFRClearanceState trafficIfrClearanceState;
        private IStateMachine parentStateMachine;

        public RequestClearanceState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficIFRClearanceState trafficIfrClearanceState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficIfrClearanceState = trafficIfrClearanceState;
        }

        public override void OnTick()
        {
            // Ignore comms and just push to next state
            if (logicController.DebugIgnoreComms)
            {
                // Sets both flags as if the request had been sent and granted.
                Flags.hasIfrClearance = true;
                Flags.ifrClearanceRequestSubmitted = true;
                trafficIfrClearanceState.ConcludeClearance();
                return;
            }

            if (Flags.hasIfrClearance)
            {
                trafficIfrClearanceState.ConcludeClearance();
                return;
            }

            // Skip request if already been submitted
            if (Flags.ifrClearanceRequestSubmitted)
            {
                // The request was sent earlier, so it is not resubmitted and only the wait
                // remains.
                parentStateMachine.PushSubstate<WaitingForClearanceState>();
                return;
            }

            if (CurrentAirport == null)
            {
                return;
            }

            // Attempt to submit.
            if (!logicController.TrySubmitRequestAction<IfrClearanceRequestAction>())
            {
                // A failed submit leaves the flag false, so the request is retried next tick.
                return;
            }

            // The flag is set only after a successful submit, which keeps the request from being
            // sent twice.
            Flags.ifrClearanceRequestSubmitted = true;
            parentStateMachine.PushSubstate<WaitingForClearanceState>();
        }
    }
}
