/*
 * Builds a hold-short exchange for an aircraft asking to depart while the runway is occupied or
 * others are ahead. The pilot is first prompted to say its callsign, which is checked against the
 * exact callsign number. The controller then gives either a traffic-based hold short or a numbered
 * place in the departure queue, and the pilot reads back. The occupying aircraft and queue
 * position are captured in the constructor and read only in GenerateScript.
 */
using UnityEngine;
using static AircraftStateFlags;

namespace AICommunicationSystem
{
    public class AircraftTakeoffHoldPositionScript : ScriptGenerator
    {
        /// <summary>
        /// The aircraft holding the runway, which may be null; the traffic wording and the info box
        /// both test it.
        /// </summary>
        Aircraft occupyingAircraft;
        /// <summary>
        /// Position in the departure queue, spoken verbatim in the numbered phrase.
        /// </summary>
        int queueCount;
        public AircraftTakeoffHoldPositionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Aircraft occupyingAircraft, int queueCount) : base(targetAircraft, controllerAI, isProxy)
        {
            this.occupyingAircraft = occupyingAircraft;
            this.queueCount = queueCount;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            string runway = TargetAircraft.AircraftStateFlags.assignedRunway;
            TextSpeakPhrase runwayPh = new(runway, StringUtilities.ParseSpokenRunway(runway, false));
            // Empty when there is no occupying aircraft; otherwise "arriving" if that aircraft is
            // in its landing phase, else "departing".
            string arrOrDepStr = occupyingAircraft != null ? occupyingAircraft.AircraftStateFlags.isLandingPhase ? "arriving" : "departing" : string.Empty;

            // QUERY CALLSIGN
            pilotComm = result.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, $"{callsignText}.", callsignSpoken);

            evaluator = action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Standalone);
            evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact);
            evaluator.atcResponse.NewPhrase($"Aircraft calling for departure, say callsign.");

            // INSTRUCT HOLD POSITION QUEUE NO
            atcComm = result.NewAtcCommunication(false);
            // Traffic wording is used only when queueCount is at most 1 and an occupying aircraft
            // exists. For example, queueCount 3 gives "number 3 for departure", and queueCount 1
            // with no occupying aircraft also takes the numbered branch.
            if (queueCount <= 1 && occupyingAircraft)
            {
                atcComm.transmission.NewPhrase($"{callsignText}, hold short of {runwayPh.text}, {arrOrDepStr} traffic.",
                    $"{callsignSpoken}, hold short of {runwayPh.speak}, {arrOrDepStr} traffic.");
                atcComm.transmission.NewPhrase($"{callsignText}, hold short of {runwayPh.text}.", $"{callsignSpoken}, hold short of {runwayPh.speak}.");
            }
            else
            {
                atcComm.transmission.NewPhrase($"{callsignText}, number {queueCount} for departure. Hold short of {runwayPh.text}.",
                    $"{callsignSpoken}, number {queueCount} for departure. hold short of {runwayPh.speak}.");
            }

            if(occupyingAircraft)
            {
                // The capitalized arrOrDepStr is reused here, for example "Arriving Traffic"; with
                // no occupying aircraft the item shows just "Traffic".
                atcComm.infoBoxItemData.NewInfoBoxItem($"Hold Position", $"{StringUtilities.CapitalizeFirstInSentence(arrOrDepStr)} Traffic");
            }
            else
            {
                atcComm.infoBoxItemData.NewInfoBoxItem($"Hold Position", $"Traffic");
            }
            atcComm.infoBoxItemData.additive = false;

            pilotComm = result.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            string acknowledgeGeneric = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.ReturnGenericAcknowledge());
            action.transmission.NewPhrase($"{acknowledgeGeneric}, hold short of {runwayPh.text}, {callsignText}.", $"{acknowledgeGeneric}, hold short of {runwayPh.speak}, {callsignSpoken}.");
            // The generic acknowledgment is drawn once, so both readback wordings open with the
            // same word.
            action.transmission.NewPhrase($"{acknowledgeGeneric}, hold short of {runwayPh.text} for traffic, {callsignText}.", $"{acknowledgeGeneric}, hold short of {runwayPh.speak} for traffic, {callsignSpoken}.");
            ParseEvaluator parseEvaluator1 = action.parseEntry.NewEvaluator();
            parseEvaluator1.passOnAnyResponse = true;
            return result;
        }
    }
}
