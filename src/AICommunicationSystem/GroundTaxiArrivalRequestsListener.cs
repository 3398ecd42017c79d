/*
 * Answers taxi requests from arriving aircraft, meaning those with a descent instruction.
 * OnEvaluate scans PendingRequests and takes the first taxi-to-assigned-gate or general taxi
 * request from such an aircraft. It sets hasTaxiInstructions, announces the aircraft, passes the
 * request to HandleRequest and returns the script. Both request types give a no-gate-available
 * reply when no gate is assigned or the assignment is not complete. Taxi requests from aircraft
 * without a descent instruction are skipped here; the departure taxi listener answers those.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/Ground/Taxi Arrival Requests Listener")]
    public class GroundTaxiArrivalRequestsListener : AITaskBase
    {

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];

                // The aircraft and flags are read before the type checks, so this happens for each
                // pending request, whatever its type.
                Aircraft aircraft = request.Aircraft;
                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                if (request is TaxiToAssignedGateRequest)
                {
                    // Without a descent instruction this request is skipped by this listener.
                    if (flags.hasDescentInstruction)
                    {
                        #region No Gates Available

                        // A missing gate and an unfinished assignment both lead to the no-gate
                        // reply. For example, a gate that is set while gateAssignmentComplete is
                        // false still gets this reply.
                        if (flags.assignedGate == null || !flags.gateAssignmentComplete)
                        {
                            // Script
                            TaxiToGateNoAvailable noneAvailable = new TaxiToGateNoAvailable(aircraft, atcAI, isProxy);

                            // Assign Flags
                            flags.hasTaxiInstructions = true;

                            // Announce & Complete Request
                            atcAI.AnnounceAircraft(request.Aircraft);
                            atcAI.HandleRequest(request);

                            return (true, noneAvailable, request.Aircraft);
                        }

                        #endregion

                        // Script processing
                        TaxiToGateInstructionFinal script = new TaxiToGateInstructionFinal(request.Aircraft, atcAI, isProxy, isFirst: false);

                        // Assign stages
                        flags.hasTaxiInstructions = true;

                        // Announce & Complete Request
                        atcAI.AnnounceAircraft(request.Aircraft);
                        // The flag set above removes both taxi actions from this listener's player
                        // menu.
                        atcAI.HandleRequest(request);

                        return (true, script, request.Aircraft);
                    }

                }
                else if (request is TaxiRequest)
                {
                    // A general taxi request from an arriving aircraft gets the gate evaluator
                    // script, not the final gate instruction used for the assigned-gate request.
                    if (flags.hasDescentInstruction)
                    {
                        // In the rare event there are no gates available (all taken in a jam)


                        if (flags.assignedGate == null || !flags.gateAssignmentComplete)
                        {
                            // Script setup
                            TaxiToGateNoAvailable noneAvailable = new TaxiToGateNoAvailable(aircraft, atcAI, isProxy);


                            // Assign stages of taxi
                            flags.hasTaxiInstructions = true;

                            // Announce aircraft and lock in request
                            atcAI.AnnounceAircraft(request.Aircraft);
                            atcAI.HandleRequest(request);

                            return (true, noneAvailable, request.Aircraft);
                        }

                        // Script setup
                        TaxiToGateEvaluatorScript script = new TaxiToGateEvaluatorScript(request.Aircraft, atcAI, isProxy, false);


                        // Assign stages of taxi
                        flags.hasTaxiInstructions = true;

                        // Announce aircraft and lock in request
                        atcAI.AnnounceAircraft(request.Aircraft);
                        atcAI.HandleRequest(request);

                        return (true, script, request.Aircraft);
                    }
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAi, CommonData commonData)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            // The menu is offered only to a grounded arriving aircraft at this airport that has
            // not yet been given taxi instructions.
            if (!aircraft.AircraftData.IsOnGround) return null;
            if (!flags.hasDescentInstruction) return null;
            if (!atcAi.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (flags.hasTaxiInstructions) return null;

            return new List<PlayerAction>
            {
                new TaxiToAssignedGateRequestAction(aircraft, atcAi, commonData),
                new TaxiToGateRequestAction(aircraft, atcAi, commonData),
            };
        }

    }

}
