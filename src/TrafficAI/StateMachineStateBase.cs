/*
 * Top-level state that owns a list of substates and switches between them. PushSubstate takes the
 * first listed substate of type T, calls OnExit on the current one, records the new one's type
 * name on the controller, and calls its OnEnter.
 */
using System.Collections.Generic;
using System.Linq;

namespace TrafficAI
{
    /// <summary>
    /// Top Level State that can contain sub-states
    /// </summary>
    public abstract class StateMachineStateBase : TrafficLogicTopStateBase, IStateMachine
    {
        public TrafficLogicStateBase currentSubstate { get; private set; }
        protected readonly List<TrafficLogicStateBase> subStates = new List<TrafficLogicStateBase>();

        public StateMachineStateBase(TrafficLogicController logicController) : base(logicController)
        {
        }

        /// <summary>
        /// T must be in subStates; otherwise state is null and GetType throws. Pushing the current
        /// type again exits and re-enters it.
        /// </summary>
        public void PushSubstate<T>() where T : TrafficLogicStateBase
        {
            T state = subStates.OfType<T>().FirstOrDefault();
            currentSubstate?.OnExit();
            logicController.Substate = state.GetType().Name;
            currentSubstate = state;
            currentSubstate.OnEnter();
        }

        public bool IsSubstateSame<T>() where T : TrafficLogicStateBase
        {
            return currentSubstate is T;
        }
    }
}
