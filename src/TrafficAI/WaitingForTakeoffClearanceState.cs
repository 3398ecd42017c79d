/*
 * Holds a departing aircraft until tower clears it onto the runway. The first tick that submits a
 * departure request sets takeoffRequestSubmitted. Later ticks keep the spline idle and wait for
 * the communication exchange to start and finish. If that exchange gave takeoff clearance or
 * lineup-and-wait, TaxiOntoRunway is set and control returns to TaxiState. With comms bypassed,
 * lineup-and-wait is granted at once.
 */
using System;
using UnityEngine;

namespace TrafficAI
{
    public class WaitingForTakeoffClearanceState : TrafficLogicStateBase
    {
        private TrafficTaxiState trafficTaxiState;
        private IStateMachine parentStateMachine;
        private TrafficSplineController SplineController => logicController.SplineController;

        public WaitingForTakeoffClearanceState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficTaxiState trafficTaxiState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficTaxiState = trafficTaxiState;
        }

        public override void OnTick()
        {
            // The last position is stored every tick while stationary in this state.
            logicController.VelocityController.StoreLastPosition(transform.position);

            if (logicController.DebugIgnoreComms == true)
            {
                Flags.takeoffRequestSubmitted = true;
                Flags.lineupAndWaitInstruction = true;
                
                trafficTaxiState.SetTaxiOntoRunway(true);
                
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }

            if (Flags.takeoffRequestSubmitted == false)
            {
                // Submission can fail, for example while comms are busy. The request flag stays
                // false, so the next tick tries again.
                if(logicController.TrySubmitRequestAction<AICommunicationSystem.TowerDepartureRequestAction>() == false)
                {
                    return;
                }
                
                Flags.takeoffRequestSubmitted = true;

            }
            else
            {
                SplineController.OnSplineIdle();

                // ReturnAndConsumeCommunicationComplete is called only after comms have started,
                // because calling it consumes the completion signal.
                if (Flags.trafficCommunicationStarted == false)
                {
                    return;
                }
                
                if(logicController.ReturnAndConsumeCommunicationComplete() == false)
                {
                    return;
                }

                // If neither clearance came with the completed exchange, the aircraft stays here
                // and keeps waiting.
                if (Flags.hasTakeoffClearance == true || Flags.lineupAndWaitInstruction == true)
                {
                    trafficTaxiState.SetTaxiOntoRunway(true);
                    
                    parentStateMachine.PushSubstate<TaxiState>();
                }
            }
        }

    }
}
