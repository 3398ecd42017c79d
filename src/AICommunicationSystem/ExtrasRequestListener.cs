/*
 * Turns the first pending extra-type pilot report (bird activity, greeting, medical emergency,
 * mayday, stuck position, rude pilot or hijack) into a controller reply, and offers those reports
 * to a player aircraft. OnEvaluate scans atcAI.PendingRequests in order, stops at the first
 * request type it knows, passes that request to HandleRequest and returns the script with its
 * aircraft. A bird report also sets the birdActivity field. A later evaluation that finds no
 * matching request then returns a general bird activity broadcast with no aircraft and clears the
 * flag. Requests of other types are skipped by this task.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/General/Extras Request Listener")]
    public class ExtrasRequestListener : AITaskBase
    {
        /// <summary>
        /// Set when a bird report is acknowledged and cleared when the broadcast is produced. It
        /// lives on the asset instance, so it carries over between OnEvaluate calls, and the
        /// broadcast always comes on a later call than the acknowledgement.
        /// </summary>
        private bool birdActivity = false;
        /// <summary>
        /// Returns (handled, script, aircraft); (false, null, null) means this task has nothing to
        /// say on this call.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                // Every branch below keeps the same order: build the reply for the reporting
                // aircraft, pass the request to HandleRequest, then return at once, so at most one
                // request is answered per call.
                AtcRequestBase request = atcAI.PendingRequests[i];
                
                if (request is ReportBirdActivityRequest)
                {
                    BirdActivityAcknowledgeScript script = new BirdActivityAcknowledgeScript(request.Aircraft, atcAI, isProxy);
                    birdActivity = true;

                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
                else if (request is HowYouDoingRequest)
                {
                    HowYouDoingScript script = new HowYouDoingScript(request.Aircraft, atcAI, isProxy);

                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
                else if (request is ReportMedicalEmergencyRequest)
                {
                    MedicalEmergencyScript script = new MedicalEmergencyScript(request.Aircraft, atcAI, isProxy);

                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
                else if (request is ReportMaydayRequest)
                {
                    MaydayScript script = new MaydayScript(request.Aircraft, atcAI, isProxy);

                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                } 
                else if (request is ReportStuckPositionRequest)
                {
                    StuckPositionScript script = new StuckPositionScript(request.Aircraft, atcAI, isProxy);

                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
                else if (request is RudePilotRequest)
                {
                    RudePilotScript script = new RudePilotScript(request.Aircraft, atcAI, isProxy);

                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
                else if (request is ReportHijackRequest)
                {
                    HijackScript script = new HijackScript(request.Aircraft, atcAI, isProxy);
                
                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
                
            }

            // Reached only when no known request matched in this pass. For example, a bird report
            // answered on one call is followed by the broadcast on the next call that finds no
            // other extra request.
            if (birdActivity)
            {
                // Null aircraft: the broadcast goes to no single aircraft, and the returned
                // aircraft is null as well.
                BirdActivityBroadcastScript script = new BirdActivityBroadcastScript(null, atcAI, isProxy);
                birdActivity = false;
                return (true, script, null);
            }
            

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // AI aircraft get null rather than an empty list.
            if (!aircraft.IsPlayer) return null;
            
           List<PlayerAction> playerActions = new List<PlayerAction>
            {
                new RudePilotAction(aircraft, commonData),
                new ReportMaydayAction(aircraft, commonData),
                new ReportHijackAction(aircraft, commonData),
                new BirdReportAction(aircraft, commonData),
                new HowYouDoingAction(aircraft, commonData)
            };

            // Stuck-position and medical reports are offered only on the ground; the other five
            // reports are offered in any phase.
            if (aircraft.AircraftData.IsOnGround)
            {
                playerActions.Add(new PositionStuckAction(aircraft, commonData));
                playerActions.Add(new MedicalEmergencyReportAction(aircraft, commonData));
            }

            return playerActions;
        }
    }

}
