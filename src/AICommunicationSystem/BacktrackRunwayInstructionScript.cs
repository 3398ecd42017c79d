/*
 * Builds a backtrack-runway instruction for the assigned runway, plus the pilot's readback. Unlike
 * the plain acknowledgments elsewhere, this readback is checked: it must contain the exact runway.
 * The evaluator also carries a controller correction that repeats the backtrack instruction.
 */
using UnityEngine;
using static AircraftStateFlags;

namespace AICommunicationSystem
{
    public class BacktrackRunwayInstructionScript : ScriptGenerator
    {
        public BacktrackRunwayInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {

        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            string runway = TargetAircraft.AircraftStateFlags.assignedRunway;
            TextSpeakPhrase runwayPh = new(runway, StringUtilities.ParseSpokenRunway(runway, false));

            atcComm = result.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, backtrack runway {runwayPh.text}. Call when ready for departure.",
                $"{callsignSpoken}, backtrack runway {runwayPh.speak}. Call when ready for departure.");
            // The info box shows the runway text, not its spoken form.
            atcComm.infoBoxItemData.NewInfoBoxItem("Backtrack Runway", $"{runwayPh.text}");

            pilotComm = result.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            action.transmission.NewPhrase($"Backtrack runway {runwayPh.text}, call when ready, {callsignText}.",
                $"Backtrack runway {runwayPh.speak}, call when ready, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Standalone);
            // A null runway text is passed as an empty keyword.
            evaluator.NewKeyword(runwayPh.text ?? "", KeywordParseRule.RunwayExact);
            // The correction opens with "negative" and reissues the instruction with the runway.
            evaluator.atcResponse.NewPhrase($"{callsignText}, negative, backtrack runway {runwayPh.text}.",
                $"{callsignSpoken}, negative, backtrack runway {runwayPh.speak}.");
            return result;
        }
    }
}
