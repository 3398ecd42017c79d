/*
 * Lets the player request an altitude change, with wording that depends on the flight phase.
 * Before the aircraft has reached cruise, the call asks for a new cruise altitude; after that, it
 * asks for an altitude change. RegenerateAction builds that phrase and a broad keyword evaluator.
 * ReturnRequest turns the chosen action into an AltitudeChangeRequest. Priority 13 is set before
 * the first regeneration.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    public class ChangeAltitudeRequestAction : PlayerAction
    {
        public ChangeAltitudeRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Altitude Change"; 
            // Priority 13 is stored on the base action; the neighbouring request actions use 10,
            // 11 and 14.
            priority = 13;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Reads hasReachedCruise at regeneration time; for example, while still climbing
            // (false) the transmission reads "CALLSIGN, request new cruise altitude." and after
            // cruise it reads "CALLSIGN, request altitude change.".
            TextSpeakPhrase textSpeakPhrase = aircraft.AircraftStateFlags.hasReachedCruise
                ? new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request altitude change.", aircraft.AircraftData.CallsignSpoken + ", request altitude change.")
                : new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request new cruise altitude.", aircraft.AircraftData.CallsignSpoken + ", request new cruise altitude.");
            
            // The transmission holds exactly one phrase, the one chosen above.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                textSpeakPhrase
            };
            ParseEvaluator newEvaluator = new ParseEvaluator();
            // Keywords range from full sentences such as "requesting new cruise altitude" to
            // single words like "climb" and "altitude", all under the Exact rule; digit forms such
            // as "descend 2" are listed as written.
            newEvaluator.keywords.Add(new ParseKeyword("climb", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("descend 2", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("descent 2", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("descent to", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("descend 2", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("request altitude", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("request new altitude", KeywordParseRule.Exact));
            newEvaluator.keywords.Add(new ParseKeyword("request cruise altitude", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("request new cruise altitude", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("requesting altitude", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("requesting new altitude", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("requesting cruise altitude", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("requesting new cruise altitude", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("flight level", KeywordParseRule.Exact)); 
            newEvaluator.keywords.Add(new ParseKeyword("altitude", KeywordParseRule.Exact)); 
            parseEntry.parseEvaluators.Add(newEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns a new AltitudeChangeRequest for this aircraft on each call.
            return new AltitudeChangeRequest(aircraft);
        }
    }
}
