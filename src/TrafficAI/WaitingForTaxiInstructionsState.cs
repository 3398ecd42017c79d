/*
 * Holds the aircraft in place until ground has given taxi instructions. Each tick stores the last
 * position and idles the spline. Control returns to TaxiState only once instructions are held, the
 * exchange has started, and the completion signal is consumed. With comms bypassed, instructions
 * are granted at once, and an aircraft in the sim is forced to altitude 0.
 */
using System;
using UnityEngine;

namespace TrafficAI
{
    public class WaitingForTaxiInstructionsState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;
        private TrafficSplineController SplineController => logicController.SplineController;


        public WaitingForTaxiInstructionsState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnTick()
        {
            logicController.VelocityController.StoreLastPosition(transform.position);
            
            if (logicController.DebugIgnoreComms == true)
            {
                Flags.hasTaxiInstructions = true;
                Flags.taxiToRunwayRequestSubmitted = true;

                parentStateMachine.PushSubstate<TaxiState>();
                
                if (aircraft.AircraftData.InSim)
                {
                    // This runs only on the bypass path. A sim aircraft is forced to altitude 0
                    // before it starts taxiing.
                    aircraft.AircraftData.TrafficInjector.AircraftForceAlt(aircraft.AircraftData.SimObjectId, 0);
                }
                
                return;
            }

            SplineController.OnSplineIdle();

            // The flags are checked in order, so the completion signal is consumed only after
            // instructions exist and comms have started.
            if (Flags.hasTaxiInstructions == false)
            {
                return;
            }

            if (Flags.trafficCommunicationStarted == false)
            {
                return;
            }

            if(logicController.ReturnAndConsumeCommunicationComplete() == false)
            {
                return;
            }

            parentStateMachine.PushSubstate<TaxiState>();
        }
    }
}
