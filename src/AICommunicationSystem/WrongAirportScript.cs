/*
 * Tells an aircraft that it is calling from an airport other than its flight plan's departure
 * airport. The controller names both airports and asks the pilot to refile and call back. A pilot
 * acknowledgment with three wordings follows, and its evaluator passes on any response.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using static AircraftStateFlags;

namespace AICommunicationSystem
{
    public class WrongAirportScript : ScriptGenerator
    {
        public WrongAirportScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {

        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            // The controller's own facility name is spoken after the callsign.
            string commName = ControllerAI.CommDetails.commName;
            string departIcao = TargetAircraft.FlightPlan.planDepartureIcao;
            string airportIcao = ControllerAI.Airport.icaoId;
            // Both names are looked up by ICAO in the local database and formatted the same way:
            // one for the flight plan's departure airport, one for the controller's airport.
            string departureAirport = WordConverter.ParseAirportName(AirportDataExtractorLocal.ReturnAirportNameFromDb(departIcao));
            string currentAirport = WordConverter.ParseAirportName(AirportDataExtractorLocal.ReturnAirportNameFromDb(airportIcao));

            atcComm = result.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase($"{callsignText}, {commName}, your flight plan is filed for {departureAirport}, you're at {currentAirport}. Try filing your flight plan again and call me back.",
                $"{callsignSpoken}, {commName}, your flight plan is filed for {departureAirport}, you're at {currentAirport}. Try filing your flight plan again and call me back.");

            pilotComm = result.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            action.transmission.NewPhrase($"Roger, {callsignText}.", $"Roger, {callsignSpoken}.");
            action.transmission.NewPhrase($"Wilco, {callsignText}.", $"Wilco, {callsignSpoken}.");
            action.transmission.NewPhrase($"Roger, {callsignText}. Speak to you in a bit.", $"Roger, {callsignSpoken}. Speak to you in a bit.");

            ParseEvaluator parseEvaluator = action.parseEntry.NewEvaluator();
            parseEvaluator.passOnAnyResponse = true;
            return result;
        }
    }
}
