/*
 * Builds the "holding for release" call an aircraft makes before departure, naming its assigned
 * runway when it has one. The runway is checked again on each regeneration, so the wording follows
 * the current assignment. The keyword evaluator accepts several departure-related words, and the
 * action yields a hold-for-release request for the controller side.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class HoldForReleaseRequestAction : PlayerAction
    {

        public HoldForReleaseRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Holding for Release";
            // Set before RegenerateAction runs; the base class leaves this flag false.
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }


        public override void RegenerateAction()
        {
            TextSpeakPhrase holdPositionPhrase;
            // With an assigned runway, the region-specific runway phrase is wrapped as ", short of
            // <runway>," in both the text and spoken forms. Without one, the insert is only ".".
            if (aircraft.AircraftStateFlags.HasAssignedRunway)
            {
                string runway = aircraft.AircraftStateFlags.assignedRunway;
                Phraseology phraseology = aircraft.AircraftData.Region;
                holdPositionPhrase = ScriptCommon.ReturnTextSpeakRunway(runway, phraseology);
                holdPositionPhrase = new TextSpeakPhrase($", short of {holdPositionPhrase.text},", $", short of {holdPositionPhrase.speak},");
            }
            else
            {
                holdPositionPhrase = new TextSpeakPhrase(".");
            }

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
        {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, {holdPositionPhrase.text} holding for release.",
                    $"{aircraft.AircraftData.CallsignSpoken}, {holdPositionPhrase.speak}  holding for release.")
        };

            ParseEvaluator evaluator = new ParseEvaluator();
            // Single words such as "ready", "holding" and "release" are listed as well as the
            // longer phrases.
            evaluator.keywords.Add(new ParseKeyword("ready", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("departure", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("ready to go", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request departure", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("holding short", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("takeoff", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("holding", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("release", KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(evaluator);
        }


        public override AtcRequestBase ReturnRequest()
        {
            return new HoldForReleaseRequest(aircraft);
        }

    }

}
