/*
 * Player action in which the pilot reports the field in sight; RegenerateAction sets one callsign
 * phrase and a single evaluator listing many wordings, and ReturnRequest yields an
 * AirportInSightRequest.
 */
using AICommunicationSystem;
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class ReportFieldInSightAction : PlayerAction
    {
        public ReportFieldInSightAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Field in Sight";
            // Called here so the phrase and evaluator exist as soon as the action is built.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission
            {
                textSpeakPhrases = new()
                {
                    new(aircraft.AircraftData.CallsignText + ", field in sight.",
                    aircraft.AircraftData.CallsignSpoken + ", field in sight.")
                }
            };
            ParseEvaluator temp = new();
            temp.keywords.Add(new("field in sight", KeywordParseRule.Exact, ""));
            temp.keywords.Add(new("airport in sight", KeywordParseRule.Exact, ""));
            temp.keywords.Add(new("air port in sight", KeywordParseRule.Exact, ""));
            temp.keywords.Add(new("runway in sight", KeywordParseRule.Exact, ""));

            // These entries accept in sight written as insight or as and site.
            temp.keywords.Add(new("field insight", KeywordParseRule.Exact, ""));
            temp.keywords.Add(new("field and site", KeywordParseRule.Exact, ""));
            temp.keywords.Add(new("airport insight", KeywordParseRule.Exact, ""));
            temp.keywords.Add(new("air port insight", KeywordParseRule.Exact, ""));

            // The same two spellings for airport, air port and runway.
            temp.keywords.Add(new("airport and site", KeywordParseRule.Exact, ""));
            temp.keywords.Add(new("air port and site", KeywordParseRule.Exact, ""));
            temp.keywords.Add(new("runway insight", KeywordParseRule.Exact, ""));
            temp.keywords.Add(new("runway and site", KeywordParseRule.Exact, ""));

            // Wordings without in sight, such as having the field or the runway.
            temp.keywords.Add(new("have the field", KeywordParseRule.Exact, ""));
            temp.keywords.Add(new("we have the field", KeywordParseRule.Exact, ""));
            temp.keywords.Add(new("we have the runway", KeywordParseRule.Exact, ""));
            // Added to the existing list, so each call appends one more evaluator holding all
            // fifteen keywords.
            parseEntry.parseEvaluators.Add(temp);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new AirportInSightRequest(aircraft);
        }
    }
}
