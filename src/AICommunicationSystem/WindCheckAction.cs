/*
 * Builds a fixed "wind check" call for one aircraft and returns a wind check request. Nothing in
 * it depends on aircraft state other than the callsign.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{

    public class WindCheckAction : PlayerAction
    {
        public WindCheckAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Wind Check";
            // Priority 19 is one below the radio check action's 20.
            priority = 19;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }


        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
        {
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, wind check.", $"{aircraft.AircraftData.CallsignSpoken}, wind check.")
        };

            ParseEvaluator evaluator = new ParseEvaluator();
            evaluator.keywords.Add(new ParseKeyword("wind check", KeywordParseRule.Exact));
            // Run-together spellings "wincheck" and "windcheck" are listed beside "wind check".
            evaluator.keywords.Add(new ParseKeyword("wincheck", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("windcheck", KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(evaluator);

        }

        public override AtcRequestBase ReturnRequest()
        {
            return new WindCheckRequest(aircraft);
        }

    }
}
