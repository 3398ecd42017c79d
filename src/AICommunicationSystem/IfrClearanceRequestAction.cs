/*
 * Lets the player request an IFR clearance, at priority 0. When the aircraft has a flight plan,
 * the destination is found by ICAO code in the airport data, its name is formatted, and " to NAME"
 * is appended to each phrasing. RegenerateAction offers eight alternative phrasings and an
 * evaluator of five Exact keywords. ReturnRequest yields an IfrCleranceRequest.
 */
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using UnityEngine;

namespace AICommunicationSystem
{
    public class IfrClearanceRequestAction : PlayerAction
    {
        public IfrClearanceRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request IFR Clearance"; 
            // Priority 0 here, against values of 10 to 14 on the other request actions in this
            // namespace.
            priority = 0;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Stays empty when the aircraft has no flight plan, so the phrases then end right
            // after the request wording.
            string destinationFormatted = string.Empty;
            
            ParseEvaluator evaluator;
            // The destination lookup only happens with a flight plan; the ICAO code is used as a
            // key into AirportsByIcao.
            if (aircraft.AircraftStateFlags.hasFlightPlan)
            {
                var ICAO = aircraft.FlightPlan.planDestinationIcao;
                var destination = commonData.AirportData.AirportsByIcao[ICAO];
                var destinationFormat = WordConverter.FormatAirportName(destination.name);
                // For example, a destination whose formatted name is "NAME" yields " to NAME",
                // giving "CALLSIGN, request IFR clearance to NAME.".
                destinationFormatted = " to " + destinationFormat;
            }

            transmission = new Transmission();
            // All eight phrasings share the same destination suffix and differ only in wording.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request IFR clearance"+destinationFormatted+"." , aircraft.AircraftData.CallsignSpoken + ", request IFR clearance"+destinationFormatted+"."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", ready for IFR clearance"+destinationFormatted+"." , aircraft.AircraftData.CallsignSpoken + ", ready for IFR clearance"+destinationFormatted+"."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", ready for airways "+destinationFormatted+"." , aircraft.AircraftData.CallsignSpoken + ", ready for airways "+destinationFormatted+"."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", ready to pickup IFR clearance "+destinationFormatted+"." , aircraft.AircraftData.CallsignSpoken + ", ready to pickup IFR clearance "+destinationFormatted+"."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", ready to copy IFR clearance "+destinationFormatted+"." , aircraft.AircraftData.CallsignSpoken + ", ready to copy IFR clearance "+destinationFormatted+"."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", looking to pickup our clearance "+destinationFormatted+"." , aircraft.AircraftData.CallsignSpoken + ", looking to pickup our clearance "+destinationFormatted+"."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", IFR"+destinationFormatted+"." , aircraft.AircraftData.CallsignSpoken + ", IFR"+destinationFormatted+"."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", on our way"+destinationFormatted+"." , aircraft.AircraftData.CallsignSpoken + ", on our way"+destinationFormatted+"."),
            }; 
            
            // The evaluator is declared at the top of the method but only created here, after the
            // transmission is built.
            evaluator = new ParseEvaluator();
            // Single words such as "IFR", "airways" and "clearance" sit beside the phrases "on our
            // way" and "ready to copy", all under the Exact rule.
            evaluator.keywords.Add(new ParseKeyword("IFR", KeywordParseRule.Exact)); 
            evaluator.keywords.Add(new ParseKeyword("airways", KeywordParseRule.Exact)); 
            evaluator.keywords.Add(new ParseKeyword("clearance", KeywordParseRule.Exact)); 
            evaluator.keywords.Add(new ParseKeyword("on our way", KeywordParseRule.Exact)); 
            evaluator.keywords.Add(new ParseKeyword("ready to copy", KeywordParseRule.Exact)); 
            parseEntry.parseEvaluators.Add(evaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns a new IfrCleranceRequest for this aircraft per call.
            return new IfrCleranceRequest(aircraft);
        }
    }
}
