/*
 * Builds the landing clearance exchange: an optional pilot opening call, the tower's clearance
 * with wind and runway, and a pilot readback that must name the runway. Whether the opening call
 * and the facility name appear depends on hasSpokenContinue, which TowerLandingContinueScript sets
 * when its own exchange completes. When this script completes, the controller's actions for the
 * aircraft are refreshed.
 */
using System;
using UnityEngine;
using static AircraftData;
using static GateDetails;

namespace AICommunicationSystem
{
    public class LandingClearanceScript : ScriptGenerator
    {

        public LandingClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy){}

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            Phraseology type = ControllerAI.Region;
            AircraftStateFlags aircraftStateFlags = TargetAircraft.AircraftStateFlags;

            //Identification
            //-----
            string initContactName = aircraftStateFlags.hasSpokenContinue ? string.Empty : ", " + ControllerAI.CommDetails.commName;
            string wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            // Non-empty wind gets a leading ", " so that it can follow the callsign directly.
            // Empty wind adds nothing to the phrase.
            wind = string.IsNullOrEmpty(wind) ? string.Empty : ", " + wind;
            // Every "000" substring in the wind text is replaced with "360". For example, a wind
            // text of ", 000 at 5" would become ", 360 at 5".
            wind = !string.IsNullOrEmpty(wind) && wind.Contains("000") ? wind.Replace("000", "360") : wind;
            string assignedRunway = TargetAircraft.AircraftStateFlags.assignedRunway;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, type);
            //-----

            //Proword Play
            //--------

            if (!aircraftStateFlags.hasSpokenContinue)
            {
                pilotComm = script.NewPilotCommunication();

                action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact, "");
                evaluator.atcResponse.NewPhrase("Aircraft calling, say callsign.");
            }

            //"cleared to land"
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + initContactName + wind + ", runway " + tsRunway.text + " cleared to land.", callsignSpoken + initContactName + wind + ", runway " + tsRunway.speak + " cleared to land.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);

            //roger/wilco cleared to land
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.landing, true, "", "");
            action.transmission.NewPhrase("Runway " + tsRunway.text + " cleared to land, " + callsignText + ".", "Runway " + tsRunway.speak + " cleared to land, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // The readback is checked for the spoken runway form with RunwayExact. The evaluator's
            // atcResponse holds the "NO!" correction, which restates the runway.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "");
            evaluator.atcResponse.NewPhrase("NO! " + callsignText + " cleared to land runway " + tsRunway.text + "!", "NO! " + callsignSpoken + " cleared to land runway " + tsRunway.speak + "!");

            //--------

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
