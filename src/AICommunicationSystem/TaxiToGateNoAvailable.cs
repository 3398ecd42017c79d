/*
 * Produces the script for an aircraft when the airport has no gate suitable for it: ATC welcomes
 * the aircraft and clears it to taxi at its own discretion, and the pilot acknowledges. When the
 * generator is not a proxy, a Say Callsign step comes first, so the player must identify before
 * the clearance.
 */
using System.Linq;
using AICommunicationSystem;
using UnityEngine;


namespace AICommunicationSystem
{
    public class TaxiToGateNoAvailable : ScriptGenerator
    {
        public TaxiToGateNoAvailable(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft,
            controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;

            var airport = ControllerAI.Airport;
            var airportName = WordConverter.FormatAirportName(airport.name);

            Script script = new Script(OnScriptComplete);

            // The callsign evaluator matches callsignNumber exactly and falls back to an empty
            // keyword when that is null.
            if (!IsProxy)
            {
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword(callsignNumber ?? string.Empty, KeywordParseRule.CallsignExact);
                evaluator.atcResponse.NewPhrase("Aircraft calling for taxi instruction, say callsign.");
            }

            atcComm = script.NewAtcCommunication();
            // The text form mentions scenery data, but the spoken form does not.
            atcComm.transmission.NewPhrase(callsignText + ", welcome to " + airportName
                + ", no suitable gates for your aircraft exist at this airport according to your scenery data. Taxi at pilot's discretion.",
                callsignSpoken + ", welcome to " + airportName
                + ", no suitable gates for your aircraft exist at this airport. Taxi at pilot's discretion.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Taxi", "Pilot's Discretion");
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback);
            // The generic acknowledgement is capitalized because it starts both forms of the
            // readback.
            var acknowledge = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.ReturnGenericAcknowledge());
            action.transmission.NewPhrase(acknowledge + ", taxi at my discretion, " + callsignText + ".",
                        acknowledge + ", taxi at my discretion, " + callsignSpoken + ".");
            // Any response passes this readback, so no content is checked.
            action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join).passOnAnyResponse = true;

            return script;
        }
    }
}
