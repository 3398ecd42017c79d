/*
 * Builds the "with you" check-in a pilot makes on first contact with a frequency. The phrasing is
 * chosen from the aircraft's state flags, flight plan procedures and current versus assigned
 * altitude. RegenerateAction computes the rounded current altitude and a greeting, plus an
 * optional ATIS suffix and controller-name prefix. An ordered if/else chain then picks the
 * phrasing: climbing via a SID, descending via a STAR, a plain altitude report, a report before
 * radar contact, or a climb/descent report against the assigned altitude with random variations.
 * The constructor stores the ATIS options first because RegenerateAction reads them. The action is
 * marked to auto-respond, and ReturnRequest yields a GenericWithYou request.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem
{
    public class GenericWithYouAction : PlayerAction
    {
        /// <summary>
        /// When true and atisLetter is non-empty, some phrasings end with " with information " plus
        /// the letter's phonetic word.
        /// </summary>
        private bool includeAtisCycle;
        private string atisLetter;

        /// <summary>
        /// includeAtisCycle and atisLetter are assigned before RegenerateAction is called, so the
        /// first build already sees them.
        /// </summary>
        public GenericWithYouAction(Aircraft aircraft, CommonData commonData, bool includeAtisCycle, string atisLetter) : base(aircraft, commonData)
        {
            this.includeAtisCycle = includeAtisCycle;
            this.atisLetter = atisLetter;
            // Flags this check-in as an action that answers automatically, unlike the menu-driven
            // request actions.
            autoRespondAnnounceAction = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // altitude helper
            var flightLevel = ExtensionMethods.RoundToNearestHundred((Mathf.RoundToInt(aircraft.AircraftData.Altitude)));
            // The transition level comes from the airport nearest the aircraft and is passed to
            // every altitude-to-phrase conversion below; the out result of that conversion is
            // discarded.
            var transitionLevel = aircraft.ReturnClosestAirport().transitionLevel;
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            Phraseology region = aircraft.AircraftData.Region;
            // textSpeakPhrase carries the current altitude as display text and spoken form,
            // derived from the rounded value in flightLevel together with the transition level and
            // region.
            var textSpeakPhrase = StringUtilities.ReturnAltitudeDynamic(flightLevel, transitionLevel, region, out _);
            
            // helpers
            var greeting = ScriptCommon.Greeting(commonData);
            // The suffix stays empty unless both the flag is set and a letter was supplied; when
            // it is set, the letter is looked up in the phonetic alphabet dictionary.
            var atisIdentifier = string.Empty;
            if (includeAtisCycle && !string.IsNullOrEmpty(atisLetter))
            {
                var subL = commonData.PhoneticAlphabet.Alphabet[atisLetter];
                atisIdentifier = " with information " + subL;
            }
            // With no tuned controller the prefix is empty; otherwise it is the controller's comm
            // name with each word capitalized, followed by ", ".
            var prefaceCallsign = aircraft.TunedControllerAI == null ? string.Empty : StringUtilities.CapitalizeFirstLetterInAllWords(aircraft.TunedControllerAI.CommDetails.commName) + ", ";
            
            // The action name is reassigned on every regeneration, not in the constructor.
            actionName = ScriptCommon.announceOnFreq;
            // Branch order matters: SID climbs are tested first, then STAR descents, then any
            // descent or unassigned altitude (-1), then no radar contact, and only the last branch
            // compares current with assigned altitude. A descending aircraft with a STAR that is
            // not on approach is therefore caught by the second branch before the third.
            if (!flags.hasDescentInstruction && aircraft.FlightPlan.planHasSid && aircraft.WaypointPath.CurrentWaypoint.isSid && !aircraft.FlightPlan.planDepartureClimbsHigher) // we are climbing and had a sid
            {
               // not getting to a higher altitude;
               TextSpeakPhrase sidName = aircraft.FlightPlan.assignedSid.ProcedureName;
               // Three phrasings are offered; the middle one puts the greeting first, capitalized
               // in the text form. These climbing phrasings carry no ATIS suffix.
               transmission = new Transmission {textSpeakPhrases = new List<TextSpeakPhrase>()
               {
                   // Straight from the frequency
                   new TextSpeakPhrase(prefaceCallsign + aircraft.AircraftData.CallsignText + "," + greeting + " climbing via " + sidName.text + ", " + textSpeakPhrase.text + ".", prefaceCallsign + aircraft.AircraftData.CallsignSpoken + "," + greeting + " climbing via " + sidName.speak + ", " + textSpeakPhrase.speak + "."),
                   // Initial Switch
                   new TextSpeakPhrase(StringUtilities.CapitalizeFirstInSentence(greeting) + (string.IsNullOrEmpty(greeting) ? string.Empty : ", ") + prefaceCallsign + aircraft.AircraftData.CallsignText + ", climbing via " + sidName.text + ", " + textSpeakPhrase.text + ".", greeting + (string.IsNullOrEmpty(greeting) ? string.Empty : ", ") + prefaceCallsign + aircraft.AircraftData.CallsignSpoken + ", climbing via " + sidName.speak + ", " + textSpeakPhrase.speak + "."),
                   //  Their last instruction
                   new TextSpeakPhrase(prefaceCallsign + aircraft.AircraftData.CallsignText + "," + greeting + " climbing via " + sidName.text + ", " + textSpeakPhrase.text + ".", prefaceCallsign + aircraft.AircraftData.CallsignSpoken + "," + greeting + " climbing via " + sidName.speak + ", " + textSpeakPhrase.speak + ".")
               }};
            }
            else if (flags.hasDescentInstruction && !flags.isOnApproach && aircraft.FlightPlan.planHasStar) // we are descending and had a star
            {
                // he is descending to us
                TextSpeakPhrase starName = aircraft.FlightPlan.assignedStar.ProcedureName;
                // Two phrasings name the STAR procedure, and both append the ATIS suffix when it
                // is set.
                transmission = new Transmission {textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    // Straight from the frequency
                    new TextSpeakPhrase(prefaceCallsign + aircraft.AircraftData.CallsignText + "," + greeting + " descending via " + starName.text + ", "+ textSpeakPhrase.text + atisIdentifier +".", prefaceCallsign + aircraft.AircraftData.CallsignSpoken + "," + greeting + " descending via " + starName.speak + ", " + textSpeakPhrase.speak + atisIdentifier + "."),
                    // Initial Switch
                    new TextSpeakPhrase(StringUtilities.CapitalizeFirstInSentence(greeting) + (string.IsNullOrEmpty(greeting) ? string.Empty : ", ") + prefaceCallsign + aircraft.AircraftData.CallsignText + ", descending via " + starName.text + ", " + textSpeakPhrase.text + atisIdentifier + ".", greeting + (string.IsNullOrEmpty(greeting) ? string.Empty : ", ") + prefaceCallsign + aircraft.AircraftData.CallsignSpoken + ", descending via " + starName.speak + ", " + textSpeakPhrase.speak + atisIdentifier + ".")
                }};
                
            }
            else if (flags.hasDescentInstruction || aircraft.AircraftStateFlags.assignedAltitude == -1)
            {
                // Reached for any descent not handled above, or when assignedAltitude is -1; the
                // call gives only the current altitude plus the optional ATIS suffix.
                transmission = new Transmission {textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(prefaceCallsign + aircraft.AircraftData.CallsignText  + "," + greeting  + " " + textSpeakPhrase.text + atisIdentifier + ".", prefaceCallsign + aircraft.AircraftData.CallsignSpoken  + "," + greeting + " " + textSpeakPhrase.speak + atisIdentifier + ".")
                }};
            }
            else if (!flags.givenRadarContact)
            {
                // Before radar contact the call reports just the current altitude and adds no ATIS
                // suffix.
                transmission = new Transmission {textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(prefaceCallsign + aircraft.AircraftData.CallsignText + "," + greeting  + " " + textSpeakPhrase.text  + ".", prefaceCallsign + aircraft.AircraftData.CallsignSpoken + "," + greeting  + " " + textSpeakPhrase.speak  + "."),
                }};
            }
            else
            {
                // From here on the aircraft has radar contact, no descent instruction and an
                // assigned altitude other than -1.
                int assignedAlt = aircraft.AircraftStateFlags.assignedAltitude;
                TextSpeakPhrase assignedAltSpeak = StringUtilities.ReturnAltitudeDynamic(assignedAlt, transitionLevel, region, out _);
                // The check uses the truncated raw altitude with a tolerance argument of 500. The
                // climb/descend choice below compares the rounded flightLevel instead.
                bool atAssignedAltitude = AltitudeUtilities.ReturnWithinAltitude((int)aircraft.AircraftData.Altitude, assignedAlt, 500);
                string climbing = ScriptCommon.ReturnClimbWithYou() + " ";
                string descending = ScriptCommon.ReturnDescendWithYou() + " ";
                // Empty when at the assigned altitude; otherwise it is the climb wording if
                // flightLevel is below the assignment and the descend wording if not. For example,
                // flightLevel 8000 against an assigned 11000 that is outside tolerance selects the
                // climb wording.
                string intermediary = atAssignedAltitude ? string.Empty : flightLevel < assignedAlt ? climbing : descending;

                TextSpeakPhrase subPhrase;
                var trackingWaypoint = aircraft.WaypointPath.CurrentWaypoint;
                // Variation applies only when away from the assigned altitude and the current
                // waypoint is not a traffic-tracking one; otherwise the else branch reports the
                // current altitude alone.
                if (!atAssignedAltitude && !trackingWaypoint.isTrafficTrackingWaypoint)
                {
                    // Want direct
                    var wantDirect = Random.Range(0, 2);
                    // Left at default unless the first coin flip (Random.Range(0, 2) yields 0 or
                    // 1) is 0 and the tracked waypoint belongs to the flight plan, in which case
                    // it adds " direct " plus the waypoint's id and spoken name.
                    TextSpeakPhrase directWaypoint = default;
                    if (wantDirect == 0 && trackingWaypoint.isInFlightPlan)
                    {
                        directWaypoint = new TextSpeakPhrase(" direct " + trackingWaypoint.nameId, " direct " + trackingWaypoint.nameSpoken);
                    }
                    // A second, independent coin flip picks between the climb/descend wording and
                    // the "through" wording; both end with "for" and the assigned altitude.
                    if (Random.Range(0, 2) == 0) // want by
                    {
                        // Here the intermediary wording leads the current altitude.
                        subPhrase = new TextSpeakPhrase(intermediary + textSpeakPhrase.text + " for " + assignedAltSpeak.text + directWaypoint.text, intermediary + " " + textSpeakPhrase.speak + " for " + assignedAltSpeak.speak + directWaypoint.speak);
                    }
                    else // want through
                    {
                        // The "through" form skips the intermediary and always reads "through
                        // CURRENT for ASSIGNED".
                        subPhrase = new TextSpeakPhrase("through " + textSpeakPhrase.text + " for " + assignedAltSpeak.text + directWaypoint.text, "through " + textSpeakPhrase.speak + " for " + assignedAltSpeak.speak + directWaypoint.speak);
                    }
                }
                else
                {
                    // Want exactly what we were planning for
                    subPhrase = new TextSpeakPhrase(textSpeakPhrase.text ?? "", textSpeakPhrase.speak ?? "");
                }
                
                
                // Every branch of this final case produces a single phrase, with the ATIS suffix
                // appended when set.
                transmission = new Transmission {textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(prefaceCallsign + aircraft.AircraftData.CallsignText + "," + greeting + " " + subPhrase.text + atisIdentifier + ".", prefaceCallsign + aircraft.AircraftData.CallsignSpoken + "," + greeting + " " + subPhrase.speak + atisIdentifier + "."),
                }};
            }

            // WITH YOU ONLY
            ParseEvaluator evaluatorGreeting = parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
            // The first keyword is the flight number under the NumericExact rule, with null
            // replaced by an empty string.
            evaluatorGreeting.NewKeyword(aircraft.AircraftData.FlightNumber ?? "", KeywordParseRule.NumericExact);
            // Passed by ref so the shared helper can add the common check-in keywords to this same
            // evaluator.
            ScriptCommon.AddCommonWithYou(ref evaluatorGreeting);
        }
    
        public override AtcRequestBase ReturnRequest()
        {
            // Returns a new GenericWithYou request for this aircraft.
            return new GenericWithYou(aircraft);
        }
    }
}
