/*
 * Asks an unidentified aircraft that called for a direct-to to give its callsign. The pilot's only
 * answer is its callsign, matched with an exact callsign rule. An evaluator step then pushes
 * RequestDirectToFixEvaluatorScript with the flags true and false.
 * RequestDirectToFixSayWaypointScript pushes the same script with true and true.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AICommunicationSystem
{
    public class RequestDirectToFixSayCallsignScript : ScriptGenerator
    {
        public RequestDirectToFixSayCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData data = ControllerAI.CommonData;
            
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();

            atcComm.transmission.NewPhrase(
                "Aircraft calling for direct to, say callsign.",
                "Aircraft calling for direct to, say callsign.");
            
            pilotComm = script.NewPilotCommunication();

            action = pilotComm.NewAction(TargetAircraft, data,
                "Say Callsign",
                true,
                callsignText + ".",
                callsignSpoken);
            
            evaluator = action.parseEntry.NewEvaluator();
            // A null callsign number is replaced with an empty string so the keyword always gets a
            // string.
            evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact, "");

            // This prompt has only one argument, unlike the two-argument text-and-speech phrases
            // used elsewhere.
            evaluator.atcResponse.NewPhrase(
                "Aircraft, say again callsign.");

            EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication();
            evaluatorComm.pushScriptOnStart =
                new RequestDirectToFixEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, true, false);
            
            
            return script;
        }
    }
}
