using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Follows the spline onto the runway and, once stopped, records the takeoff position and
    /// starts throttling up.
    /// </summary>
    public class TaxiToPositionAndHoldState : TrafficLogicStateBase
    {
        private TrafficSplineController SplineController => logicController.SplineController;
        private float CurrentSpeed => logicController.VelocityController.CurrentSpeed;

        private IStateMachine parentStateMachine;

        public TaxiToPositionAndHoldState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnTick()
        {
            SplineController.OnTickTaxiPositionAndHold();

            // Instructions are checked only after the aircraft has fully stopped.
            if (Mathf.Approximately(CurrentSpeed, 0f))
            {
                // Get instruction
                if (Flags.lineupAndWaitInstruction)
                {
                    // With a line-up-and-wait instruction, a normal run stays held here; only the
                    // debug path reaches the comms check below.
                    if (!logicController.DebugIgnoreComms)
                    {
                        return;
                    }

                    // Start comms check
                    if (!Flags.trafficCommunicationStarted)
                    {
                        return;
                    }

                    if (!logicController.ReturnAndConsumeCommunicationComplete())
                    {
                        return;
                    }
                }

                Flags.runwayTakeoffPos = new WorldPosition(transform.position, logicController.CommonData.PlayerData);
                parentStateMachine.PushSubstate<ThrottleUpHoldState>();
            }
        }
    }
}
