/*
 * Holds the aircraft at its takeoff position while it spools up the engines over the profile's
 * TOGA duration, then moves to TakeoffRollState. Leaving this state destroys the spline.
 */
using UnityEngine;

namespace TrafficAI
{
    public class ThrottleUpHoldState : TrafficLogicStateBase
    {
        private TrafficSplineController SplineController => logicController.SplineController;

        private float togaStartTime;
        private IStateMachine parentStateMachine;

        public ThrottleUpHoldState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnEnter()
        {
            togaStartTime = Time.time;
        }

        public override void OnTick()
        {
            SplineController.OnTickThrottleUp();
            var taxiProfile = logicController.TaxiProfile;
            var totalTime = taxiProfile.TogaPowerDuration;
            // Time since entry as a fraction of TogaPowerDuration, used as the curve input. For
            // example, 1.5 s into a 3 s duration gives 0.5. On the last tick the fraction exceeds
            // 1, and the curve decides what that maps to.
            var timeNormalized = (Time.time - togaStartTime) / totalTime;
            var powerNormalized = taxiProfile.TogaPowerUpCurve.Evaluate(timeNormalized);
            logicController.VelocityController.SetThrottleNormalized(powerNormalized);
            logicController.VelocityController.CalculateTakeoffTogaNodals();

            // The comparison is strict, so the change happens on the first tick past the duration,
            // after that tick's throttle has been applied.
            if (Time.time - togaStartTime > totalTime)
            {
                parentStateMachine.PushSubstate<TakeoffRollState>();
            }
        }

        public override void OnExit()
        {
            SplineController.DestroySpline();
        }
    }
}
