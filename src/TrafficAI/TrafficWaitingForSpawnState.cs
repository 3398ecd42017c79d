/*
 * Placeholder top-level state for aircraft waiting to spawn. Its enter and exit hooks do nothing.
 */
namespace TrafficAI
{
    public class TrafficWaitingForSpawnState : TrafficLogicTopStateBase
    {
        public override FlightState FlightState { get; protected set; } = FlightState.WaitingForSpawn;

        public TrafficWaitingForSpawnState(TrafficLogicController logicController) : base(logicController)
        {
        }

        public override void OnEnter()
        {

        }

        public override void OnExit()
        {

        }

    }
}
