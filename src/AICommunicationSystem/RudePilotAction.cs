/*
 * A hidden action (showAction is false) recognized by insulting phrases. Its transmission is the
 * single one-argument phrase "Invalid", and its evaluator holds eight Exact keywords, some written
 * with masked characters. ReturnRequest yields a RudePilotRequest for the aircraft.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Array = System.Array;

namespace AICommunicationSystem
{
    public class RudePilotAction : PlayerAction
    {
        public RudePilotAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Rude Pilot";	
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
            // The masked entries are matched exactly as written, with their asterisks, alongside
            // plain phrases such as "screw you" and "you suck".
            newEvaluator.keywords.Add(new ParseKeyword("****you", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("get****", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("get******", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("screw you", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("I hate you", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("you suck", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("suck****", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("suck a****", KeywordParseRule.Exact));  

            // The evaluator is appended once all eight keywords are added.
            parseEntry.parseEvaluators.Add(newEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns a new RudePilotRequest per call.
            return new RudePilotRequest(aircraft);
        }
    }
}
