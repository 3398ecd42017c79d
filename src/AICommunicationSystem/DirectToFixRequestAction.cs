/*
 * Lets the player request a direct routing to a fix, at priority 14. RegenerateAction builds one
 * callsign-prefixed transmission and an evaluator whose four Exact keywords all contain "direct".
 * ReturnRequest yields a DirectToFixRequest for the aircraft.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    public class DirectToFixRequestAction : PlayerAction
    {
        public DirectToFixRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Direct to Fix";
            priority = 14;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Rebuilt on every regeneration so the callsign text and spoken forms stay current.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request direct to fix.", aircraft.AircraftData.CallsignSpoken + ", request direct to fix.")
            };
           
            var newEvaluator = new ParseEvaluator();
            // The bare word "direct" is included alongside the longer "direct to", "direct 2" and
            // "request direct" forms.
            newEvaluator.keywords.Add(new ParseKeyword("direct", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("direct to", KeywordParseRule.Exact));  
            newEvaluator.keywords.Add(new ParseKeyword("direct 2", KeywordParseRule.Exact));  
            newEvaluator.keywords.Add(new ParseKeyword("request direct", KeywordParseRule.Exact));  

            parseEntry.parseEvaluators.Add(newEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Creates a new DirectToFixRequest per call.
            return new DirectToFixRequest(aircraft);
        }
    }
}
