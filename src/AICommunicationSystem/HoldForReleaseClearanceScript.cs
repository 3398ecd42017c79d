/*
 * Builds the release-for-departure exchange in three steps: the pilot's opening call, the tower's
 * release with void times taken from the simulator clock, and the pilot's readback. The times and
 * the frequency-change note are worked out first and combined into one text/speech phrase pair,
 * which the tower call then uses. commName and commonData are fields filled at the start of
 * GenerateScript. On completion, hasTakeoffClearance is set, so a release changes the aircraft
 * flags in the same way as a takeoff clearance.
 */
using System;
using UnityEngine;
using static AircraftData;

namespace AICommunicationSystem
{
    public class HoldForReleaseClearanceScript : ScriptGenerator
    {
        string commName;
        CommonData commonData;

        public HoldForReleaseClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy){}

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            commName = ControllerAI.CommDetails.commName;
            Script script = new Script(OnScriptComplete);

            // simZuluSecondsOfDay is split into clock parts. For example, 52380 seconds gives
            // Hours 14 and Minutes 33. Hours is only the hour component, so whole days beyond
            // 86400 seconds are dropped.
            TimeSpan timeSpan = TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay);
            int hours = timeSpan.Hours;
            int minutes = timeSpan.Minutes;
            int minutesRounded = minutes.RoundToNearestFive();

            // The current time keeps the unrounded minutes. The two clearance times use the
            // rounded minutes, each with a different third argument.
            TextSpeakPhrase tsTimeNow = StringUtilities.ReturnTextSpeakTime(hours, minutes, 0); 
            TextSpeakPhrase tsTimeNearest = StringUtilities.ReturnTextSpeakTime(hours, minutesRounded, 30);
            TextSpeakPhrase tsTimeOtbRounded = StringUtilities.ReturnTextSpeakTime(hours, minutesRounded, 20);

            // The note is added when the controller is a center or when its frequency differs from
            // the airport's departure frequency type. Otherwise it is empty, and the terms end at
            // "Zulu.".
            string frequencyChangeapproved = ControllerAI.IsCenter || ControllerAI.CommDetails.frequency != ControllerAI.Airport.GetDepartureFrequencyType() ? " Frequency change approved." : string.Empty;

            TextSpeakPhrase clearanceTerms = new TextSpeakPhrase
                (
                    "clearance void if not off by " + tsTimeOtbRounded.text + " Zulu, if not off by " + tsTimeOtbRounded.text + " Zulu contact no later than " + tsTimeNearest.text + " Zulu, time now " + tsTimeNow.text + " Zulu." + frequencyChangeapproved,
                    "clearance void if not off by " + tsTimeOtbRounded.speak + " Zulu, if not off by " + tsTimeOtbRounded.speak + " Zulu contact no later than " + tsTimeNearest.speak + " Zulu, time now " + tsTimeNow.speak + " Zulu." + frequencyChangeapproved
                );

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // The opening call is matched on the callsign number. A null number becomes an empty
            // keyword.
            evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact, "");
            evaluator.atcResponse.NewPhrase("Aircraft calling for departure, say callsign.");

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", released for departure, " + clearanceTerms.text + ".", callsignSpoken + "," + commName + ",  released for departure, " + clearanceTerms.speak + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Release Status", "Cleared");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");
            action.transmission.NewPhrase("Released for departure, " + callsignText + ".", "Released for departure,, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.hasTakeoffClearance = true;
        }
    }
}
