/*
 * Builds the controller call for an aircraft that pushes back without clearance: an order to stop,
 * a pilot deviation notice and a request to copy a number, followed by a pilot acknowledgment.
 * Unlike most instruction scripts here, it adds no info box item. Its pilot evaluator has no
 * keywords and passes on any response.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using static AircraftStateFlags;


namespace AICommunicationSystem
{
    public class AircraftPushbackWithoutPermissionScript : ScriptGenerator
    {
        public AircraftPushbackWithoutPermissionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {

        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            atcComm = result.NewAtcCommunication(false);
            // Each variant names the callsign twice, using text forms in the first string and
            // spoken forms in the second.
            atcComm.transmission.NewPhrase($"{callsignText}, pushback not cleared! Immediately stop your pushback! Possible pilot deviation, {callsignText} I have a number for you to call, advise ready to copy.",
                $"{callsignSpoken}, pushback not cleared! Immediately stop your pushback! Possible pilot deviation, {callsignSpoken} I have a number for you to call, advise ready to copy.");

            pilotComm = result.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, $"What was I thinking?");
            action.transmission.NewPhrase($"Umm, roger that, {callsignText}.", $"Umm, roger that, {callsignSpoken}.");
            ParseEvaluator parseEvaluator = action.parseEntry.NewEvaluator();
            parseEvaluator.passOnAnyResponse = true;
            return result;
        }
    }
}
