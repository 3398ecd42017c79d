using System.Collections.Generic;

namespace AICommunicationSystem
{

    /// <summary>
    /// Represents an action to request taxi to the runway.
    /// </summary>
    public class TaxiToRunwayRequestAction : PlayerAction
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="TaxiToRunwayRequestAction"/> class.
        /// </summary>
        /// <param name="aircraft">The aircraft performing the action.</param>
        /// <param name="controllerAI">The AI controller.</param>
        /// <param name="commonData">The common data.</param>
        public TaxiToRunwayRequestAction(Aircraft aircraft, ControllerAI controllerAI, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Taxi to Runway";
            passIfAnyEvaluatorsFound = true;
            // Priority 6 is higher than the gate taxi actions at 1 and 2, which share the "taxi"
            // keywords.
            priority = 6;

            RegenerateAction();
        }

        /// <summary>
        /// Regenerates the action.
        /// </summary>
        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
        {
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, request taxi to the active.", $"{aircraft.AircraftData.CallsignSpoken}, request taxi to the active."),
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, ready to taxi to the active.", $"{aircraft.AircraftData.CallsignSpoken}, ready to taxi to the active."),
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, taxi for departure.", $"{aircraft.AircraftData.CallsignSpoken}, taxi for departure."),
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, request taxi.", $"{aircraft.AircraftData.CallsignSpoken}, request taxi.")
        };

            ParseEvaluator evaluator = new ParseEvaluator();
            evaluator.keywords.Add(new ParseKeyword("request taxi", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("ready to taxi", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("taxi for departure", KeywordParseRule.Exact));
            // "taxi" and "tax" also appear in TaxiToGateRequestAction.
            evaluator.keywords.Add(new ParseKeyword("taxi", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("tax", KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(evaluator);
        }

        /// <summary>
        /// Returns the request for this action.
        /// </summary>
        /// <returns>The request for this action.</returns>
        public override AtcRequestBase ReturnRequest()
        {
            return new TaxiRequest(aircraft);
        }

    }

}
