/*
 * A hidden player action (showAction is false) that lets the player report bird activity near the
 * aircraft. The constructor sets the label and visibility, then calls RegenerateAction.
 * RegenerateAction builds the callsign-prefixed transmission and the keyword evaluator that
 * recognizes the call. Once the action is chosen, ReturnRequest produces a
 * ReportBirdActivityRequest for the same aircraft.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Array = System.Array;

namespace AICommunicationSystem
{
    public class BirdReportAction : PlayerAction
    {
        public BirdReportAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Bird Activity";	
            showAction = false;
            // Runs after the name and visibility are set, so the phrase and keywords are built
            // from the aircraft's callsign at construction time.
            RegenerateAction();
        }

        /// <summary>
        /// Replaces the transmission with a new one each call, so the text and spoken callsign
        /// forms follow the aircraft's current data; the new evaluator is appended to
        /// parseEntry.parseEvaluators.
        /// </summary>
        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", report bird activity in vicinity.", aircraft.AircraftData.CallsignSpoken + ", report bird activity in vicinity.")
            };
            var newEvaluator = new ParseEvaluator();
            // All thirteen keywords use the Exact rule within one evaluator, covering
            // "report"/"activity" wording, "birds" and "geese" with in, on or around, and "we
            // have"/"there are" sentence forms.
            newEvaluator.keywords.Add(new ParseKeyword("report bird", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("report birds", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("bird activity", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("geese in", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("geese on", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("geese around", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("birds in", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("birds on", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("birds around", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("we have birds", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("we see birds", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("there's birds", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("there are birds", KeywordParseRule.Exact)); 

            parseEntry.parseEvaluators.Add(newEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Every call creates a new request bound to this action's aircraft.
            return new ReportBirdActivityRequest(aircraft);
        }
    }
}
