/*
 * Lets the pilot request a different arrival runway, at priority 11. RegenerateAction builds one
 * callsign-prefixed phrase and an evaluator of sixteen Exact keywords. Several of these keywords,
 * such as "request runway" and "different runway", also appear in the departure-runway action.
 * ReturnRequest produces a RunwayChangeRequest for the aircraft.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    public class RequestArrivalRunwayChangeAction : PlayerAction
    {
        public RequestArrivalRunwayChangeAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Arrival Runway Change"; 
            // Priority 11 sits one above the departure-runway action's 10.
            priority = 11;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Rebuilt on each regeneration with the current text and spoken callsign.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request arrival runway change.", aircraft.AircraftData.CallsignSpoken + ", request arrival runway change.")
            };
           
            var evaluator = new ParseEvaluator();
            // The keywords combine "request"/"requests", the optional words "arrival" and
            // "different", and "change"/"new" variants. Each combination is a separate Exact
            // entry.
            evaluator.keywords.Add(new ParseKeyword("arrival runway", KeywordParseRule.Exact)); 
            evaluator.keywords.Add(new ParseKeyword("arrival runway change", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("request runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("requests runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("request runway change", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("requests runway change", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("request arrival runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("requests arrival runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("request different runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("requests different runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("request different arrival runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("requests different arrival runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("request arrival runway change", KeywordParseRule.Exact));  
            // The generic "different runway" and "new runway" entries carry no arrival or
            // departure word.
            evaluator.keywords.Add(new ParseKeyword("different runway", KeywordParseRule.Exact)); 
            evaluator.keywords.Add(new ParseKeyword("new runway", KeywordParseRule.Exact)); 
            evaluator.keywords.Add(new ParseKeyword("new arrival runway", KeywordParseRule.Exact));  

            parseEntry.parseEvaluators.Add(evaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns a new RunwayChangeRequest per call.
            return new RunwayChangeRequest(aircraft);
        }
    }
}
