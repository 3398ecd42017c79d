/*
 * Builds a plain "continue taxi" instruction with a pilot readback. No runway or info box is
 * involved, and the readback evaluator registers no keywords and passes on any response.
 */
using UnityEngine;
using static AircraftStateFlags;

namespace AICommunicationSystem
{
    public class ContinueTaxiScript : ScriptGenerator
    {
        public ContinueTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {

        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            atcComm = result.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, continue taxi.", $"{callsignSpoken}, continue taxi.");

            pilotComm = result.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            action.transmission.NewPhrase($"Continue taxi, {callsignText}.", $"Continue taxi, {callsignSpoken}.");
            // The inherited evaluator field is used here, where several other scripts use a local
            // variable.
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.passOnAnyResponse = true;
            return result;
        }
    }
}
