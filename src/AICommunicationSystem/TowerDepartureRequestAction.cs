/*
 * Player action for a departure request: RegenerateAction builds three or, at random, four
 * callsign phrases, each ending with the assigned runway when there is one, plus one evaluator
 * whose keywords include the runway in text and spoken form. ReturnRequest yields a
 * TowerDepartureRequest.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem
{
    [Serializable]
    public class TowerDepartureRequestAction : PlayerAction
    {
        public TowerDepartureRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Departure";
            passIfAnyEvaluatorsFound = true;
            // Each call, including this one, rerolls the optional fourth phrase.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            string runway = aircraft.AircraftStateFlags.assignedRunway;
            // With no runway assigned, a bare period ends the phrases and runwayParse keeps its
            // parameterless values.
            TextSpeakPhrase runwayPhrase = new(".");
            TextSpeakPhrase runwayParse = new();
            if (aircraft.AircraftStateFlags.HasAssignedRunway)
            {
                Phraseology region = aircraft.AircraftData.Region;
                runwayPhrase = ScriptCommon.ReturnTextSpeakRunway(runway, region);
                // runwayParse keeps the bare runway for keywords before runwayPhrase is wrapped as
                // comma, runway, number and period for the transmissions.
                runwayParse = new(runwayPhrase.text, runwayPhrase.speak);
                runwayPhrase = new(", runway " + runwayPhrase.text + ".", ", runway " + runwayPhrase.speak + ".");
            }
            transmission = new()
            {
                textSpeakPhrases = new()
            {
                new (aircraft.AircraftData.CallsignText + ", holding short" + runwayPhrase.text,
                    aircraft.AircraftData.CallsignSpoken + ", holding short" + runwayPhrase.speak),
                new (aircraft.AircraftData.CallsignText + ", ready to go" + runwayPhrase.text,
                    aircraft.AircraftData.CallsignSpoken + ", ready to go" + runwayPhrase.speak),
                new (aircraft.AircraftData.CallsignText + ", ready for departure" + runwayPhrase.text,
                    aircraft.AircraftData.CallsignSpoken + ", ready for departure" + runwayPhrase.speak)
            }
            };
            // Random.Range(0, 5) returns 0 to 4, so the extra phrase appears with one chance in
            // five.
            if(UnityEngine.Random.Range(0, 5) == 0)
            {
                transmission.textSpeakPhrases.Add(new(aircraft.AircraftData.CallsignText + ", ready to aviate"
                    + runwayPhrase.text, aircraft.AircraftData.CallsignSpoken + ", ready to aviate" + runwayPhrase.speak));
            }
            ParseEvaluator eval = new();
            eval.keywords.Add(new("departure", KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("ready to go", KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("ready for departure", KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("ready to aviate", KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("request departure", KeywordParseRule.Exact, ""));
            // Holding-short keywords come with and without the word runway, each in text and
            // spoken runway form, giving four variants.
            eval.keywords.Add(new("holding short runway " + runwayParse.text, KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("holding short runway " + runwayParse.speak, KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("holding short " + runwayParse.text, KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("holding short " + runwayParse.speak, KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("takeoff", KeywordParseRule.Exact, ""));
            // Appends, so repeated RegenerateAction calls stack evaluators.
            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new TowerDepartureRequest(aircraft);
        }
    }
}
