/*
 * Lets the pilot request a different departure runway, at priority 10 and shown in the action
 * list. Besides sixteen fixed Exact keywords, RegenerateAction adds two RunwayExact keywords per
 * runway of the controller's airport, but only when the controller is not a center and has an
 * airport. The controller is stored before the first regeneration because those runway keywords
 * depend on it. ReturnRequest yields a DifferentDepartureRunwayRequest.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    public class RequestDepartureRunwayChangeAction : PlayerAction
    {
        /// <summary>
        /// The controller whose airport supplies the runway identifiers; it is read during every
        /// regeneration.
        /// </summary>
        private ControllerAI atcAI;

        public RequestDepartureRunwayChangeAction(Aircraft aircraft, CommonData commonData, ControllerAI atcAI) : base(aircraft, commonData)
        {
            // Must be assigned before RegenerateAction runs, since that method dereferences atcAI;
            // a null controller would throw there.
            this.atcAI = atcAI;
            actionName = "Request Departure Runway Change"; 
            priority = 10;
            // Set to true explicitly, unlike the hidden report actions that set false.
            showAction = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The transmission is recreated each time, with the current text and spoken callsign.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request departure runway change.", aircraft.AircraftData.CallsignSpoken + ", request departure runway change.")
            };
          
            var evaluator = new ParseEvaluator();
            // These fixed keywords mirror the arrival-runway set, with "departure" in place of
            // "arrival".
            evaluator.keywords.Add(new ParseKeyword("departure runway", KeywordParseRule.Exact)); 
            evaluator.keywords.Add(new ParseKeyword("departure runway change", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("request runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("requests runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("request runway change", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("requests runway change", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("request departure runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("requests departure runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("request different runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("requests different runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("request different departure runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("requests different departure runway", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("request departure runway change", KeywordParseRule.Exact));  
            evaluator.keywords.Add(new ParseKeyword("different runway", KeywordParseRule.Exact)); 
            evaluator.keywords.Add(new ParseKeyword("new runway", KeywordParseRule.Exact)); 
            evaluator.keywords.Add(new ParseKeyword("new departure runway", KeywordParseRule.Exact));  
            
            // Center controllers get no runway-specific keywords; the evaluator keeps only the
            // fixed phrases.
            if (!atcAI.IsCenter)
            {
                // An airport-level controller with no airport assigned also skips the runway
                // keywords.
                if (atcAI.Airport != null)
                {
                    foreach (var runway in atcAI.Airport.runways)
                    {
                        var identifier = runway.runwayIdentifier;
                        // For each runway identifier, for example "27L", the keywords "request
                        // 27L" and "request runway 27L" are added under the RunwayExact rule.
                        evaluator.keywords.Add(new ParseKeyword("request " + identifier, KeywordParseRule.RunwayExact)); 
                        evaluator.keywords.Add(new ParseKeyword("request runway " + identifier, KeywordParseRule.RunwayExact));  
                    }
                }
            }


            // The evaluator is added only after both the fixed and the runway-specific keywords
            // are in place.
            parseEntry.parseEvaluators.Add(evaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Each call returns a new DifferentDepartureRunwayRequest for the aircraft.
            return new DifferentDepartureRunwayRequest(aircraft);
        }
    }
}
