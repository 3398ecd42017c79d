/*
 * Builds the request to taxi to the aircraft's assigned parking. The constructor picks a target
 * word from the aircraft's cargo and general-aviation flags, and that word names the action. The
 * word is lowercased into three transmissions (company, allocated, assigned) and into many keyword
 * variants, with and without "the". The finished action returns an assigned-gate taxi request for
 * the controller side.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    /// <summary>
    /// Represents an action for requesting a taxi to the assigned gate.
    /// </summary>
    public class TaxiToAssignedGateRequestAction : PlayerAction
    {
        /// <summary>
        /// The target word, set once in the constructor and reused by every RegenerateAction call:
        /// "Gate", "Cargo Ramp" or "Ramp".
        /// </summary>
        private string actionTarget;

        /// <summary>
        /// Initializes a new instance of the <see cref="TaxiToAssignedGateRequestAction"/> class.
        /// </summary>
        /// <param name="aircraft">The aircraft performing the action.</param>
        /// <param name="controllerAI">The AI controller.</param>
        /// <param name="commonData">The common data.</param>
        public TaxiToAssignedGateRequestAction(Aircraft aircraft, ControllerAI controllerAI, CommonData commonData) : base(aircraft, commonData)
        {
            // Priority 1 is below the base default of 5 and below the plain taxi-to-gate action's
            // 2.
            priority = 1;
            passIfAnyEvaluatorsFound = true;
            // Must be assigned before RegenerateAction below, which calls ToLower on it; a null
            // value would throw there.
            actionTarget = "Gate";

            if (aircraft.AircraftData.IsCargo)
            {
                actionTarget = "Cargo Ramp";
            }

            // Checked after the cargo flag, so an aircraft that is both cargo and general aviation
            // ends up with "Ramp".
            if (aircraft.AircraftPerformanceData.isGA)
            {
                actionTarget = "Ramp";
            }

            // A cargo aircraft that is not general aviation gives "Request Taxi to Assigned Cargo
            // Ramp".
            actionName = $"Request Taxi to Assigned {actionTarget}";

            RegenerateAction();
        }

        /// <summary>
        /// Regenerates the action by updating the transmission and parse evaluator.
        /// </summary>
        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // Lowercasing turns "Cargo Ramp" into "cargo ramp", so the phrases read "request taxi
            // to company cargo ramp" and so on.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, request taxi to company {actionTarget.ToLower()}.", $"{aircraft.AircraftData.CallsignSpoken}, request taxi to company {actionTarget.ToLower()}."),
                new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, request taxi to allocated {actionTarget.ToLower()}.", $"{aircraft.AircraftData.CallsignSpoken}, request taxi to allocated {actionTarget.ToLower()}."),
                new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, request taxi to assigned {actionTarget.ToLower()}.", $"{aircraft.AircraftData.CallsignSpoken}, request taxi to assigned {actionTarget.ToLower()}.")
            };

            ParseEvaluator evaluator = new ParseEvaluator();
            // Bare prefixes without a target word are keywords too, so a request that names no
            // parking type is also listed.
            evaluator.keywords.Add(new ParseKeyword("request taxi to company", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to allocated", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to assigned", KeywordParseRule.Exact));

            // The target-specific phrasings come next, then fixed "parking" and "ramp" endings.
            // For general aviation the target is already "ramp", so those entries repeat the fixed
            // ones.
            evaluator.keywords.Add(new ParseKeyword($"request taxi to company {actionTarget.ToLower()}", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword($"request taxi to assigned {actionTarget.ToLower()}", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword($"request taxi to allocated {actionTarget.ToLower()}", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to allocated parking", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to assigned parking", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to company parking", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to allocated ramp", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to assigned ramp", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to company ramp", KeywordParseRule.Exact));

            // The same set is repeated with "the" inserted after "to".
            evaluator.keywords.Add(new ParseKeyword("request taxi to the company", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to the allocated", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to the assigned", KeywordParseRule.Exact));

            evaluator.keywords.Add(new ParseKeyword($"request taxi to the company {actionTarget.ToLower()}", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword($"request taxi to the assigned {actionTarget.ToLower()}", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword($"request taxi to the allocated {actionTarget.ToLower()}", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to the allocated parking", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to the assigned parking", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to the company parking", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to the allocated ramp", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to the assigned ramp", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request taxi to the company ramp", KeywordParseRule.Exact));

            // Single words end the list, so "company", "assigned", "assign" or "allocated" on
            // their own are also keywords.
            evaluator.keywords.Add(new ParseKeyword("company", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("assigned", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("assign", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("allocated", KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(evaluator);
        }

        /// <summary>
        /// Returns the taxi to assigned gate request.
        /// </summary>
        /// <returns>The taxi to assigned gate request.</returns>
        public override AtcRequestBase ReturnRequest()
        {
            // The returned request receives only the aircraft; the target word affects wording
            // alone.
            return new TaxiToAssignedGateRequest(aircraft);
        }

    }
}
