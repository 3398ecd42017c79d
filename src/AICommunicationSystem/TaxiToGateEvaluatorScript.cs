/*
 * Works out which gate the controller named in the last speech transcription and queues the
 * follow-up script. GenerateScript may add a callsign check that falls back to the say-callsign
 * script. It clears the aircraft's gate error fields, matches a gate and sets the aircraft's
 * assigned gate, the unapplicableGate field or neither. It then queues either the final taxi
 * instruction or the gate query. MatchGateFromTranscription normalises the words, removes the
 * callsign number, picks one candidate word and compares it with every gate name, ignoring spaces
 * and case. ReturnGateTypeSpoken maps a gate type to its spoken term.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// A communication script for identifying which <see cref="GateDetails"/> the aircraft is taxiing to.
    /// </summary>
    public class TaxiToGateEvaluatorScript : ScriptGenerator
    {
        /// <summary>
        /// When true, the callsign evaluator is skipped. Its negation is passed to every follow-up
        /// script. The say-callsign script creates this generator with true.
        /// </summary>
        private bool skipCallsign;

        /// <summary>
        /// A communication script for identifying which <see cref="GateDetails"/> the aircraft is taxiing to.
        /// </summary>
        public TaxiToGateEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
        }

        /// <summary>
        /// Returns the communication script.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags aircraftState = TargetAircraft.AircraftStateFlags;
            GateDetails desiredGateType = aircraftState.assignedGate;

            // A center controller uses the airport closest to the aircraft. Any other controller
            // uses its own airport.
            Airport airport = ControllerAI.IsCenter ? TargetAircraft.ReturnClosestAirport() : ControllerAI.Airport;

            AirportGateController gateController = airport.airportInstance.GateController;

            Script script = new Script(OnScriptComplete);

            EvaluatorCommunication evalComm;

            // The current transcription is used first. When it has no words, the previous
            // transcription is used instead.
            List<string> replayWords = this.ControllerAI.CommonData.SpeechTranscription.Words;

            if (replayWords.Count == 0)
                replayWords = ControllerAI.CommonData.SpeechTranscription.LastWords;

            // The callsign check is added only for a non-proxy script that is not skipping it. A
            // failure pushes the say-callsign script.
            if (!IsProxy && !skipCallsign)
            {
                evalComm = script.NewEvaluatorCommunication();
                evaluator = evalComm.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExact);
                evaluator.pushScriptOnFailure = new TaxiToGateSayCallsignScript(TargetAircraft, ControllerAI, IsProxy);
            }

            // Both fields are cleared before matching, so values from an earlier attempt do not
            // remain. The match call may set gateDoesNotExist again.
            aircraftState.unapplicableGate = null;
            aircraftState.gateDoesNotExist = string.Empty;
            GateDetails parsedGateDetails = MatchGateFromTranscription(TargetAircraft, gateController, replayWords, callsignNumber);

            evalComm = script.NewEvaluatorCommunication();

            // Specified gate is null
            if (parsedGateDetails == null)
            {
                evalComm.pushScriptOnStart = new TaxiToGateQueryScript(TargetAircraft, ControllerAI, IsProxy, !skipCallsign);
            }
            else
            {
                // The named gate counts as correct only if it is in the list returned for the
                // assigned gate's type and this aircraft.
                bool doesContainGate = gateController.ReturnAllGatesByType(desiredGateType.gateType, TargetAircraft, true).Contains(parsedGateDetails);

                // Player has correct desiredGate
                if (doesContainGate)
                {
                    // The aircraft's assigned gate is replaced only when the named gate passes
                    // that check.
                    aircraftState.assignedGate = parsedGateDetails;

                    evalComm.pushScriptOnStart = new TaxiToGateInstructionFinal(TargetAircraft, ControllerAI, IsProxy, !skipCallsign);
                }
                else
                {
                    // A gate of the wrong type is recorded as unapplicableGate before the query
                    // script is queued.
                    aircraftState.unapplicableGate = parsedGateDetails;
                    evalComm.pushScriptOnStart = new TaxiToGateQueryScript(TargetAircraft, ControllerAI, IsProxy, !skipCallsign);
                }
            }

            return script;
        }


        /// <summary>
        /// Parses a gate from the provided parameters. 
        /// </summary>
        public static GateDetails MatchGateFromTranscription(Aircraft aircraft, AirportGateController gateController, List<string> cachedWords, string callsignNumber)
        {
            // An empty word list returns null and leaves gateDoesNotExist unset.
            if (cachedWords.Count == 0)
                return null;

            StringBuilder builder = new StringBuilder();
            AircraftStateFlags aircraftState = aircraft.AircraftStateFlags;

            foreach (var word in cachedWords)
            {
                string phrased = word.ToLower();
                int phraseLength = phrased.Length;

                phrased = StringUtilities.ReturnPhoneticLetter(phrased);
                phrased = StringUtilities.ReturnLeftRightLetter(phrased);

                // A change in length shows that a phonetic or left/right replacement happened. In
                // that case the lowered, replaced form is kept; otherwise the original word is
                // kept with its original case.
                if (phrased.Length != phraseLength)
                {
                    phrased = phrased;
                }
                else
                {
                    phrased = word;
                }

                phrased = StringUtilities.CapitalizeLettersGroupedWithNumbers(phrased);
                phrased = StringUtilities.CapitalizeIndividualLetters(phrased);

                // Each word is followed by a space, so gateParse holds the words separated by
                // single spaces and ends with a trailing space.
                builder.Append(phrased);
                builder.Append(" ");
            }

            string gateParse = builder.ToString();

            if (string.IsNullOrEmpty(gateParse))
                return null;

            // The callsign number is removed from the joined text before the gate search.
            if (!string.IsNullOrEmpty(callsignNumber))
                gateParse = gateParse.Replace(callsignNumber, string.Empty);

            // "taxi2gate" is replaced before "taxi2", so the longer form is expanded as a whole.
            gateParse = gateParse.Replace("taxi2gate", "taxi to gate");
            gateParse = gateParse.Replace("taxi2", "taxi to");

            // First - check if the crew simply repeated the gate name itself back to me. If so, no other shit is needed. As long as it's a standalone word.
            List<GateDetails> allGates = gateController.ReturnAllGates();
            List<string> allGateNamesText = new List<string>();

            foreach (var _searchGate in allGates)
            {
                string text = _searchGate.TextSpeakGateName.text;
                allGateNamesText.Add(text);
            }

            // A transcription of one word is used as it stands. Longer ones go through
            // PhoneticMatcher.FindGate on the joined text.
            string operativeWord = cachedWords.Count == 1 ? cachedWords[0] : PhoneticMatcher.FindGate(gateParse);    

            // If no candidate word is found, the method returns null without recording anything in
            // gateDoesNotExist.
            if (string.IsNullOrEmpty(operativeWord))
            {
                return null;
            }

            // A purely numeric word gets the assigned gate's type in front, as its name has it, so
            // "12" becomes e.g. "gate 12" and "5" "cargo 5".
            if (StringUtilities.ReturnStringWithoutNumbers(operativeWord).Length == 0)
            {
                string gateType = aircraftState.assignedGate.gateType.ToString();
                operativeWord = gateType + " " + operativeWord;
            }

            // The word is lowercased and "parking" becomes "ramp" before comparison.
            operativeWord = operativeWord.ToLower().Replace("parking", "ramp");

            // The first gate whose name matches with spaces removed and case ignored is returned,
            // so "Gate 12" matches "gate12".
            GateDetails parse = allGates.Find(_gate => _gate.TextSpeakGateName.text.Replace(" ", "").ToLower() == operativeWord.Replace(" ", "").ToLower());

            if (parse == null)
            {
                // The unmatched word is stored on the aircraft state before returning null.
                aircraftState.gateDoesNotExist = operativeWord;
                return null;
            }

            return parse;
        }

        /// <summary>
        /// Returns the spoken term for a gate using it's type.
        /// </summary>
        public static string ReturnGateTypeSpoken(GateDetails gate)
        {
            switch (gate.gateType)
            {
                // Both cargo and military cargo ramp types are spoken as "cargo ramp"; unlisted
                // types default to "ramp".
                case GateDetails.GateType.Cargo:
                case GateDetails.GateType.MilitaryCargo:
                    return "cargo ramp";
                case GateDetails.GateType.Gate:
                    return "gate";
                default:
                    return "ramp";
            }
        }
    } 
}
