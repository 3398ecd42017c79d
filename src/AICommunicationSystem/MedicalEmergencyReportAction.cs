/*
 * A hidden action (showAction is false) that reports a medical emergency on board.
 * RegenerateAction builds one callsign-prefixed report phrase and an evaluator of four Exact
 * keywords. ReturnRequest produces a ReportMedicalEmergencyRequest for the aircraft.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Array = System.Array;

namespace AICommunicationSystem
{
    public class MedicalEmergencyReportAction : PlayerAction
    {
        public MedicalEmergencyReportAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Medical Emergency";	
            showAction = false;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Rebuilt each time so the text and spoken callsign forms follow the aircraft data.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", report medical emergency onboard.", aircraft.AircraftData.CallsignSpoken + ", report medical emergency onboard.")
            };
          
            var newEvaluator = new ParseEvaluator();
            // Every keyword contains "medical emergency", ranging from the bare phrase to "we have
            // a" and "we got a" sentence forms.
            newEvaluator.keywords.Add(new ParseKeyword("report medical emergency", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("medical emergency", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("we have a medical emergency", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("we got a medical emergency", KeywordParseRule.Exact));  

            parseEntry.parseEvaluators.Add(newEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Each call returns a new ReportMedicalEmergencyRequest.
            return new ReportMedicalEmergencyRequest(aircraft);
        }
    }
}
