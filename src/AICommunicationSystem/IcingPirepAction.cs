/*
 * Builds a pilot report of icing at the aircraft's current altitude and returns an icing report
 * request for the controller side. The altitude is given in feet or as a level, depending on the
 * nearest airport's transition level and the aircraft's region.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{

    public class IcingPirepAction : PlayerAction
    {
        public IcingPirepAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = ScriptCommon.submitIcePirep;
            priority = 16;
            RegenerateAction();
        }


        public override void RegenerateAction()
        {
            // The cast truncates, so an altitude of 5499.9 becomes 5499 before it is formatted.
            int aircraftAltitudeFeet = (int)aircraft.AircraftData.Altitude;
            int transitionLevel = aircraft.ReturnClosestAirport().transitionLevel;

            bool altitudeIsFeet;
            TextSpeakPhrase tsAltitudeDynamic = StringUtilities.ReturnAltitudeDynamic(aircraftAltitudeFeet, transitionLevel, aircraft.AircraftData.Region, out altitudeIsFeet);

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
        {
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, experiencing icing {tsAltitudeDynamic.text}.", $"{aircraft.AircraftData.CallsignSpoken}, experiencing icing {tsAltitudeDynamic.speak}.")
        };

            // The evaluator comes from parseEntry.NewEvaluator instead of being built and added to
            // parseEvaluators. Both keywords use the NumericExact rule, not Exact.
            ParseEvaluator evaluator = parseEntry.NewEvaluator(true);
            evaluator.NewKeyword("icing", KeywordParseRule.NumericExact);
            evaluator.NewKeyword("ice", KeywordParseRule.NumericExact);


        }

        public override AtcRequestBase ReturnRequest()
        {
            return new IcingPirepReportRequest(aircraft);
        }

    }

}
