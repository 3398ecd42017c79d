/*
 * Builds a lineup-and-wait clearance for the aircraft's assigned runway, followed by a pilot
 * readback whose evaluator passes on any response. When the clearance is not a command, the
 * aircraft has called first. In that case the script opens with a say-callsign prompt, checked
 * against the exact callsign number, before the controller speaks.
 */
using UnityEngine;
using static AircraftStateFlags;

namespace AICommunicationSystem
{
    public class AircraftTakeoffLineupAndWaitScript : ScriptGenerator
    {
        /// <summary>
        /// Set when the clearance is issued unprompted; the callsign query is then skipped.
        /// </summary>
        bool isCommand;
        public AircraftTakeoffLineupAndWaitScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            string runway = TargetAircraft.AircraftStateFlags.assignedRunway;
            TextSpeakPhrase runwayPh = new(runway, StringUtilities.ParseSpokenRunway(runway, false));

            if (!isCommand)
            {
                // QUERY CALLSIGN
                pilotComm = result.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, $"{callsignText}.", callsignSpoken);

                evaluator = action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Standalone);
                // A null callsignNumber is passed as an empty keyword rather than as null.
                evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact);
                evaluator.atcResponse.NewPhrase($"Aircraft calling for departure, say callsign.");
            }

            atcComm = result.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, runway {runwayPh.text}, lineup and wait.", $"{callsignSpoken},  runway {runwayPh.speak}, lineup and wait.");
            // The info box item carries only the runway text, not its spoken form.
            atcComm.infoBoxItemData.NewInfoBoxItem("Lineup and Wait", $"{runwayPh.text}");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = result.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            // The two readback wordings differ only in whether the runway or "lineup and wait"
            // comes first.
            action.transmission.NewPhrase($"Lineup and wait, runway {runwayPh.text}, {callsignText}.",
                $"Lineup and wait, runway {runwayPh.speak}, {callsignSpoken}.");
            action.transmission.NewPhrase($"Runway {runwayPh.text}, lineup and wait, {callsignText}.",
                $"Runway {runwayPh.speak}, lineup and wait, {callsignSpoken}.");
            ParseEvaluator parseEvaluator1 = action.parseEntry.NewEvaluator();
            parseEvaluator1.passOnAnyResponse = true;
            return result;
        }
    }
}
