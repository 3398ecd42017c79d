/*
 * Broadcasts a new ATIS cycle from a non-center controller whose airport has an instance. The
 * broadcast waits until a new ATIS is ready, the microphone state is MicReady, and a player is
 * registered. A ready ATIS is consumed whether or not it is broadcast, but only relevant changes
 * produce a NewAtisCycleBroadcastScript, created and returned with no aircraft.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/General/Atis Update Handler")]
    public class AtisUpdateHandler : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // ignore center
            if (atcAI.IsCenter)
                return (false, null, null);
            if (atcAI.Airport == null)
                return (false, null, null);
            if (atcAI.Airport.airportInstance == null)
                return (false, null, null);
            // no atis to handle
            if (!atcAI.Airport.airportInstance.NewAtisReady)
                return (false, null, null);
            // This check comes before any consume call, so a ready ATIS stays pending while the
            // microphone is busy and can still be broadcast later.
            if (atcAI.CommonData.SpeechState.State != Speech.SpeechInputState.MicReady)
                return (false, null, null);
            if (!atcAI.IsPlayerRegistered)
                return (false, null, null);
            // ignore if we don't have any relevant changes to announce
            if (!atcAI.Airport.airportInstance.ReturnAtisRelevant())
            {
                // An irrelevant update is consumed without a broadcast, so it is not rechecked on
                // later calls.
                atcAI.Airport.airportInstance.ConsumeAtisReady();
                return (false, null, null);
            }
            
            atcAI.Airport.airportInstance.ConsumeAtisReady();
            NewAtisCycleBroadcastScript script = new NewAtisCycleBroadcastScript(null, atcAI, isProxy);
            return (true, script, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            return null;
        }
    }
}
