/*
 * Builds a turbulence pilot report at the current altitude and returns a turbulence report
 * request. The altitude is given in feet or as a level, based on the nearest airport's transition
 * level and the aircraft's region.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{

    public class TurbulencePirepAction : PlayerAction
    {
        public TurbulencePirepAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = ScriptCommon.submitTurbulencePirep;
            // Priority 15 is one below the icing report's 16.
            priority = 15;
            RegenerateAction();
        }


        public override void RegenerateAction()
        {
            // Truncated to whole feet before formatting.
            int aircraftAltitudeFeet = (int)aircraft.AircraftData.Altitude;
            int transitionLevel = aircraft.ReturnClosestAirport().transitionLevel;

            bool altitudeIsFeet;
            TextSpeakPhrase tsAltitudeDynamic = StringUtilities.ReturnAltitudeDynamic(aircraftAltitudeFeet, transitionLevel, aircraft.AircraftData.Region, out altitudeIsFeet);

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
        {
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, experiencing turbulence, {tsAltitudeDynamic.text}.", $"{aircraft.AircraftData.CallsignSpoken}, experiencing turbulence, {tsAltitudeDynamic.speak}.")
        };

            // As in the icing report, the evaluator comes from parseEntry.NewEvaluator. Its single
            // keyword "turbulence" uses plain Exact, not NumericExact.
            ParseEvaluator evaluator = parseEntry.NewEvaluator(true);
            evaluator.NewKeyword("turbulence", KeywordParseRule.Exact);


        }

        public override AtcRequestBase ReturnRequest()
        {
            return new TurbulencePirepReportRequest(aircraft);
        }

    }

}
