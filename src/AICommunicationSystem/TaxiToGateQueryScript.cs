/*
 * Builds the exchange in which ATC asks an arriving aircraft which parking it wants and the player
 * answers. The ATC prompt comes from the first case that applies: a requested gate name that does
 * not exist, a gate that does not suit the aircraft, first contact, or otherwise a request to
 * repeat the number. The pilot communication then offers an any or allocated choice that leads to
 * TaxiToGateInstructionFinal, plus one request action per distinct gate of the assigned type that
 * leads to TaxiToGateEvaluatorScript. A final evaluator communication starts the same evaluator
 * script, and the three steps are appended in that order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem
{
    public class TaxiToGateQueryScript : ScriptGenerator
    {
        /// <summary>
        /// True on first contact, when the prompt welcomes the aircraft and asks for parking.
        /// </summary>
        private bool firstTime;
        public TaxiToGateQueryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool firstTime) : base(targetAircraft, controllerAI, isProxy)
        {
            this.firstTime = firstTime;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            var commonData = ControllerAI.CommonData;
            var aircraftStateFlags = TargetAircraft.AircraftStateFlags;
            var assignedGateData = aircraftStateFlags.assignedGate;
            // For a center controller, the airport closest to the aircraft supplies both the
            // welcome name and the list of gates.
            var closestAirport = ControllerAI.IsCenter ? TargetAircraft.ReturnClosestAirport() : ControllerAI.Airport;
            var airportName = WordConverter.FormatAirportName(closestAirport.name);

            // The spoken gate type is reused in the repeat prompt, the any or allocated action and
            // each gate action's ATC response.
            string gateTypeSpoken = TaxiToGateEvaluatorScript.ReturnGateTypeSpoken(assignedGateData);

            // A non-empty gateDoesNotExist takes precedence, so an unsuitable gate or first
            // contact is not addressed while it is set.
            if (!string.IsNullOrEmpty(aircraftStateFlags.gateDoesNotExist))
            {                
                string sanitizedString = StringUtilities.CapitalizeFirstInSentence(aircraftStateFlags.gateDoesNotExist);
                string sanitizedNumbers = StringUtilities.ReturnNumbersInString(sanitizedString, false);
                string sanitizedStringOnly = StringUtilities.ReturnStringWithoutNumbers(sanitizedString);
                // Cargo Ramp is tested first because a name containing it also contains both Cargo
                // and Ramp, so "cargo ramp 5" gives Cargo Ramp rather than Cargo. The checks
                // ignore case, and a name with none of the words keeps Gate.
                var gateTypeText = "Gate";
                if (sanitizedStringOnly.Contains("Cargo Ramp", System.StringComparison.OrdinalIgnoreCase))
                {
                    gateTypeText = "Cargo Ramp";
                }
                else if (sanitizedStringOnly.Contains("Cargo", System.StringComparison.OrdinalIgnoreCase))
                {
                    gateTypeText = "Cargo";
                }
                else if (sanitizedStringOnly.Contains("Ramp", System.StringComparison.OrdinalIgnoreCase))
                {
                    gateTypeText = "Ramp";
                }

                sanitizedString = StringUtilities.TrimGateName(sanitizedString);
                sanitizedStringOnly = StringUtilities.TrimGateName(sanitizedStringOnly);

                // The spoken name is the number part followed by each remaining character
                // converted one at a time, each preceded by a space, so the letters are read out
                // individually rather than as a word.
                var stringBuilder = new StringBuilder();

                stringBuilder.Append(sanitizedNumbers);
     
                for (var i = 0; i < sanitizedStringOnly.Length; i++)
                {
                    var converted = StringUtilities.ConvertToPhonetic(sanitizedStringOnly[i]);
                    stringBuilder.Append(" ");
                    stringBuilder.Append(converted);
                }
                var sanitizedOnlyPhonetic = stringBuilder.ToString();

                // All four wordings go onto one transmission as alternatives; the text forms keep
                // the trimmed original name, while the spoken forms use the phonetic build.
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(callsignText + ", " + gateTypeText + " " + sanitizedString + " does not exist at this airport or may not be available in this scenery. Please select another.", 
                    callsignSpoken + ", " + gateTypeText + " " + sanitizedOnlyPhonetic + " does not exist at this airport. Please select another.");
                atcComm.transmission.NewPhrase(callsignText + ", unfortunately, " + gateTypeText + " " + sanitizedString + " isn't available at this airport. Please choose another.",
                    callsignSpoken + ", unfortunately, " + gateTypeText + " " + sanitizedOnlyPhonetic + "  isn't available at this airport. Please choose another.");
                atcComm.transmission.NewPhrase(callsignText + ", " + gateTypeText + " " + sanitizedString + " doesn't exist at " + airportName + ". Please select another.",
                    callsignSpoken + ", " + gateTypeText + " " + sanitizedOnlyPhonetic + " doesn't exist at " + airportName + ". Please select another.");
                atcComm.transmission.NewPhrase(callsignText + ", " + gateTypeText + " " + sanitizedString + " doesn't exist at " + airportName + ". Would you like to select another?",
                    callsignSpoken + ", " + gateTypeText + " " + sanitizedOnlyPhonetic + " doesn't exist at " + airportName + ". Would you like to select another?");
            }
            else if (aircraftStateFlags.unapplicableGate != null)
            {
                // Uses the unsuitable gate's own text and spoken names rather than the assigned
                // gate's.
                var unapplicableGate = aircraftStateFlags.unapplicableGate.TextSpeakGateName;
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(callsignText + ", unfortunately, " + unapplicableGate.text + " isn't suitable for your aircraft. Please select a different one, or I can choose one for you.", 
                    callsignSpoken + ", unfortunately, " + unapplicableGate.speak + " isn't suitable for your aircraft. Please select a different one, or I can choose one for you.");
                atcComm.transmission.NewPhrase(callsignText + ", " + unapplicableGate.text + " is not suitable for your aircraft. Would you like to select another or I can pick one for you?", 
                    callsignSpoken + ", " + unapplicableGate.speak + " is not suitable for your aircraft. Would you like to select another or I can pick one for you?");
                atcComm.transmission.NewPhrase(callsignText + ", " + unapplicableGate.text + " isn't suitable for your aircraft. Please select a different one, or I can choose one for you.", 
                    callsignSpoken + ", " + unapplicableGate.speak + " isn't suitable for your aircraft. Please select a different one, or I can choose one for you.");
            }
            else if (firstTime)
            {                
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(callsignText + ", welcome to " + airportName + ", say " + "parking" + " or advise if need assignment.",
                    callsignSpoken + ", welcome to " + airportName + ", say " + "parking" + " or advise if need assignment.");
            }
            else
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(callsignText + ", say again " + gateTypeSpoken + " number." , 
                    callsignSpoken + ", say again " + " " + gateTypeSpoken + " number.");
            }

            //New evaluator:
            pilotComm = script.NewPilotCommunication();
            // Besides the settings made here, this step gets one action for the any or allocated
            // choice followed by one action per distinct gate.
            pilotComm.suppressAutoRespond = true;
            pilotComm.passAndCacheIfNoActionsFound = true;

            // Raised from the default of 18 to 30.
            pilotComm.lastCommRepeatTime = 30f;

            // With realWorldGate set the label starts with Allocated, otherwise with Any, followed
            // by the gate type with each word capitalized.
            var showedAction = (aircraftStateFlags.realWorldGate ? "Allocated" : "Any") + " " + StringUtilities.CapitalizeFirstLetterInAllWords(gateTypeSpoken);
            action = pilotComm.NewAction(TargetAircraft, commonData, showedAction, true);
            action.transmission.NewPhrase("We'll take " + (aircraftStateFlags.realWorldGate ? "allocated" : "any") + " " + gateTypeSpoken + " please, " + callsignText + ".", 
                    "We'll take " + (aircraftStateFlags.realWorldGate ? "allocated" : "any") + " " + gateTypeSpoken + " please, " + callsignSpoken + ".");
            action.transmission.NewPhrase((aircraftStateFlags.realWorldGate ? "Allocated" : "Any") + " " + gateTypeSpoken + " is fine, " + callsignText + ".",
                    (aircraftStateFlags.realWorldGate ? "Allocated" : "Any") + " " + gateTypeSpoken + " is fine, " + callsignSpoken + ".");
            // Any of these keywords selects this action, covering any, allocated and company
            // wordings with each parking term, plus several ways of letting ATC choose.
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword("any");
            evaluator.NewKeyword("any gate");
            evaluator.NewKeyword("any ramp");
            evaluator.NewKeyword("any parking");
            evaluator.NewKeyword("any dock");
            evaluator.NewKeyword("any cargo");
            evaluator.NewKeyword("allocated");
            evaluator.NewKeyword("allocated gate");
            evaluator.NewKeyword("allocated ramp");
            evaluator.NewKeyword("allocated parking");
            evaluator.NewKeyword("allocated dock");
            evaluator.NewKeyword("allocated cargo");

            evaluator.NewKeyword("company");
            evaluator.NewKeyword("company gate");
            evaluator.NewKeyword("company ramp");
            evaluator.NewKeyword("company parking");
            evaluator.NewKeyword("company dock");
            evaluator.NewKeyword("company cargo");

            evaluator.NewKeyword("you pick");
            evaluator.NewKeyword("no preference");
            evaluator.NewKeyword("I don't care");
            evaluator.NewKeyword("I no not care");
            evaluator.NewKeyword("you can pick");
            evaluator.NewKeyword("you can pick");
            evaluator.NewKeyword("you go ahead and pick");
            evaluator.NewKeyword("you can go ahead and pick");
            evaluator.NewKeyword("select one for me");
            // Success moves straight to the clearance with isFirst false, so the welcome is not
            // repeated.
            action.pushScriptOnSuccess = new TaxiToGateInstructionFinal(TargetAircraft, ControllerAI, IsProxy, false);

            // Gates of the assigned gate type for this aircraft at the chosen airport, sorted by
            // their internal name so the action list has a stable order.
            var orderedList = closestAirport.airportInstance.GateController.ReturnAllGatesByType(assignedGateData.gateType, TargetAircraft, true).OrderBy(x => x.GateNameNumberInternal).ToList();

            //Make sure no duplicates are added
            var hashsetDuplicateCheck = new HashSet<string>();
            // The hash set keeps only the first gate for each internal name, so two gate entries
            // sharing a name yield one action.
            foreach (var gateDetails in orderedList)
            {
                if (!hashsetDuplicateCheck.Contains(gateDetails.GateNameNumberInternal))
                {
                    //Initial Gate Request:
                    hashsetDuplicateCheck.Add(gateDetails.GateNameNumberInternal);

                    var textFormat = gateDetails.TextSpeakGateName.text;
                    var speakFormat = gateDetails.TextSpeakGateName.speak;
                    
                    action = pilotComm.NewAction(TargetAircraft, commonData, textFormat, showAction: true,
                        textPhrase: "Request " + textFormat + ", " + callsignText + ".",
                        speakPhrase: "Request " + speakFormat + ", " + callsignSpoken + ".");
                    
                    // Each gate action caches its transcription and is matched by generic
                    // numeric-format keywords and the words gate, ramp and cargo rather than by
                    // its own gate name.
                    action.cacheTranscription = true;
                    evaluator = action.parseEntry.NewEvaluator();
                    evaluator.NewKeyword("X", KeywordParseRule.NumericFormat);
                    evaluator.NewKeyword("XX", KeywordParseRule.NumericFormat);
                    evaluator.NewKeyword("XXX", KeywordParseRule.NumericFormat);
                    evaluator.NewKeyword("gate");
                    evaluator.NewKeyword("ramp");
                    evaluator.NewKeyword("cargo");

                    evaluator.atcResponse.NewPhrase(callsignText + ", say again " + gateTypeSpoken + " number.", 
                        callsignSpoken + ", say again " + gateTypeSpoken + " number.");

                    action.pushScriptOnSuccess = new TaxiToGateEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, true);
                }
            }
            // Appended after the pilot communication; it evaluates no cached transcription and
            // pushes a new evaluator script when it starts.
            var evaluatorCommunication = script.NewEvaluatorCommunication(false);
            evaluatorCommunication.pushScriptOnStart = new TaxiToGateEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, true);


            return script;
        }
          
    }

}
