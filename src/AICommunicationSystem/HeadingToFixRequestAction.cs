using System.Collections.Generic;

namespace AICommunicationSystem
{
    /// <summary>
    /// Represents an action for requesting a heading to the next fix.
    /// </summary>
    public class HeadingToFixRequestAction : PlayerAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HeadingToFixRequestAction"/> class.
        /// </summary>
        /// <param name="aircraft">The aircraft associated with the action.</param>
        /// <param name="commonData">The common data associated with the action.</param>
        public HeadingToFixRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Heading Next Fix";
            priority = 10;
            // RegenerateAction runs last so that the action name and priority are already set when
            // the phrases and keywords are built.
            RegenerateAction();
        }

        /// <summary>
        /// Regenerates the action by updating the transmission and parse evaluator.
        /// </summary>
        public override void RegenerateAction()
        {
            // The transmission is replaced outright rather than appended to, so calling this again
            // swaps out the old phrases instead of piling them up.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, can you give me a heading to my next fix?",
                    $"{aircraft.AircraftData.CallsignSpoken}, can you give me a heading to my next fix?")
            };

            // Every listed form is an Exact keyword. The "2" variants catch speech recognition
            // writing "to" as a digit, so "heading 2 my next fix" matches the same call as
            // "heading to my next fix".
            ParseEvaluator evaluator = new ParseEvaluator();
            evaluator.keywords.Add(new ParseKeyword("heading 2 my next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("heading to my next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("heading 2 next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("heading to next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("heading for my next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("heading 2 fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("heading to fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("heading for fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("heading for my fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("heading for my next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("vector to fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("vector 2 fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("vector for fix", KeywordParseRule.Exact));

            // The evaluator is appended to parseEntry and never replaced, so each regeneration
            // adds another evaluator beside the ones already there.
            parseEntry.parseEvaluators.Add(evaluator);
        }

        /// <summary>
        /// Returns the heading to fix request.
        /// </summary>
        /// <returns>The heading to fix request.</returns>
        public override AtcRequestBase ReturnRequest()
        {
            return new HeadingToFixRequest(aircraft);
        }
    }
}
