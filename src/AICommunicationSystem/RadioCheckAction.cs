using System.Collections.Generic;
namespace AICommunicationSystem
{
    /// <summary>
    /// Represents an action for performing a radio check.
    /// </summary>
    public class RadioCheckAction : PlayerAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RadioCheckAction"/> class.
        /// </summary>
        /// <param name="aircraft">The aircraft performing the action.</param>
        /// <param name="commonData">The common data for the action.</param>
        public RadioCheckAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Radio Check";
            priority = 20;
            // When this flag is set, the action can pass once any of its evaluators finds a
            // keyword.
            passIfAnyEvaluatorsFound = true;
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
                    $"{aircraft.AircraftData.CallsignText}, radio check.",
                    $"{aircraft.AircraftData.CallsignSpoken}, radio check.")
            };

            // The near-miss spellings, such as "radio chick", "mike check" and "radioshack", let
            // common recogniser mishearings of "radio check" still match.
            ParseEvaluator evaluator = new ParseEvaluator();
            evaluator.keywords.Add(new ParseKeyword("radio check", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("radio chick", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("mic check", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("mike check", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("radio shack", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("radioshack", KeywordParseRule.Exact));


            parseEntry.parseEvaluators.Add(evaluator);

        }

        /// <summary>
        /// Returns the radio check request.
        /// </summary>
        /// <returns>The radio check request.</returns>
        public override AtcRequestBase ReturnRequest()
        {
            return new RadioCheckRequest(aircraft);
        }

    }

}
