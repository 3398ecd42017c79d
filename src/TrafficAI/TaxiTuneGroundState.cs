/*
 * Chooses the next taxi substate after the aircraft tunes to ground. Each tick retries the tune
 * and waits until TryTuneGround succeeds. Then it goes to TaxiState if instructions are held, to
 * WaitingForTaxiInstructionsState if a request is already submitted, and otherwise to
 * RequestTaxiInstructionsState. With comms bypassed, it sets both flags and goes straight to
 * taxiing.
 */
using System;
using UnityEngine;

namespace TrafficAI
{
    public class TaxiTuneGroundState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;

        public TaxiTuneGroundState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnTick()
        {
            // Setting both flags keeps later substates from requesting or waiting for
            // instructions.
            if (logicController.DebugIgnoreComms == true)
            {
                Flags.hasTaxiInstructions = true;
                Flags.taxiToRunwayRequestSubmitted = true;
                parentStateMachine.PushSubstate<TaxiState>();

                return;
            }
            
            if(logicController.TryTuneGround() == false)
            {
                return;
            }
            
            if (Flags.hasTaxiInstructions)
            {
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }

            if (Flags.taxiToRunwayRequestSubmitted)
            {
                parentStateMachine.PushSubstate<WaitingForTaxiInstructionsState>();
                return;
            }

            parentStateMachine.PushSubstate<RequestTaxiInstructionsState>();
        }
    }
}
