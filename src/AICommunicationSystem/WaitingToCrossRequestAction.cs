using System.Collections.Generic;

namespace AICommunicationSystem
{
    /// <summary>
    /// Represents an action to request when waiting to cross a runway.
    /// </summary>
    public class WaitingToCrossRequestAction : PlayerAction
    {
        private TextSpeakPhrase tsRunway;

        /// <summary>
        /// Initializes a new instance of the <see cref="WaitingToCrossRequestAction"/> class.
        /// </summary>
        /// <param name="aircraft">The aircraft performing the action.</param>
        /// <param name="controllerAI">The AI controller.</param>
        /// <param name="commonData">The common data.</param>
        public WaitingToCrossRequestAction(Aircraft aircraft, ControllerAI controllerAI, CommonData commonData) : base(aircraft, commonData)
        {
            // runwayHoldShorts must hold at least one entry, or indexing [0] throws. Only the
            // first hold short is used.
            RunwayHoldShort rhs = aircraft.TaxiReadback.runwayHoldShorts[0];
            string runway = rhs.RunwayIdentifier;
            // The runway wording follows the controller's region, while other actions use the
            // aircraft's region.
            this.tsRunway = ScriptCommon.ReturnTextSpeakRunway(runway, controllerAI.Region);

            // The action name uses the text form of the runway.
            actionName = "Waiting to Cross Runway " + this.tsRunway.text;
            passIfAnyEvaluatorsFound = true;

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
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, waiting to cross {this.tsRunway.text}.", $"{aircraft.AircraftData.CallsignSpoken}, waiting to cross {this.tsRunway.speak}."),
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, holding short {this.tsRunway.text}.", $"{aircraft.AircraftData.CallsignSpoken}, holding short {this.tsRunway.speak}.")
        };

            ParseEvaluator evaluator = new ParseEvaluator();
            // RunwayExact is used for every keyword here. Both the text and spoken runway forms
            // are listed so that either recognition output can match.
            evaluator.keywords.Add(new ParseKeyword("waiting to cross", KeywordParseRule.RunwayExact));
            evaluator.keywords.Add(new ParseKeyword($"holding short runway {this.tsRunway.text}", KeywordParseRule.RunwayExact));
            evaluator.keywords.Add(new ParseKeyword($"holding short runway {this.tsRunway.speak}", KeywordParseRule.RunwayExact));
            evaluator.keywords.Add(new ParseKeyword($"holding short {this.tsRunway.text}", KeywordParseRule.RunwayExact));
            evaluator.keywords.Add(new ParseKeyword($"holding short {this.tsRunway.speak}", KeywordParseRule.RunwayExact));

            parseEntry.parseEvaluators.Add(evaluator);
        }

        /// <summary>
        /// Returns the request associated with this action.
        /// </summary>
        /// <returns>The request associated with this action.</returns>
        public override AtcRequestBase ReturnRequest()
        {
            return new WaitingToCrossRequest(aircraft);
        }
    }
}
