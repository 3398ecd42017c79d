/*
 * A hidden small-talk action (showAction is false) in which the pilot asks how things are going.
 * RegenerateAction builds one callsign-prefixed "how's it going?" phrase and an evaluator of
 * eleven Exact greeting keywords. ReturnRequest produces a HowYouDoingRequest for the aircraft.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Array = System.Array;

namespace AICommunicationSystem
{
    public class HowYouDoingAction : PlayerAction
    {
        public HowYouDoingAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "How are you?";	
            // Hidden from the action list; per its keywords, it is meant to be reached by typed or
            // spoken wording.
            showAction = false;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The transmission is recreated on each regeneration, so the callsign forms always
            // match the aircraft's current data.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", how's it going?", aircraft.AircraftData.CallsignSpoken + ", how's it going?")
            };
           
            var newEvaluator = new ParseEvaluator();
            // The keywords list both apostrophe and no-apostrophe spellings, such as "how's it
            // going" and "hows it going", since each is a separate Exact entry.
            newEvaluator.keywords.Add(new ParseKeyword("how are you", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("how's it going", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("hows it going", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("how's is it going", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("hows is it going", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("what's up", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("whats up", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("how you doing", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("how's your day", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("hows your day", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("how have you been", KeywordParseRule.Exact)); 
            

            // Appends the evaluator to the action's parse entry after all keywords are in place.
            parseEntry.parseEvaluators.Add(newEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Creates a new HowYouDoingRequest on every call.
            return new HowYouDoingRequest(aircraft);
        }
    }
}
