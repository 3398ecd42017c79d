/*
 * Builds the engine-start-only request from a parking position. It follows the pushback request,
 * but uses lowercase position words and phrasings that ask for startup or engine start. The
 * position wording is chosen once per regeneration, the evaluator matches start-up wording, and
 * the action returns a startup request.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class StartupRequestAction : PlayerAction
    {

        public StartupRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            // passIfAnyEvaluatorsFound keeps its default of false here, and priority keeps the
            // base value of 5.
            actionName = "Request Startup Only";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            TextSpeakPhrase tsGateRampParking = new TextSpeakPhrase();
            GateDetails gate = aircraft.AircraftData.AtGate;
            if (gate != null)
            {
                if (gate.gateType == GateDetails.GateType.Gate || gate.gateType == GateDetails.GateType.Ramp)
                {
                    Phraseology phraseology = aircraft.AircraftData.Region;
                    // Same choice as for pushback, but lowercase: ramp types give "ramp", and
                    // other gates give "gate" under FAA and "stand" otherwise. FAA gate 4
                    // therefore yields ", gate 4" or ", at gate 4" at random.
                    string gateRampString = (gate.gateType == GateDetails.GateType.Ramp) ? "ramp" : (phraseology == Phraseology.FAA) ? "gate" : "stand";
                    string gateNumString = gate.gateNumber.ToString();

                    if (UnityEngine.Random.Range(0, 2) == 0)
                    {
                        tsGateRampParking = new TextSpeakPhrase($", {gateRampString} {gateNumString}");
                    }
                    else
                    {
                        tsGateRampParking = new TextSpeakPhrase($", at {gateRampString} {gateNumString}");
                    }
                }
            }

            transmission = new Transmission();

            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
        {
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}{tsGateRampParking.text}, request startup.", $"{aircraft.AircraftData.CallsignSpoken}{tsGateRampParking.speak}, request startup."),
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}{tsGateRampParking.text}, request engine start.", $"{aircraft.AircraftData.CallsignSpoken}{tsGateRampParking.speak}, request engine start.")
        };

            ParseEvaluator evaluator = new ParseEvaluator();
            evaluator.keywords.Add(new ParseKeyword("request startup", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("request start up", KeywordParseRule.Exact));
            // The bare word "start" is listed alongside "engine start" and both spellings of
            // start-up.
            evaluator.keywords.Add(new ParseKeyword("start", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("engine start", KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(evaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new StartupRequest(aircraft);
        }

    }

}
