/*
 * Sends the pushback request once ground is tuned, then hands over to
 * WaitPushbackInstructionState. If a request was already submitted it skips straight to waiting;
 * if clearance is held it goes to DoPushbackState. With comms ignored it sets both flags and
 * starts the pushback directly, bypassing the tug request.
 */
using AICommunicationSystem;

namespace TrafficAI
{
    public class RequestPushbackState : TrafficLogicStateBase
    {
        private TrafficPushbackState trafficPushbackState;
        private IStateMachine parentStateMachine;

        public RequestPushbackState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficPushbackState trafficPushbackState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficPushbackState = trafficPushbackState;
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

            // Wait until ground has been tuned before proceeding.
            if (!logicController.TryTuneGround())
            {
                // Nothing else happens until ground tuning succeeds, and tuning is retried every
                // tick.
                return;
            }

            // Skip request if already been submitted
            if (Flags.pushbackRequestSubmitted)
            {
                // The submitted check comes before the clearance check. Once a request has been
                // sent, the aircraft therefore always passes through the wait state, even if
                // clearance has already arrived.
                parentStateMachine.PushSubstate<WaitPushbackInstructionState>();
                return;
            }

            if (Flags.hasPushbackClearance)
            {
                parentStateMachine.PushSubstate<DoPushbackState>();
                return;
            }

            // Attempt to submit.
            if (!logicController.TrySubmitRequestAction<PushbackRequestAction>())
            {
                return;
            }

            // Set only after a successful submit. A failed submit returns early and retries next
            // tick.
            Flags.pushbackRequestSubmitted = true;
            parentStateMachine.PushSubstate<WaitPushbackInstructionState>();
        }
    }
}
