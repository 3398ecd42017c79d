/*
 * A hidden action (showAction is false) through which the pilot reports being stuck and unable to
 * move. RegenerateAction builds one callsign-prefixed phrase and an evaluator of six Exact
 * keywords. ReturnRequest produces a ReportStuckPositionRequest for the aircraft.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Array = System.Array;

namespace AICommunicationSystem
{
    public class PositionStuckAction : PlayerAction
    {
        public PositionStuckAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Stuck Position";
            showAction = false;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Recreated on each regeneration with both the text and spoken callsign.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", report stuck in position.", aircraft.AircraftData.CallsignSpoken + ", report stuck in position.")
            };
          
            var newEvaluator = new ParseEvaluator();
            // The keywords include "we're stuck" and "were stuck" as separate entries, plus the
            // longer "cannot move" and "can't move" forms.
            newEvaluator.keywords.Add(new ParseKeyword("stuck in position", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("stuck and cannot move", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("stuck and can't move", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("stuck in the grass", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("we're stuck", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("were stuck", KeywordParseRule.Exact));  

            // The evaluator is added to the parse entry only after all six keywords are set.
            parseEntry.parseEvaluators.Add(newEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns a new ReportStuckPositionRequest bound to the aircraft.
            return new ReportStuckPositionRequest(aircraft);
        }
    }
}
