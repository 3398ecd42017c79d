/*
 * Builds the go-around call for one aircraft: two phrasings with its callsign, exact keywords that
 * recognise the spoken request, and a tower go-around request for the controller logic.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    /// <summary>
    /// Represents an action to declare a go around.
    /// </summary>
    public class GoAroundRequestAction : PlayerAction
    {
        public GoAroundRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Declare Go Around";
            // Called last, so the aircraft stored by the base constructor is already available for
            // the callsign text.
            RegenerateAction();
        }


        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
        {
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, going around.", $"{aircraft.AircraftData.CallsignSpoken}, going around."),
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, on the go.", $"{aircraft.AircraftData.CallsignSpoken}, on the go.")
        };

            ParseEvaluator evaluator = new ParseEvaluator();
            evaluator.keywords.Add(new ParseKeyword("go around", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("going around", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("the go", KeywordParseRule.Exact));
            // Digit forms such as this one sit next to the word forms, and "missed approach" below
            // maps to the same go-around request.
            evaluator.keywords.Add(new ParseKeyword("1 the go", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("missed approach", KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(evaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new TowerGoAroundRequest(aircraft);
        }

    }

}
