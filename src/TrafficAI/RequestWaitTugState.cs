/*
 * Calls the pushback tug to the aircraft and waits for it to connect. On entry the tug is synced
 * with the current spline path and a callback, then told to move to the aircraft. The callback
 * pushes DoPushbackState, so the change happens when the tug reports connected, not on a tick.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TrafficAI
{
    public class RequestWaitTugState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;

        private TrafficSplineController splineController => logicController.SplineController;
        private AIAircraftPushbackTugController tugController => logicController.PushbackTugController;

        public RequestWaitTugState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficPushbackState trafficPushbackState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnEnter()
        {
            tugController.Sync(splineController.SplinePath, OnTugConnected);
            tugController.SetPushbackState(AIAircraftPushbackTugController.PushbackState.MoveToAircraft);
        }

        private void OnTugConnected()
        {
            parentStateMachine.PushSubstate<DoPushbackState>();
        }
    }
}
