/*
 * Top-level flight state for getting IFR clearance, made of three substates: tune, request and
 * wait. Entry always starts at tuning, and each tick runs only the current substate. Any substate
 * ends the state through ConcludeClearance, which moves to Taxi when pushback is skipped and to
 * Pushback otherwise. Leaving the state sets the transponder.
 */
namespace TrafficAI
{
    public class TrafficIFRClearanceState : StateMachineStateBase
    {
        public override FlightState FlightState { get; protected set; } = FlightState.IFRClearance;

        private TrafficSplineController splineController => logicController.SplineController;

        public TrafficIFRClearanceState(TrafficLogicController logicController) : base(logicController)
        {
            subStates.Add(new TuneClearanceState(this, logicController, this));
            subStates.Add(new RequestClearanceState(this, logicController, this));
            subStates.Add(new WaitingForClearanceState(this, logicController, this));
        }

        public void ConcludeClearance()
        {
            var nextState = Flags.skipPushback ? FlightState.Taxi : FlightState.Pushback;
            logicController.PushFlightState(nextState);
        }

        public override void OnEnter()
        {
            PushSubstate<TuneClearanceState>();
        }

        public override void OnTick()
        {
            if (currentSubstate == null)
            {
                return;
            }

            currentSubstate.OnTick();
        }

        public override void OnExit()
        {
            logicController.TrySetTransponder();
        }
    }
}
