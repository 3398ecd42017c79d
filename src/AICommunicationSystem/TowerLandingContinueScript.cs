/*
 * Builds the "continue" exchange for an arriving aircraft: the pilot's opening call, the tower's
 * reply with its facility name, and the pilot's acknowledgement. On completion it sets
 * hasSpokenContinue and then refreshes the controller's actions. LandingClearanceScript reads that
 * flag to leave out its own opening call and facility name.
 */
using UnityEngine;
using static AircraftData;
using static GateDetails;

namespace AICommunicationSystem
{
    public class TowerLandingContinueScript : ScriptGenerator
    {

        public TowerLandingContinueScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy){}

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            string commName = ControllerAI.CommDetails.commName;
            //--------

            //Proword Play
            //--------

            //pilot -> tower: initial call, tower -> pilot: continue
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // A null callsign number becomes an empty keyword for the opening-call match.
            evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact, "");
            evaluator.atcResponse.NewPhrase("Aircraft calling, say callsign.");

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", continue.", callsignSpoken + ", " + commName + ", continue.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");
            // The two acknowledgement wordings are alternatives added to the same transmission.
            // The evaluator has no keyword and has passOnAnyResponse set.
            action.transmission.NewPhrase("Roger, " + callsignText + ".", "Roger, " + callsignSpoken + ".");
            action.transmission.NewPhrase("Wilco, " + callsignText + ".", "Wilco, " + callsignSpoken + ".");
            action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join).passOnAnyResponse = true;

            //--------

            return script;
        }

        public override void OnScriptComplete()
        {
            // The flag is set before TryRefreshActions, so the refresh runs with the flag already
            // in place.
            TargetAircraft.AircraftStateFlags.hasSpokenContinue = true;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
