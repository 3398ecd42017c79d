/*
 * Answers the first pending radio check request with a radio check reply and passes that request
 * to HandleRequest. Unlike the other menus, this one has no guards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/General/Radio Check Request Listener")]
    public class RadioCheckRequestListener : AITaskBase
    {

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                
                if (request is RadioCheckRequest)
                {
                    RadioCheckScript script = new RadioCheckScript(request.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // The radio check action is offered to every aircraft, player or AI, in any phase, and
            // a new list is built on each call.
            return new List<PlayerAction>
            {
                new RadioCheckAction(aircraft, commonData)
            };
        }
    }

}
