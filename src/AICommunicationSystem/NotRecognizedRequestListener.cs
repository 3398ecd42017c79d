/*
 * Replies to the first pending not-recognized request with a not-recognized script and passes that
 * request to HandleRequest. ReturnRequestActions always returns null, so this task adds nothing to
 * the player menu.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/General/Not Recognized Request Listener")]
    public class NotRecognizedRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                
                // Only one request is answered per call; any further not-recognized requests wait
                // for later calls.
                if (request is NotRecognizedRequest)
                {
                    NotRecognizedScript script = new NotRecognizedScript(request.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }

}
