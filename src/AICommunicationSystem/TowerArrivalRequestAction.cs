/*
 * Player action announcing the aircraft to the tower: the pilot names the tower, the callsign and
 * either the flight plan's approach name or a visual request with the assigned runway.
 * ReturnRequest yields a TowerArrivalRequest.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class TowerArrivalRequestAction : PlayerAction
    {
        public TowerArrivalRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Announce on Frequency";
            autoRespondAnnounceAction = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Runway fragment; stays a bare period when no runway is assigned.
            TextSpeakPhrase temp = new TextSpeakPhrase(".");
            if(aircraft.AircraftStateFlags.HasAssignedRunway)
            {
                string rawRunway = aircraft.AircraftStateFlags.assignedRunway;
                temp = ScriptCommon.ReturnTextSpeakRunway(rawRunway, aircraft.AircraftData.Region);
                // Reformats the runway as runway plus its text and spoken forms for the visual
                // request.
                temp = new TextSpeakPhrase(" runway " + temp.text, " runway " + temp.speak);
            }
            // The tower name comes from the controller the aircraft is tuned to, with every word
            // capitalized.
            string towerName = StringUtilities.CapitalizeFirstLetterInAllWords(aircraft.TunedControllerAI.CommDetails.commName);
            string destIcao = aircraft.FlightPlan.planDestinationIcao;
            Airport destAirport = commonData.AirportData.ReturnAirportByIcao(destIcao);
            TextSpeakPhrase procedureName = aircraft.FlightPlan.approachName;
            // The approach name is used when the last flight-plan fix is the approach's first or
            // the destination's approach type is Procedure; otherwise the request reads visual
            // plus the runway fragment.
            TextSpeakPhrase request = aircraft.FlightPlan.lastInFpIsFirstInApproach ||
                                      aircraft.ReturnApproachType(destAirport) == Airport.ApproachType.Procedure ?
                                      procedureName : new TextSpeakPhrase("visual " + temp.text, "visual " + temp.speak);
            transmission = new Transmission
            {
                textSpeakPhrases = new()
                    { new(towerName + ", " + aircraft.AircraftData.CallsignText + ", " + request.text + ".", 
                        towerName + ", " + aircraft.AircraftData.CallsignSpoken + ", " + request.speak + ".") }
            };
            ParseEvaluator eval = new();
            eval.keywords.Add(new("with you", KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("on frequency", KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("visual", KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("ILS", KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("ils", KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("runway", KeywordParseRule.Exact, ""));
            eval.keywords.Add(new("landing", KeywordParseRule.Exact, ""));
            // Also accepts the flight number; a null number becomes an empty keyword.
            eval.keywords.Add(new(aircraft.AircraftData.FlightNumber ?? "", KeywordParseRule.Exact, ""));
            parseEntry.parseEvaluators.Add(eval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new TowerArrivalRequest(aircraft);
        }
    }
}
