/*
 * Builds the approach controller's first call to an arrival: the altimeter setting and the
 * approach to expect, plus the pilot readback the parser checks. GenerateScript picks the airport:
 * the destination when the controller is a center, otherwise the controller's own. It may open
 * with a pilot step confirming the ATIS code, then stores region, runway, altimeter, facility name
 * and greeting in fields. It then hands off to VisualApproach or IlsApproach, which read those
 * fields, so they must only run after that setup.
 */
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem
{
    public class TraconApproachInstructionScript : ScriptGenerator
    {
        /// <summary>
        /// Filled by GenerateScript and read by whichever approach method it calls.
        /// </summary>
        private TextSpeakPhrase tsRunway;
        private TextSpeakPhrase tsAltimeter;
        private Phraseology region;
        private string commName;
        private string altTitle;

        private CommonData commonData;
        private Airport airport;

        private string greeting = string.Empty;

        public TraconApproachInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            var isCenter = ControllerAI.IsCenter;
            airport = isCenter ? TargetAircraft.ReturnDestAirport() : ControllerAI.Airport;

            var indexAtis = airport.atisInformationIndex;
            // ElementAt steps through the alphabet collection to the airport's ATIS index and
            // takes that entry's value. Its first character becomes the single-letter form, so
            // phrases and keywords below can offer both forms. An index past the end makes
            // ElementAt throw.
            var atisInfo = ControllerAI.CommonData.PhoneticAlphabet.Alphabet.ElementAt(indexAtis).Value;
            var atisInfoLetter = atisInfo[0].ToString();

            // Only a non-center controller at an airport with an ATIS frequency expects the pilot
            // to confirm the current information before the approach instruction.
            if (!isCenter && ControllerAI.Airport.hasAtisFrequency)
            {
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, $"We have information {atisInfoLetter.ToUpper()} on board, {callsignText}.", $"We have information {atisInfo} on board, {callsignSpoken}.");
                action.parseEntry.failurePrefix = string.Empty;

                action.transmission.NewPhrase($"{callsignText}, with the numbers.", $"{callsignSpoken}, with the numbers.");

                // Two evaluators check this call: this one demands the aircraft's callsign number
                // and answers with a callsign request, and the next one looks for an ATIS
                // confirmation.
                evaluator = action.parseEntry.NewEvaluator(true, 0);
                evaluator.NewKeyword($"{callsignNumber}", KeywordParseRule.CallsignExact);
                evaluator.atcResponse.NewPhrase("Aircraft calling, say callsign");

                evaluator = action.parseEntry.NewEvaluator(true, 0);

                // The phrasings cover the letter and its spoken word, general claims that name no
                // letter, and an apostrophe-less spelling of we'll. The response asks the pilot to
                // verify the current letter.
                evaluator.NewKeyword("with the numbers", KeywordParseRule.Exact);
                evaluator.NewKeyword("with numbers", KeywordParseRule.Exact);
                evaluator.NewKeyword("with information", KeywordParseRule.Exact);
                evaluator.NewKeyword("with the weather", KeywordParseRule.Exact);
                evaluator.NewKeyword("with atis", KeywordParseRule.Exact);
                evaluator.NewKeyword("we have information", KeywordParseRule.Exact);
                evaluator.NewKeyword("we have the numbers", KeywordParseRule.Exact);
                evaluator.NewKeyword("we have the weather", KeywordParseRule.Exact);
                evaluator.NewKeyword("we have atis", KeywordParseRule.Exact);
                evaluator.NewKeyword("we have the atis", KeywordParseRule.Exact);
                evaluator.NewKeyword($"has information {atisInfoLetter}", KeywordParseRule.Exact);
                evaluator.NewKeyword($"has information {atisInfo}", KeywordParseRule.Exact);
                evaluator.NewKeyword($"has information", KeywordParseRule.Exact);
                evaluator.NewKeyword($"information {atisInfoLetter}", KeywordParseRule.Exact);
                evaluator.NewKeyword($"information {atisInfo}", KeywordParseRule.Exact);
                evaluator.NewKeyword("we'll get", KeywordParseRule.Exact);
                evaluator.NewKeyword("well get", KeywordParseRule.Exact);
                evaluator.NewKeyword("will get", KeywordParseRule.Exact);
                evaluator.NewKeyword("we do have", KeywordParseRule.Exact);
                evaluator.NewKeyword($"has {atisInfoLetter}", KeywordParseRule.Exact);
                evaluator.NewKeyword($"has {atisInfo}", KeywordParseRule.Exact);

                evaluator.atcResponse.NewPhrase($"{callsignText}, verify information {atisInfoLetter}.", $"{callsignSpoken}, verify information {atisInfo}.");
            }

            region = ControllerAI.Region;
            var _ = int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);

            // The leading space and trailing comma let the facility name fit between callsign and
            // greeting, giving " X Approach,". A center leaves both this and the greeting empty.
            commName = isCenter ? string.Empty : $" {ControllerAI.CommDetails.commName} Approach,";

            greeting = isCenter ? string.Empty : ScriptCommon.Greeting(commonData);

            var approachType = TargetAircraft.ReturnApproachType(airport);
            tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, region);
            (altTitle, tsAltimeter) = StringUtilities.ReturnAltimeterParsed(airport.metar, region);

            // The visual branch needs a visual approach type and a flight plan that does not end
            // on the approach's first fix. Any other case, including a visual approach with such a
            // plan, gets procedure phrasing.
            if (approachType == Airport.ApproachType.Visual && !TargetAircraft.FlightPlan.lastInFpIsFirstInApproach)
                VisualApproach(ref script);
            else
                IlsApproach(ref script);

            return script;
        }

        private void VisualApproach(ref Script script)
        {
            atcComm = script.NewAtcCommunication();
            // For a non-center controller the text reads: callsign, facility, greeting, altimeter,
            // then "expect the visual approach runway" and the runway.
            atcComm.transmission.NewPhrase($"{callsignText}," + commName + greeting + $" {tsAltimeter.text} expect the visual approach runway {tsRunway.text}.", $"{callsignSpoken}," + commName + greeting + $" {tsAltimeter.speak} expect the visual approach runway {tsRunway.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Approach Type", "Visual");
            atcComm.infoBoxItemData.NewInfoBoxItem("Landing Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, tsAltimeter.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);

            action.transmission.NewPhrase(tsAltimeter.text + $" expect the visual approach runway {tsRunway.text}, {callsignText}.", tsAltimeter.speak + $" expect the visual approach runway {tsRunway.speak}, {callsignSpoken}.");

            // The readback must name the assigned runway. Under ICAO phraseology a second
            // evaluator also requires the altimeter digits, and each evaluator carries its own
            // correction.
            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak, KeywordParseRule.RunwayExact);

            evaluator.atcResponse.NewPhrase($"runway {tsRunway.text}", $"runway {tsRunway.speak}");

            if (region == Phraseology.ICAO)
            {
                evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
                evaluator.NewKeyword(tsAltimeter.text, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase(tsAltimeter.text, tsAltimeter.speak);
            }
        }

        private void IlsApproach(ref Script script)
        {
            var approach = TargetAircraft.FlightPlan.approachName;

            var transition = TargetAircraft.FlightPlan.tsPlannedApproachTransition;
            // The raw name is kept before transition is rewritten, so the info box shows it
            // without the via or with-the wording.
            var transitionText = transition.text;
            // Transition wording is used only when a named transition exists and the plan's last
            // fix is the approach's first. Otherwise transition is set to default.
            var passesThroughIaf = !string.IsNullOrEmpty(transition.text) && TargetAircraft.FlightPlan.lastInFpIsFirstInApproach;

            if (passesThroughIaf)
            {
                // The leading space joins the wording straight onto the approach name: " via T"
                // for ICAO, " with the T transition" elsewhere.
                if (ControllerAI.Region == Phraseology.ICAO)
                    transition = new TextSpeakPhrase($" via {transition.text}", $" via {transition.speak}");
                else
                    transition = new TextSpeakPhrase($" with the {transition.text} transition", $" with the {transition.speak} transition");
            }
            else
                transition = default;

            // passesThroughIaf already implies lastInFpIsFirstInApproach, so only that flag
            // decides the prefix. True gives "expect the <approach>", false gives "expect radar
            // vectors for <approach>".
            var prefix = passesThroughIaf || TargetAircraft.FlightPlan.lastInFpIsFirstInApproach ? "the" : "radar vectors for";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}" + commName + greeting + $" {tsAltimeter.text} expect {prefix} {approach.text}{transition.text}.", $"{callsignSpoken}" + commName + greeting + $" {tsAltimeter.speak} expect {prefix} {approach.speak}{transition.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Approach Type", "Procedure");
            atcComm.infoBoxItemData.NewInfoBoxItem("Landing Runway", tsRunway.text);
            // This row appears only when transition wording was added.
            if (passesThroughIaf) atcComm.infoBoxItemData.NewInfoBoxItem("Transition", transitionText);
            atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, tsAltimeter.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);

            action.transmission.NewPhrase(tsAltimeter.text + $" expect {prefix} {approach.text}{transition.text}, {callsignText}.", tsAltimeter.speak + $" expect {prefix} {approach.speak}{transition.speak}, {callsignSpoken}.");

            // The readback checks match VisualApproach: the runway always, and the altimeter
            // digits under ICAO.
            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak, KeywordParseRule.RunwayExact);

            evaluator.atcResponse.NewPhrase($"runway {tsRunway.text}", $"runway {tsRunway.speak}");

            if (region == Phraseology.ICAO)
            {
                evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
                evaluator.NewKeyword(tsAltimeter.text, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase(tsAltimeter.text, tsAltimeter.speak);
            }
        }
    }
}
