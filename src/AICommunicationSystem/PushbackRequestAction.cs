/*
 * Builds the push-and-start request made from a parking position. When the aircraft is at a gate
 * or ramp, the callsign is followed by that spot, worded for the region and chosen at random with
 * or without "at". The two phrasings ask for pushback alone or for pushback with engine start. The
 * evaluator matches pushback wording, and the action returns a pushback request.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class PushbackRequestAction : PlayerAction
    {

        public PushbackRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Push and Start";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {

            TextSpeakPhrase tsGateRampParking = new TextSpeakPhrase();
            GateDetails gate = aircraft.AircraftData.AtGate;
            // A null gate, or a gate type other than Gate or Ramp, keeps the default-constructed
            // phrase and skips the position wording.
            if (gate != null)
            {
                if (gate.gateType == GateDetails.GateType.Gate || gate.gateType == GateDetails.GateType.Ramp)
                {
                    Phraseology phraseology = aircraft.AircraftData.Region;
                    // Ramps are always "Ramp". Other gates are "Gate" under FAA phraseology and
                    // "Stand" under every other region, so FAA gate 12 gives "Gate 12".
                    string gateRampString = (gate.gateType == GateDetails.GateType.Ramp) ? "Ramp" : (phraseology == Phraseology.FAA) ? "Gate" : "Stand";
                    string gateNumString = gate.gateNumber.ToString();

                    // The integer Range excludes its upper bound, so this is a 50/50 choice
                    // between ", Gate 12" and ", at Gate 12", drawn again on each regeneration.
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
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}{tsGateRampParking.text}, request pushback.", $"{aircraft.AircraftData.CallsignSpoken}{tsGateRampParking.speak}, request pushback."),
            new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}{tsGateRampParking.text}, request pushback and engine start.", $"{aircraft.AircraftData.CallsignSpoken}{tsGateRampParking.speak}, request pushback and engine start."),

        };

            ParseEvaluator evaluator = new ParseEvaluator();
            evaluator.keywords.Add(new ParseKeyword("request pushback", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("push", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("pushback", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("push back", KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(evaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new PushbackRequest(aircraft);
        }

    }

}
