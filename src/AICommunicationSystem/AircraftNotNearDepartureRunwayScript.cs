/*
 * Builds a two-step exchange for an aircraft that asked for departure while away from its assigned
 * runway. The controller rebukes it, naming the runway, and adds a "Bad Pilot" status item. The
 * pilot then acknowledges, and that evaluator registers no keywords and passes on any response.
 */
using UnityEngine;
using static AircraftStateFlags;

namespace AICommunicationSystem
{
    public class AircraftNotNearDepartureRunwayScript : ScriptGenerator
    {
        public AircraftNotNearDepartureRunwayScript(Aircraft targetAircraft,ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {

        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            string runway = TargetAircraft.AircraftStateFlags.assignedRunway;
            // The runway is shown as stored, while the spoken form comes from ParseSpokenRunway,
            // so the same runway can read and sound differently.
            TextSpeakPhrase runwayPh = new(runway, StringUtilities.ParseSpokenRunway(runway, false));

            atcComm = result.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, you are no where near {runwayPh.text}. Why in the world are you asking for departure clearance?",
                $"{callsignSpoken}, you are no where near {runwayPh.speak}. Why in the world are you asking for departure clearance?");
            atcComm.infoBoxItemData.NewInfoBoxItem("Status", "Bad Pilot");
            // The status item is flagged additive here, whereas the lineup and hold-position
            // scripts set the flag false.
            atcComm.infoBoxItemData.additive = true;

            pilotComm = result.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, $"What was I thinking?");
            action.transmission.NewPhrase($"Umm, roger that, {callsignText}.", $"Umm, roger that, {callsignSpoken}.");
            ParseEvaluator parseEvaluator = action.parseEntry.NewEvaluator();
            parseEvaluator.passOnAnyResponse = true;
            return result;
        }
    }
}
