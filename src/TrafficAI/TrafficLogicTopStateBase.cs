namespace TrafficAI
{
    /// <summary>
    /// State at the top of a state-hierarchy
    /// </summary>
    public abstract class TrafficLogicTopStateBase : TrafficLogicStateBase
    {
        /// <summary>
        /// The flight state this top state represents, used by the controller to pick the active
        /// top-level state.
        /// </summary>
        public abstract FlightState FlightState { get; protected set; }
        public TrafficLogicTopStateBase(TrafficLogicController logicController) : base(logicController) { }
    }
}
