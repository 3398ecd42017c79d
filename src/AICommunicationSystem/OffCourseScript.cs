/*
 * Builds the call for an aircraft that has gone off course. The controller clears it direct to a
 * given waypoint, tells it to resume own navigation and adds a "Cleared Direct" info box item. The
 * pilot reads back with a generic acknowledgment, and the readback evaluator passes on any
 * response.
 */
using static AircraftEvent;
using UnityEngine;
using UnityEngine.InputSystem;
using static AircraftStateFlags;

namespace AICommunicationSystem
{
    public class OffCourseScript : ScriptGenerator
    {
        /// <summary>
        /// The waypoint the aircraft is cleared to; its nameSpoken value fills the transmissions
        /// and the info box.
        /// </summary>
        private Waypoint clearDirectWp;
        public OffCourseScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Waypoint clearDirectWp) : base(targetAircraft, controllerAI, isProxy)
        {
            this.clearDirectWp=clearDirectWp;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;
            string clearDirectTxtPh = clearDirectWp.nameSpoken;
            string clearDirectTsPh = clearDirectWp.nameSpoken;

            atcComm = result.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase($"{callsignText}, you're off course. Cleared direct {clearDirectTxtPh}. Resume own navigation.", $"{callsignSpoken}, you're off course. Cleared direct {clearDirectTsPh}. Resume own navigation.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Direct", clearDirectTxtPh);
            atcComm.infoBoxItemData.additive = true;

            // The acknowledgment is capitalized because it opens the readback sentence.
            string ack = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.ReturnGenericAcknowledge());
            pilotComm = result.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            action.transmission.NewPhrase($"{ack}. Cleared direct {clearDirectTxtPh}, resume own navigation, {callsignText}.", $"{ack}. Cleared direct {clearDirectTsPh}, resume own navigation, {callsignSpoken}.");

            ParseEvaluator parseEvaluator = action.parseEntry.NewEvaluator();
            parseEvaluator.passOnAnyResponse = true;
            return result;
        }
    }

}
