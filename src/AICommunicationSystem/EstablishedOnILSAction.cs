/*
 * Player action whose transmission is the callsign followed by established on final approach,
 * matched by keywords such as established, ILS or localizer; ReturnRequest yields a
 * ReportEstablishedRequest.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class EstablishedOnILSAction : PlayerAction
    {
        public EstablishedOnILSAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Established";
            // Builds the phrase and evaluator at construction so the action is ready without
            // another call.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission
            {
                textSpeakPhrases = new()
            {
                new(aircraft.AircraftData.CallsignText + ", established on final approach.", aircraft.AircraftData.CallsignSpoken + ", established on final approach.")
            }
            };

            ParseEvaluator e = new();
            e.keywords.Add(new("established", KeywordParseRule.Exact, ""));
            e.keywords.Add(new("ILS", KeywordParseRule.Exact, ""));
            e.keywords.Add(new("on final", KeywordParseRule.Exact, ""));
            e.keywords.Add(new("localizer", KeywordParseRule.Exact, ""));
            // Appends to the existing evaluator list, so each RegenerateAction call adds another
            // evaluator rather than replacing it.
            parseEntry.parseEvaluators.Add(e);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new ReportEstablishedRequest(aircraft);
        }
    }
}
