/*
 * Shared base for every traffic state. It holds the TrafficLogicController and gives shortcuts to
 * its aircraft, transform, current airport, tuned controller and state flags.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TrafficAI
{
    public abstract class TrafficLogicStateBase
    {
        protected readonly TrafficLogicController logicController;
        protected Aircraft aircraft => logicController.Aircraft;
        protected Transform transform => logicController.transform;
        protected AICommunicationSystem.ControllerAI TunedControllerAI => aircraft.TunedControllerAI;
        protected Airport CurrentAirport => logicController.CurrentAirport;
        protected AircraftStateFlags Flags => aircraft.AircraftStateFlags;
        public TrafficLogicStateBase(TrafficLogicController logicController)
        {
            this.logicController = logicController;
        }
        /// <summary>
        /// No-op defaults. StateMachineStateBase.PushSubstate calls OnExit on the old state before
        /// OnEnter on the new one; ticks run in between.
        /// </summary>
        public virtual void OnTick(){}
        public virtual void OnEnter(){}
        public virtual void OnExit(){}
    }
}
