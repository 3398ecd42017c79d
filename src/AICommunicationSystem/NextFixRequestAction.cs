/*
 * Builds the request that asks the controller to verify the name of the aircraft's next fix. Its
 * one transmission never changes. The keyword evaluator holds many wordings of the question, from
 * "what is my next fix" to "fix on my flight plan", and ties them all to the same next-fix
 * request.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{

    public class NextFixRequestAction : PlayerAction
    {
        public NextFixRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Verify Next Fix";
            // Priority 10 is twice the base default of 5 and the same as the heading-to-fix
            // action.
            priority = 10;
            RegenerateAction();
        }


        public override void RegenerateAction()
        {
            // A fresh Transmission replaces the one from the field initialiser or an earlier call,
            // so no old phrases carry over.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
        {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, please verify name of my next fix.",
                    $"{aircraft.AircraftData.CallsignSpoken}, please verify name of my next fix.")
        };

            // All entries use plain Exact, since the question carries no number or runway to pick
            // out. "vector update" is also routed to this request.
            ParseEvaluator evaluator = new ParseEvaluator();
            evaluator.keywords.Add(new ParseKeyword("name of my", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("where should I be going", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("what is my next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("fix in my flight plan", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("fix on my flight plan", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("fix should I be going", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("fix should I be headed", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("confirm my next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("confirm the name of my next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request the name of my next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request the next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("verify name of my next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("verify next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("vector update", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("can we get the name of our next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("can we get the name of my next fix", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("what is the name of my next fix", KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(evaluator);
        }

        /// <summary>
        /// The action holds no fix data of its own; the returned request receives only the
        /// aircraft.
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            return new NextFixRequest(aircraft);
        }

    }

}
