/*
 * A hidden action (showAction is false) recognized by distress-call keywords. Its transmission is
 * the single one-argument phrase "Invalid", and ReturnRequest yields a ReportMaydayRequest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Array = System.Array;

namespace AICommunicationSystem
{
    public class ReportMaydayAction : PlayerAction
    {
        public ReportMaydayAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Mayday";	
            showAction = false;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // No callsign is used; the only phrase comes from the one-argument constructor.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase("Invalid")
            };
          
            var newEvaluator = new ParseEvaluator();
            // Joined and spaced spellings, "mayday"/"may day" and "panpan"/"pan pan", are separate
            // Exact entries that all lead to the same request.
            newEvaluator.keywords.Add(new ParseKeyword("mayday", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("may day", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("panpan", KeywordParseRule.Exact));  
            newEvaluator.keywords.Add(new ParseKeyword("pan pan", KeywordParseRule.Exact));  

            parseEntry.parseEvaluators.Add(newEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Each call returns a new ReportMaydayRequest.
            return new ReportMaydayRequest(aircraft);
        }
    }
}
