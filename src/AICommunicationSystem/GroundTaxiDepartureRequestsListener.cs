/*
 * Answers a departing aircraft's taxi request with taxi-to-runway instructions and offers that
 * request to aircraft ready for it. OnEvaluate handles the first pending taxi request from an
 * aircraft without a descent instruction. It sets hasTaxiInstructions before announcing the
 * aircraft and passing the request on. Taxi requests from aircraft with a descent instruction are
 * left to the arrival listener.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/Ground/Taxi Departure Requests Listener")]
    public class GroundTaxiDepartureRequestsListener : AITaskBase
    {
      
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAi, bool isProxy)
        {
            for (int i = 0; i < atcAi.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAi.PendingRequests[i];
                
                if (request is TaxiRequest)
                {
                    Aircraft aircraft = request.Aircraft;

                    if (!aircraft.AircraftStateFlags.hasDescentInstruction)
                    {
                        // Script processing
                        TaxiToRunwayInstructionScript script = new TaxiToRunwayInstructionScript(request.Aircraft, atcAi, isProxy);

                        // Assign taxi instructions flag
                        aircraft.AircraftStateFlags.hasTaxiInstructions = true;

                        // Airport announcement re-check
                        atcAi.AnnounceAircraft(request.Aircraft);

                        // Mark complete
                        atcAi.HandleRequest(request);

                        return (true, script, request.Aircraft);
                    }

                }
            }
            
            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAi, CommonData commonData)
        {
            if (!aircraft.AircraftData.IsOnGround) return null;
            if (aircraft.AircraftStateFlags.hasDescentInstruction) return null;
            if (!atcAi.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            // Non-GA aircraft must hold pushback clearance first; GA aircraft skip this
            // requirement and may ask to taxi straight away.
            if (!aircraft.AircraftStateFlags.hasPushbackClearance && !aircraft.AircraftPerformanceData.isGA) return null;
            
            // Once taxi instructions are given, the request is no longer offered.
            if (aircraft.AircraftStateFlags.hasTaxiInstructions) return null;
            
            return new List<PlayerAction>
            {
                new TaxiToRunwayRequestAction(aircraft, atcAi, commonData)
            };
        }
        
    }

}
