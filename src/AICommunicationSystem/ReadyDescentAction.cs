/*
 * Lets the pilot call ready for descent. It sets no priority or visibility of its own, so both
 * keep whatever the base action provides. RegenerateAction builds one callsign-prefixed "ready for
 * descent." phrase and an evaluator of nine Exact keywords. ReturnRequest yields a
 * ReadyDescentRequest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Array = System.Array;

namespace AICommunicationSystem
{
    public class ReadyDescentAction : PlayerAction
    {
        public ReadyDescentAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Call Ready for Descent"; 
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The transmission is replaced on each regeneration so the callsign matches the
            // aircraft's current data.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", ready for descent.", aircraft.AircraftData.CallsignSpoken + ", ready for descent.")
            };
          
            var newEvaluator = new ParseEvaluator();
            // The keywords run from full phrases down to the single words "ready", "descent",
            // "descend" and "tod", plus the digit form "ready 4 descent" as written.
            newEvaluator.keywords.Add(new ParseKeyword("ready for descent", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("ready 4 descent", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("ready", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("descent", KeywordParseRule.Exact));
            newEvaluator.keywords.Add(new ParseKeyword("descend", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("tod", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("top of descent", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("requesting descent", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("requesting descend", KeywordParseRule.Exact)); 
            parseEntry.parseEvaluators.Add(newEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Creates a new ReadyDescentRequest per call.
            return new ReadyDescentRequest(aircraft);
        }
    }
}
