/*
 * Builds the "expect" arrival message for an inbound aircraft, after storing the validated
 * destination runway in the flight plan. If the descent was changed, a route amendment notice
 * comes first, and the pilot's ready-to-copy reply passes whatever is said. The expect
 * transmission reuses the initial descent instruction text and info boxes from ScriptCommon. The
 * pilot may then accept it, which ends the script, or ask for a different runway, which pushes
 * RequestRunwayChangeEvaluatorScript.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Flow:
    /// 1. Announces expectation of the arrival
    /// 2. Player either accepts (script completes) or requests a different runway (RequestRunwayChangeEvaluatorScript)
    /// </summary>
    public class ExpectStarInstructionScript : ScriptGenerator
    {
        public ExpectStarInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;

            Script script = new Script(OnScriptComplete);

            string destIcao = TargetAircraft.FlightPlan.planDestinationIcao;
            Airport destinationAirport = commonData.AirportData.AirportsByIcao[destIcao];

            Phraseology region = ControllerAI.Region;
            string runway = TargetAircraft.FlightPlan.GetAndValidateDestRunway(TargetAircraft, commonData);
            // The validated runway is written back to the flight plan before the phrase is built
            // from it.
            TargetAircraft.FlightPlan.planDestRunway = runway;

            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.FlightPlan.planDestRunway, TargetAircraft.AircraftData.Region);
            var descent = ScriptCommon.ReturnInitialDescentInstruction(TargetAircraft, destinationAirport, tsRunway);

            StringBuilder response = descent.Item1;
            StringBuilder reponseParse = descent.Item2;
            List<InfoBoxItemData.InfoBoxData> infoBoxes = descent.Item3;

            // Prefixes the first ATC call with the facility's comm name, for example "<callsign>,
            // <comm name>, …".
            string commSet = ControllerAI.CommDetails.commName + ", ";

            bool modifiedRoute = asf.hasChangedDescent;

            if (modifiedRoute)
            {
                atcComm = script.NewAtcCommunication();
                // This transmission gets two phrasings: an amendment notice and a traffic
                // management reroute.
                atcComm.transmission.NewPhrase($"{callsignText}, {commSet}amendment to your route advise ready to copy.", $"{callsignSpoken}, {commSet}amendment to your route advise ready to copy.");

                atcComm.transmission.NewPhrase($"{callsignText}, {commSet}I have a traffic management reroute for you, advise ready to copy.", $"{callsignSpoken}, {commSet}I have a traffic management reroute for you, advise ready to copy.");

                var acknowledge = ScriptCommon.ReturnGenericAcknowledge();

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readyToCopy, true, "", "");
                action.clearFailedEvaluators = true;

                action.transmission.NewPhrase($"{acknowledge.CapitalizeFirstInSentence()}, ready to copy, {callsignText}.", $"{acknowledge.CapitalizeFirstInSentence()}, ready to copy, {callsignSpoken}.");

                evaluator = action.parseEntry.NewEvaluator();
                // Any reply from the pilot counts as ready to copy.
                evaluator.passOnAnyResponse = true;
            }

            // After the amendment exchange the name has already been said, so the expect call
            // leaves it out.
            if (modifiedRoute)
                commSet = string.Empty;

            atcComm = script.NewAtcCommunication();
            // Produces "<callsign>, [<comm name>, ]expect <initial descent instruction>."
            atcComm.transmission.NewPhrase($"{callsignText}, {commSet}expect {response}.", $"{callsignSpoken}, {commSet}expect {reponseParse}.");

            foreach (var i in infoBoxes)
                atcComm.infoBoxItemData.NewInfoBoxItem(i.title, i.info);

            // Pilot accepts clearance — script ends
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Accept Clearance", true, "", "");
            action.clearFailedEvaluators = true;

            action.transmission.NewPhrase(
                $"Expect {response}, {callsignText}.", 
                $"Expect {reponseParse}, {callsignSpoken}.");

            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword("expect");
            evaluator.NewKeyword("arrival");
            evaluator.NewKeyword("landing");
            // If "expect", "arrival" and "landing" are not heard as required, the controller asks
            // the pilot to verify the instruction.
            evaluator.atcResponse.NewPhrase($"{callsignText}, verify instruction.", $"{callsignSpoken}, verify instruction.");

            // Pilot asks for a different runway — chain into RequestRunwayChangeEvaluatorScript
            action = pilotComm.NewAction(TargetAircraft, commonData, "Request Different Runway", true, "", "");
            // This second action sits on the same pilot communication, so it is an alternative to
            // accepting the clearance.
            action.clearFailedEvaluators = true;

            action.transmission.NewPhrase(
                $"Can we get a different runway, please? {callsignText}.", 
                $"Can we get a different runway, please? {callsignSpoken}.");

            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword("request");
            evaluator.NewKeyword("different runway");
            evaluator.NewKeyword("can we get");
            // Built with skipCallsign set, so the runway change script that follows does not ask
            // for the callsign again.
            action.pushScriptOnSuccess = new RequestRunwayChangeEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, skipCallsign: true);

            return script;
        }
    }
}
