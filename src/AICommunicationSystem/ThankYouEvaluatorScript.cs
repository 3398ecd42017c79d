/*
 * Adds a reaction to a pilot thanking the controller. The static ReturnThankYouEvaluator attaches
 * to an existing script an evaluator that matches "thanks" or "thank you". On success, that
 * evaluator pushes a ThankYouEvaluatorScript holding the original script. That script replies only
 * some of the time and forwards its completion to the held script.
 */
using System;
using UnityEngine;
using static AircraftStateFlags;

namespace AICommunicationSystem
{
    // STATIC EVALUATOR
    public class ThankYouEvaluatorScript : ScriptGenerator
    {
        /// <summary>
        /// The script this evaluator was attached to; its completion handler runs when this reply
        /// completes.
        /// </summary>
        Script proxyScript;
        public static Script ReturnThankYouEvaluator(ref Script script, Aircraft aircraft, ControllerAI atcAI, bool isProxy)
        {
            EvaluatorCommunication evalCom = script.NewEvaluatorCommunication(true);
            evalCom.pushLastTranscriptionToCachedOnStart = true;
            ParseEvaluator eval = evalCom.NewEvaluator();
            eval.NewKeyword("thanks", KeywordParseRule.Exact);
            eval.NewKeyword("thank you", KeywordParseRule.Exact);
            eval.pushScriptOnSuccess = new ThankYouEvaluatorScript(aircraft, atcAI, isProxy, script);
            // The script passed in is returned, now with the evaluator added.
            return script;
        }


        public ThankYouEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Script proxyScript) : base(targetAircraft, controllerAI, isProxy)
        {
            this.proxyScript = proxyScript;
        }

        public override Script GenerateScript()
        {
            Script result = new(OnScriptComplete);
            // Integer Range(0, 3) gives 0, 1 or 2. Two times in three an empty script is returned,
            // and only a 0 produces a reply.
            if (UnityEngine.Random.Range(0, 3) > 0)
            {
                return result;
            }

            atcComm = result.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase($"{callsignText}, you're welcome.", $"{callsignSpoken}, you're welcome.");
            atcComm.transmission.NewPhrase($"You're welcome.", $"You're welcome.");
            atcComm.transmission.NewPhrase($"You're very welcome.", $"You're very welcome.");
            atcComm.transmission.NewPhrase($"You're welcome. Have a great flight!", $"You're welcome. Have a great flight!");
            atcComm.transmission.NewPhrase($"You're very welcome. Have a great flight!", $"You're very welcome. Have a great flight!");
            atcComm.transmission.NewPhrase($"My pleasure. Enjoy your flight.", $"My pleasure. Enjoy your flight.");
            atcComm.transmission.NewPhrase($"My pleasure.", $"My pleasure.");
            return result;
        }

        public override void OnScriptComplete()
        {
            proxyScript.OnScriptComplete();
        }
    }
}
