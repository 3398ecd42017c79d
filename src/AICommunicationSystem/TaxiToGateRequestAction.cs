using System.Collections.Generic;

namespace AICommunicationSystem
{
    /// <summary>
    /// Represents an action to request taxi to a specific gate.
    /// </summary>
    public class TaxiToGateRequestAction : PlayerAction
    {
        private string actionTarget;

        /// <summary>
        /// Initializes a new instance of the <see cref="TaxiToGateRequestAction"/> class.
        /// </summary>
        /// <param name="aircraft">The aircraft performing the action.</param>
        /// <param name="controllerAI">The AI controller.</param>
        /// <param name="commonData">The common data.</param>
        public TaxiToGateRequestAction(Aircraft aircraft, ControllerAI controllerAI, CommonData commonData) : base(aircraft, commonData)
        {
            // Priority 2 sits between the assigned-gate taxi request at 1 and the runway taxi
            // request at 6.
            priority = 2;
            actionTarget = "Gate";

            if (aircraft.AircraftData.IsCargo)
            {
                actionTarget = "Cargo Ramp";
            }


            // As in the assigned-gate action, GA overrides cargo because it is checked second.
            if (aircraft.AircraftPerformanceData.isGA)
            {
                actionTarget = "Ramp";
            }

            actionName = $"Request Taxi to {actionTarget}";

            RegenerateAction();
        }

        /// <summary>
        /// Regenerates the action by updating the transmission and parse evaluator.
        /// </summary>
        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, request taxi to the {actionTarget.ToLower()}.",
                    $"{aircraft.AircraftData.CallsignSpoken}, request taxi to the {actionTarget.ToLower()}.")
            };

            ParseEvaluator evaluator = new ParseEvaluator();
            evaluator.keywords.Add(new ParseKeyword("request taxi", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("taxi", KeywordParseRule.Exact));
            // "tax" catches a truncated recognition of "taxi".
            evaluator.keywords.Add(new ParseKeyword("tax", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request parking", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("parking", KeywordParseRule.Exact));
            // The runway-vacated phrases map to this taxi-to-gate request, so an arrival report
            // also triggers it.
            evaluator.keywords.Add(new ParseKeyword("clear of the active", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("clear of active", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("clear of runway", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("clear of", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("runway vacated", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("vacated", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("vacate", KeywordParseRule.Exact));
            // The target alone, such as "gate" or "cargo ramp", counts as a match.
            evaluator.keywords.Add(new ParseKeyword($"{actionTarget.ToLower()}", KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(evaluator);
        }

        /// <summary>
        /// Returns the taxi to gate request.
        /// </summary>
        /// <returns>The taxi to gate request.</returns>
        public override AtcRequestBase ReturnRequest()
        {
            // This returns the same TaxiRequest type as TaxiToRunwayRequestAction.
            return new TaxiRequest(aircraft);
        }

    }
}
