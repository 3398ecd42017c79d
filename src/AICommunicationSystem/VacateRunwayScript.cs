/*
 * Builds the tower's instruction to leave the runway after landing, followed by the pilot's
 * acknowledgement. Without a completed gate assignment it uses a generic wording. With one, it
 * asks the pathing calculator for an exit taxiway and side toward the gate, and shows the expected
 * gate, cargo or ramp in the info box. Generating the script also marks a Gate-type assignment as
 * complete before any transmission is built. Completion refreshes the controller's actions.
 */
using System;
using UnityEngine;
using static AircraftData;
using static GateDetails;

namespace AICommunicationSystem
{
    public class VacateRunwayScript : ScriptGenerator
    {
        public VacateRunwayScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy){}

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            Script script = new Script(OnScriptComplete);

            GateDetails gateDetails = flags.assignedGate;

            // Only a Gate-type assignment is marked complete here. Cargo, military cargo and ramp
            // assignments keep whatever gateAssignmentComplete value they already had.
            if(gateDetails != null && gateDetails.gateType == GateType.Gate)
            {
                flags.gateAssignmentComplete = true;
            }

            // This branch also covers a non-Gate assignment whose gateAssignmentComplete is still
            // false.
            if(gateDetails == null || !flags.gateAssignmentComplete)
            {
                //tower -> pilot: exit next available taxiway
                atcComm = script.NewAtcCommunication();
                // The two tower wordings are alternatives and have two matching pilot readbacks
                // below. The readback has no keyword check.
                atcComm.transmission.NewPhrase(callsignText + ", exit next available taxiway.", callsignSpoken + ", exit next available taxiway.");
                atcComm.transmission.NewPhrase(callsignText + ", vacate when able.", callsignSpoken + ", vacate when able.");

                //pilot -> tower: exit next available taxiway, roger
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");
                action.transmission.NewPhrase("Exit next available taxiway, " + callsignText + ".", "Exit next available taxiway, " + callsignSpoken + ".");
                action.transmission.NewPhrase("Vacate when able, " + callsignText + ".", "Vacate when able, " + callsignSpoken + ".");
                action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join).passOnAnyResponse = true;
            }
            else
            {
                string gateNumText = gateDetails.gateNumber.ToString();
                string gateNameText = gateDetails.TextSpeakGateName.text;
                string gateNameSpeak = gateDetails.TextSpeakGateName.speak;
                string gateType = gateDetails.gateType.ToString().ToLower();

                string gateOrCargo = string.Empty;
                switch(gateDetails.gateType)
                {
                    // Military cargo shares the cargo label; the default branch covers ramps and any
                    // other gate type.
                    case GateType.Cargo: case GateType.MilitaryCargo:
                    gateOrCargo = "Expect Cargo";
                    break;
                    case GateType.Gate:
                    gateOrCargo = "Expect Gate";
                    break;
                    default:
                    gateOrCargo = "Expect Ramp";
                    break;
                }

                Vector3 gatePos = gateDetails.Position;
                // A center controller uses the aircraft's destination airport for pathing; other
                // controllers use their own airport.
                Airport airportToUse = ControllerAI.IsCenter ? TargetAircraft.ReturnDestAirport() : ControllerAI.Airport;

                string assignedRunway = flags.assignedRunway;

                // The exit is searched from the position that ProjectAircraftPositionBySpeed
                // returns with 5f, not from the aircraft's current position.
                Vector3 projectedAircraftPosition = PositionUtilities.ProjectAircraftPositionBySpeed(TargetAircraft, 5f);
                // Gives the exit taxiway name and a LeftRight side, computed from the assigned
                // runway, the projected position and the gate position.
                var(exitTaxiway, leftRight) = airportToUse.airportInstance.Pathing.PathCalculator.ReturnExitOffRunway(airportToUse.icaoId, assignedRunway, projectedAircraftPosition, gatePos);
                string exitTaxiwayText = exitTaxiway;

                // Only the spoken form goes through the phonetic alphabet. The text form keeps the
                // name as returned.
                string exitTaxiwaySpoken = StringUtilities.ParsePhoneticAlphabet(exitTaxiway, ControllerAI.CommonData.PhoneticAlphabet);

                string useLeftRight = null;
                // Left gives "exit left". Right, and any value other than Left or Front, gives
                // "exit right".
                switch(leftRight)
                {
                    case PositionUtilities.LeftRight.Left:
                    useLeftRight = "exit left";
                    break;
                    // Front produces a bare "exit" with no side.
                    case PositionUtilities.LeftRight.Front:
                    useLeftRight = "exit";
                    break;
                    default:
                    useLeftRight = "exit right";
                    break;
                }

                // A null or empty exit name falls back to "next available taxiway". Otherwise the
                // phrase is "at " plus the name, for example "exit left at B".
                string useExit = string.IsNullOrEmpty(exitTaxiwayText) ? "next available taxiway" : "at " + exitTaxiwayText;
                string useExitSpoken = string.IsNullOrEmpty(exitTaxiwayText) ? "next available taxiway" : "at " + exitTaxiwaySpoken;

                //tower -> pilot: exit at taxiway
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(callsignText + ", " + useLeftRight + " " + useExit + ".", callsignSpoken + ",  " + useLeftRight + " " + useExitSpoken + ".");

                //pilot -> tower: exit at taxiway, roger
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");
                // Only the text readback capitalizes its first word, as in "Exit left at B,
                // <callsign>."; the spoken form stays lowercase.
                action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(useLeftRight) + " " + useExit + ", " + callsignText + ".", useLeftRight + " " + useExitSpoken + ", " + callsignSpoken + ".");
                action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join).passOnAnyResponse = true;

                // The label comes from the gate-type switch and the value is the gate's text name.
                // The item is attached to the tower call built above.
                atcComm.infoBoxItemData.NewInfoBoxItem(gateOrCargo, gateNameText);
            }

            return script;
        }
        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
