/*
 * Answers pilot requests to change altitude, go direct to a fix, or change the arrival or
 * departure runway, and builds the player menu for those requests. OnEvaluate walks
 * atcAI.PendingRequests, answers the first matching request with an evaluator script and passes
 * that request to HandleRequest before returning. ReturnRequestActions offers the departure runway
 * change on the ground before takeoff or line-up clearance, but only on the clearance or ground
 * frequency. It offers the airborne requests on any frequency except clearance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/General/Flight Change Request Listener")]
    public class FlightChangeRequestListener : AITaskBase
    {
      
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                
                if (request is AltitudeChangeRequest)
                {
                    RequestAltitudeChangeEvaluatorScript script = new RequestAltitudeChangeEvaluatorScript(request.Aircraft, atcAI, isProxy);

                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
                else if (request is DirectToFixRequest)
                {
                    RequestDirectToFixEvaluatorScript script = new RequestDirectToFixEvaluatorScript(request.Aircraft, atcAI, isProxy, false, false);
                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
                else if (request is RunwayChangeRequest)
                {
                    RequestRunwayChangeEvaluatorScript script = new RequestRunwayChangeEvaluatorScript(request.Aircraft, atcAI, isProxy, false, false);

                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
                else if (request is DifferentDepartureRunwayRequest)
                {
                    // A departure runway request reuses the same evaluator script, with the same
                    // arguments, as an arrival runway change.
                    RequestRunwayChangeEvaluatorScript script = new RequestRunwayChangeEvaluatorScript(request.Aircraft, atcAI, isProxy, false, false);
            
                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Only player aircraft get a menu; AI aircraft get null.
            if (!aircraft.IsPlayer) return null;
            
            AircraftStateFlags aircraftStateFlags = aircraft.AircraftStateFlags;
            List<PlayerAction> playerActions = new List<PlayerAction>();

            // Ground branch: a departure runway change is offered only before the aircraft is
            // cleared for takeoff or told to line up and wait.
            if (aircraft.AircraftData.IsOnGround && !aircraftStateFlags.hasTakeoffClearance && !aircraftStateFlags.lineupAndWaitInstruction)
            {
                if (atcAI.CommDetails.frequency == Frequency.Clearance  || atcAI.CommDetails.frequency == Frequency.Ground)
                {
                    playerActions.Add( new RequestDepartureRunwayChangeAction(aircraft, commonData, atcAI));
                }
            }

            // Airborne branch. The ground and airborne branches exclude each other, so the list
            // holds the one ground action, the three airborne actions, or nothing.
            if (!aircraft.AircraftData.IsOnGround && atcAI.CommDetails.frequency != Frequency.Clearance)
            {
                // Either failed check returns null for the whole menu, not an empty list.
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft)) return null;
                if (!atcAI.ReturnAircraftAnnounced(aircraft)) return null;
                
                playerActions.Add(new DirectToFixRequestAction(aircraft, commonData));
                playerActions.Add(new ChangeAltitudeRequestAction(aircraft, commonData));
                playerActions.Add(new RequestArrivalRunwayChangeAction(aircraft, commonData));
            }
         

            // This list can be empty, for example for an aircraft on the ground while the
            // controller is on a frequency other than clearance or ground.
            return playerActions;
        }
    }

}
