/*
 * Builds the tower-to-ground handoff: the tower gives the ground frequency and the pilot reads it
 * back. The frequency phrase is kept in a field because OnScriptComplete uses its text to tune the
 * radio. OnScriptComplete therefore depends on GenerateScript having run first.
 */
using UnityEngine;
using static AircraftData;
using static GateDetails;

namespace AICommunicationSystem
{
    public class TowerGroundHandoffScript : ScriptGenerator
    {
        TextSpeakPhrase tsGroundComm;

        public TowerGroundHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy){}

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            string icaoId = ControllerAI.Airport.icaoId;
            // Looked up by airport, Ground frequency type, region and assigned runway. Its text
            // form is shown in the info box, checked in the readback and used for auto-tuning.
            tsGroundComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(icaoId, Frequency.Ground, ControllerAI.Region, commonData, TargetAircraft.AircraftStateFlags.assignedRunway);

             Phraseology type = ControllerAI.Region;
            string atcSignoff = ScriptCommon.Signoff(type, ControllerAI.CommonData, false);
            // Both signoffs are built with identical arguments.
            string pilotSignoff = ScriptCommon.Signoff(type, ControllerAI.CommonData, false);
            // The player's aircraft is told to "contact" ground, and every other aircraft to
            // "monitor" it.
            string monitorOrContact = TargetAircraft.IsPlayer ? "contact" : "monitor";
            //--------

            //Proword Play
            //--------

            //tower -> pilot: handoff to ground, contact at
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + monitorOrContact + " ground " + tsGroundComm.text + atcSignoff + ".", callsignSpoken + ", " + monitorOrContact + " ground " + tsGroundComm.speak + atcSignoff + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Ground Frequency", tsGroundComm.text);
            atcComm.infoBoxItemData.additive = true;

            //pilot -> tower: ground, roger
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff, true, "", "");
            action.transmission.NewPhrase("Ground " + tsGroundComm.text + ", " + callsignText + pilotSignoff + ".", "Ground " + tsGroundComm.speak + ", " + callsignSpoken + pilotSignoff + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // Unlike the runway readbacks, this keyword uses the text form of the frequency with
            // RadioExact.
            evaluator.NewKeyword(tsGroundComm.text ?? "", KeywordParseRule.RadioExact, "");
            evaluator.atcResponse.NewPhrase("Negative, ground on " + tsGroundComm.text + ".", "Negative, ground on " + tsGroundComm.speak + ".");

            //--------

            return script;
        }

        public override void OnScriptComplete()
        {
            // Airports without a ground frequency skip auto-tuning, although the handoff phrases
            // were still generated.
            if(!ControllerAI.Airport.hasGroundFrequency) return;

            ControllerAI.TryAutoTuneRadio(TargetAircraft, tsGroundComm.text);
        }
    }
}
