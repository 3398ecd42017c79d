/*
 * Builds a two-turn handoff script: the controller tells the aircraft to contact the center found
 * for its position and gives the frequency, and the pilot reads the frequency back. A spoken
 * readback must contain that frequency exactly. GenerateScript stores the frequency in centerComm,
 * and OnScriptComplete, registered with the Script constructor, passes it to TryAutoTuneRadio, so
 * GenerateScript must run before completion.
 */
using UnityEngine;
using AICommunicationSystem;

namespace AICommunicationSystem
{
    public class CenterHandoffScript : ScriptGenerator
    {
        TextSpeakPhrase centerComm;

        public CenterHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : 
            base(targetAircraft, controllerAI, isProxy) 
        { }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            // The receiving center comes from a lookup by the aircraft's current world coordinate,
            // not from this controller.
            ControllerAI newControllerAI = ControllerAI.CommonData.OnReturnCenterByCoord.Invoke(TargetAircraft, TargetAircraft.WorldPosition.worldCoord);
            // A null center name becomes empty so the phrases below still concatenate.
            string centerName = newControllerAI.CommDetails.commName ?? "";
            centerComm = StringUtilities.ReturnTextSpeakFrequencyByComm(newControllerAI.CommDetails.commValue, newControllerAI.Region);
            Script script = new(OnScriptComplete);
            string signoff = ScriptCommon.Signoff(ControllerAI.Region, commonData, false);
            string aircraftSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false);
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", contact " + centerName + " " + centerComm.text + signoff + ".",
                callsignSpoken + ", contact " + centerName + " " + centerComm.speak + signoff + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Center Frequency", centerComm.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff, true);
            action.transmission.NewPhrase("Contact " + centerName + " " + centerComm.text + ", "
                + callsignText + aircraftSignoff + ".",
                "Contact " + centerName + " " + centerComm.speak + ", " + callsignSpoken + aircraftSignoff + ".");
            evaluator = action.parseEntry.NewEvaluator(true);
            // A readback passes only with the frequency text under the radio-exact rule; a null
            // text becomes an empty keyword.
            evaluator.NewKeyword(centerComm.text ?? "", KeywordParseRule.RadioExact);

            evaluator.atcResponse.NewPhrase(centerName + " on " + centerComm.text,
                        centerName + " on " + centerComm.speak);

            return script;
        }

        public override void OnScriptComplete()
        {
            // Reads the frequency saved by GenerateScript.
            ControllerAI.TryAutoTuneRadio(TargetAircraft, centerComm.text);
        }
    }
}
