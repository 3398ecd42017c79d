/*
 * Builds the controller reply when a transmission is not understood. NotRecognizedScript first
 * adds an evaluator that looks for the exact callsign number. On failure it pushes
 * NotRecognizedNoCallsignScript, whose replies address "Aircraft calling" because no callsign was
 * matched. The script's own replies address the aircraft by callsign.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    public class NotRecognizedScript : ScriptGenerator
    {
        public NotRecognizedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {

        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            Phraseology region = TargetAircraft.AircraftData.Region;
            // Uses the Join append rule, unlike the Standalone rule of the say-callsign prompts.
            evaluator = result.NewEvaluatorCommunication().NewEvaluator(appendRule: ElementAppendRule.Join);
            evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact);
            // The fallback is built as non-proxy regardless of this script's isProxy.
            evaluator.pushScriptOnFailure = new NotRecognizedNoCallsignScript(TargetAircraft, ControllerAI, false);

            atcComm = result.NewAtcCommunication(true);
            // Three wordings of the same reply are supplied.
            atcComm.transmission.NewPhrase($"{callsignText}, request not understood.", $"{callsignSpoken}, request not understood.");
            atcComm.transmission.NewPhrase($"{callsignText}, I didn't get that.", $"{callsignSpoken}, I didn't get that.");
            atcComm.transmission.NewPhrase($"{callsignText}, did not copy.", $"{callsignSpoken}, did not copy.");
            return result;
        }
    }

    public class NotRecognizedNoCallsignScript : ScriptGenerator
    {
        public NotRecognizedNoCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {

        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            Phraseology region = TargetAircraft.AircraftData.Region;

            atcComm = result.NewAtcCommunication(true);
            // Each phrase passes a single string, since there is no callsign text to pair with a
            // spoken form.
            atcComm.transmission.NewPhrase($"Aircraft calling, request not understood.");
            atcComm.transmission.NewPhrase($"Aircraft calling, I didn't get that.");
            atcComm.transmission.NewPhrase($"Aircraft calling, did not copy.");
            return result;
        }
    }
}
