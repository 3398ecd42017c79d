/*
 * Moves the aircraft onto the runway and holds it there, then hands off to ThrottleUpHoldState
 * once it has stopped. A stop means current speed is approximately zero. With a line-up-and-wait
 * instruction, the handoff also waits for the radio exchange to start and complete.
 */
using UnityEngine;

namespace TrafficAI
{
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

            if (Mathf.Approximately(CurrentSpeed, 0f))
            {
                // Get instruction: with a line-up-and-wait instruction the aircraft is held until
                // the next exchange completes; the debug path ignores comms and goes on.
                if (Flags.lineupAndWaitInstruction && !logicController.DebugIgnoreComms)
                {
                    // Start comms check
                    if (!Flags.trafficCommunicationStarted)
                    {
                        // Keeps holding while no exchange has started.
                        return;
                    }

                    if (!logicController.ReturnAndConsumeCommunicationComplete())
                    {
                        return;
                    }
                }

                // Records where the aircraft stopped as its runway takeoff position before
                // throttling up.
                Flags.runwayTakeoffPos = new WorldPosition(transform.position, logicController.CommonData.PlayerData);
                parentStateMachine.PushSubstate<ThrottleUpHoldState>();
            }
        }
    }
}
