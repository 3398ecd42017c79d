/*
 * A hidden action (showAction is false) that reports a hijacking. Its transmission holds only the
 * one-argument phrase "Invalid", and its evaluator has five Exact keywords. ReturnRequest yields a
 * ReportHijackRequest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Array = System.Array;

namespace AICommunicationSystem
{
    public class ReportHijackAction : PlayerAction
    {
        public ReportHijackAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Hijack Action";	
            showAction = false;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The transmission holds a single phrase built with the one-argument TextSpeakPhrase
            // constructor; no callsign is included.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase("Invalid")
            };
          
            var newEvaluator = new ParseEvaluator();
            // Both the "report ..." phrases and the bare words "terrorist", "terrorists" and
            // "hijacking" are listed as Exact keywords.
            newEvaluator.keywords.Add(new ParseKeyword("report hijacking", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("report terrorist", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("terrorist", KeywordParseRule.Exact));  
            newEvaluator.keywords.Add(new ParseKeyword("terrorists", KeywordParseRule.Exact));  
            newEvaluator.keywords.Add(new ParseKeyword("hijacking", KeywordParseRule.Exact));  

            parseEntry.parseEvaluators.Add(newEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns a new ReportHijackRequest for the aircraft per call.
            return new ReportHijackRequest(aircraft);
        }
    }
}
