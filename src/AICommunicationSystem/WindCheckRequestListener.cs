/*
 * Answers the first pending wind check request with a wind report script and passes that request
 * to HandleRequest. The player menu offers a wind check only when a wind line can be built for the
 * controller's airport.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/General/Wind Check Request Listener")]
    public class WindCheckRequestListener : AITaskBase
    {
        
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                
                if (request is WindCheckRequest)
                {
                    WindCheckScript script = new WindCheckScript(request.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
            }

            return (false, null, null);
        }
        
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            string windLine = ScriptCommon.ReturnWindAtAirport(atcAI.Airport, commonData);
            // A null or empty wind string hides the action. The string is used only for this test,
            // and the action itself is built without it.
            if (string.IsNullOrEmpty(windLine)) return null;
            return new List<PlayerAction>
            {
                new WindCheckAction(aircraft, commonData)
            };
        }
    }

}
