/*
 * Builds the scripted IFR clearance-delivery exchange for one aircraft. It can start with a
 * callsign request, then sends the controller's clearance, checks the pilot's readback with
 * keyword evaluators, and ends with "readback correct" and a handoff acknowledgement.
 * GenerateScript first fills the shared instance fields: frequencies, the departure sentence, the
 * ground or tower handoff, the ATIS thanks and the new-runway note. It then picks one of five
 * clearance builders by the aircraft's IFR type; each builder reads those fields and adds its
 * communications to the same Script before GenerateScript adds the closing exchange. The order of
 * these calls is the order of the conversation. OnScriptComplete, handed to the Script as its
 * callback, tunes the aircraft to the ground or tower frequency named in the handoff, and the
 * builders write the assigned altitude into the aircraft's state flags.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// The instance fields are computed by GenerateScript and then read by the private builders and
    /// by OnScriptComplete, so none of those members works before GenerateScript has run on this
    /// instance.
    /// </summary>
    public class IfrClearanceScript : ScriptGenerator
    {
        /// <summary>
        /// Taken from ControllerAI at the start of GenerateScript, not in the constructor.
        /// </summary>
        CommonData commonData;

        // Frequency texts
        TextSpeakPhrase departureComm;
        /// <summary>
        /// Like towerComm, this is only assigned when the matching has-flag is true, and every read
        /// of it sits behind that flag.
        /// </summary>
        TextSpeakPhrase groundComm;
        TextSpeakPhrase towerComm;
        /// <summary>
        /// The handoff sentence that follows "readback correct" in the closing transmission; it
        /// stays empty when a center controller gives a clearance without hold for release.
        /// </summary>
        TextSpeakPhrase groundFull;

        /// <summary>
        /// The departure sentence in the controller's wording; it only differs from
        /// departureFullPilot in the "with me" / "with you" case, and in the other cases both
        /// fields hold the same phrase.
        /// </summary>
        TextSpeakPhrase departureFullController;
        TextSpeakPhrase departureFullPilot;

        // Airport data texts
        Airport depatureAirport;
        /// <summary>
        /// The controller station name, placed right after the callsign at the start of every
        /// clearance transmission.
        /// </summary>
        string commName;
        string destIcao;
        string departIcao;
        string destName;
        /// <summary>
        /// Kept as a string so that it can be both spoken and matched as a numeric keyword in each
        /// readback evaluator.
        /// </summary>
        string squawk;

        /// <summary>
        /// These three flags are read again in OnScriptComplete, after the script has run, to
        /// decide which frequency to tune.
        /// </summary>
        bool hasGroundComm;
        bool hasTowerComm;
        bool hasDepartureComm;

        // Thanks for info letter / phon
        bool gaveAtisIndex;
        /// <summary>
        /// When true, GenerateScript leaves out the opening "say callsign" exchange.
        /// </summary>
        bool skipCallsignCheck;
        string atisPhonetic;
        string atisLetter;

        /// <summary>
        /// Set to true before the handoff branches and cleared only for the center case without
        /// hold for release; while false, the closing exchange adds no frequency info box and no
        /// pilot acknowledgement, and OnScriptComplete does nothing.
        /// </summary>
        bool spokeGroundTower;

        // Thanks for information atis
        TextSpeakPhrase thanksForAtis = new TextSpeakPhrase(string.Empty);

        // new runway append
        TextSpeakPhrase tsNewRunwayAppend = new TextSpeakPhrase(string.Empty);
        /// <summary>
        /// Only stores the ATIS and callsign options. atisLetter goes into the displayed text and
        /// atisPhonetic into the spoken text of the same phrase.
        /// </summary>
        public IfrClearanceScript(Aircraft targetAircraft, ControllerAI ControllerAI, bool isProxy, bool gaveAtisIndex = false, string atisPhonetic = "", string atisLetter = "", bool skipCallsignCheck = false) : base(targetAircraft, ControllerAI, isProxy)
        {
            // The ATIS fields are only used if gaveAtisIndex is true, so their empty defaults
            // never reach a transmission.
            this.gaveAtisIndex = gaveAtisIndex;
            this.atisPhonetic = atisPhonetic;
            this.atisLetter = atisLetter;
            this.skipCallsignCheck = skipCallsignCheck;
        }

        /// <summary>
        /// Works in this order: fill the shared fields, pick the ATIS thanks and new-runway note,
        /// run one clearance builder for the IFR type, then add the closing readback-correct
        /// exchange. The builders read the fields set earlier, so those steps must come before the
        /// switch.
        /// </summary>
        public override Script GenerateScript()
        {
            // Read again on every call, so that a reused generator picks up the controller's
            // current data.
            commonData = ControllerAI.CommonData;
            commName = ControllerAI.CommDetails.commName;

            // Read once and used twice: it picks the hold-for-release handoff wording, and it
            // forces the full closing exchange even for a proxy.
            var plannedHoldForRelease = TargetAircraft.FlightPlan.holdForRelease;
            // OnScriptComplete is registered here and later reads the flags set in this method.
            var script = new Script(OnScriptComplete);

            // When the check is on, the first element is a pilot call whose evaluator must find
            // the callsign number (CallsignExact); the two controller phrases are registered on
            // that evaluator as its replies.
            if (!skipCallsignCheck)
            {
                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExact);
                evaluator.atcResponse.NewPhrase("Aircraft calling for clearance, say callsign.");
                evaluator.atcResponse.NewPhrase("I missed the callsign for that last clearance request, say again callsign.");
            }

            // Setup Texts

            destIcao = TargetAircraft.FlightPlan.planDestinationIcao;
            departIcao = TargetAircraft.FlightPlan.planDepartureIcao;
            // The destination name comes from the airport table by ICAO code and is formatted for
            // speech; the departure airport is found through ReturnAirportByIcao instead.
            destName = WordConverter.FormatAirportName(commonData.AirportData.AirportsByIcao[destIcao].name);
            squawk = TargetAircraft.FlightPlan.squawkCode;

            depatureAirport = commonData.AirportData.ReturnAirportByIcao(departIcao);

            // Departure data is regenerated only when the aircraft is not flagged for a new runway
            // in this clearance; when it is flagged, the existing plan is kept and the runway is
            // announced through tsNewRunwayAppend further down.
            if (!TargetAircraft.AircraftStateFlags.stateNewRunwayInIfrClearance)
            {
                // Get new depature info
                Singleton<FlightPlanningUtilities>.main.SetupDepartureRegeneration(depatureAirport, TargetAircraft, ControllerAI, false);
            }

            // A departure frequency counts whether the airport has a plain departure frequency or
            // a combined approach/departure one.
            hasDepartureComm = depatureAirport.hasDepartureFrequency || depatureAirport.hasApproachDepartureFrequency;
            var depFreqType = depatureAirport.GetDepartureFrequencyType();
            if (hasDepartureComm)
            {
                // This lookup uses the flight plan's departure runway, while the ground and tower
                // lookups below use the aircraft's assigned runway.
                departureComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(departIcao, depFreqType, ControllerAI.Region, commonData, TargetAircraft.FlightPlan.planDepartRunway);
            }

            // True when the controller itself works the airport's departure frequency type; then,
            // as with a center, departure is "with me" and no frequency is read out.
            bool isOwnAirport = ControllerAI.CommDetails.frequency == depFreqType;
            bool isCenter = ControllerAI.IsCenter;

            // Order of choice: controller is departure or center, then the airport's departure
            // frequency, then the nearest center frequency, then nothing.
            if (isOwnAirport || isCenter)
            {
                departureFullController = new TextSpeakPhrase("Departure with me.");
                departureFullPilot = new TextSpeakPhrase("Departure with you.");
            }
            else if (hasDepartureComm)
            {
                departureFullController = new TextSpeakPhrase("Departure frequency " + departureComm.text + ".", "Departure frequency " + departureComm.speak + ".");
                departureFullPilot = departureFullController;
            }
            else
            {
                // With no departure frequency at the airport, the center covering the aircraft's
                // position is used; if none is found, both departure sentences are empty and the
                // clearance just leaves that part out.
                var closestCenter = AirspaceData.GetFrequencyCenter(TargetAircraft.WorldPosition.worldCoord);
                if (closestCenter.IsEmpty)
                {
                    departureFullController = new TextSpeakPhrase(string.Empty);
                    departureFullPilot = new TextSpeakPhrase(string.Empty);
                }
                else
                {
                    // The center frequency is turned into text and speech by comm type alone, with
                    // no airport or runway.
                    var centerFreq = StringUtilities.ReturnTextSpeakFrequencyByComm(closestCenter.Frequency.ToString(), ControllerAI.Region);
                    departureFullController = new TextSpeakPhrase("Departure frequency " + centerFreq.text + ".", "Departure frequency " + centerFreq.speak + ".");
                    departureFullPilot = departureFullController;
                }
            }

            hasGroundComm = depatureAirport.hasGroundFrequency;
            hasTowerComm = depatureAirport.hasTowerFrequency;
            if (hasGroundComm)
            {
                groundComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(departIcao, Frequency.Ground, ControllerAI.Region, commonData, TargetAircraft.AircraftStateFlags.assignedRunway);
            }

            if (hasTowerComm)
            {
                towerComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(departIcao, Frequency.Tower, ControllerAI.Region, commonData, TargetAircraft.AircraftStateFlags.assignedRunway);
            }

            // GA aircraft get "start or taxi" in all three wordings; other aircraft get "push or
            // start", the long "pushback or engine start", and a capitalised "Push or start" for
            // sentence starts.
            string pushOrStart = TargetAircraft.AircraftPerformanceData.isGA ? "start or taxi" : "push or start";
            string pushOrStartLong = TargetAircraft.AircraftPerformanceData.isGA ? "start or taxi" : "pushback or engine start";
            string pushOrStartLongSpeak = TargetAircraft.AircraftPerformanceData.isGA ? "Start or taxi" : "Push or start";

            // Defaults to true; only the center branch without hold for release clears it.
            spokeGroundTower = true;
            // Order matters: center or hold-for-release is tested before proxy, so a proxy
            // hold-for-release still gets the hold-for-release wording.
            if (ControllerAI.IsCenter || plannedHoldForRelease)
            {
                if (plannedHoldForRelease)
                {
                    // Hold short
                    Airport airport = ControllerAI.Airport != null ? ControllerAI.Airport : TargetAircraft.ReturnClosestAirport();

                    // Airport comm call sign
                    TextSpeakPhrase independentComm = new TextSpeakPhrase();
                    string airportCommCallsign = string.Empty;

                    // Only a controller on the clearance frequency names a station in the
                    // hold-short request, and tower is chosen before departure; from any other
                    // frequency independentComm stays empty and no station is named.
                    if (ControllerAI.CommDetails.frequency == Frequency.Clearance)
                    {
                        if (hasTowerComm)
                        {
                            var departCommsDeatils = airport.ReturnCommDetailsByFrequency(Frequency.Tower, TargetAircraft.AircraftStateFlags.assignedRunway);
                            airportCommCallsign = WordConverter.ConvertFrequencyName(departCommsDeatils.commName, airport, departCommsDeatils, airport.region, false);
                            independentComm = towerComm;
                        }
                        else if (hasDepartureComm)
                        {
                            // For departure, the station name is built the same way from the
                            // airport's departure frequency type, then " departure" is appended.
                            var departCommsDeatils = airport.ReturnCommDetailsByFrequency(depatureAirport.GetDepartureFrequencyType(), TargetAircraft.AircraftStateFlags.assignedRunway);
                            airportCommCallsign = WordConverter.ConvertFrequencyName(departCommsDeatils.commName, airport, departCommsDeatils, airport.region, false);
                            airportCommCallsign += " departure";
                            independentComm = departureComm;
                        }
                    }

                    var runway = ReturnTsRunway();

                    // With no station found, only the runway is named. Example with runway 27 and
                    // a tower on 118.3: " Report holding short runway 27 with " + the tower
                    // callsign + " 118.3."
                    TextSpeakPhrase holdShortAppend = string.IsNullOrEmpty(independentComm.text)
                        ? new TextSpeakPhrase(" Report holding short runway " + runway.text + ".", " Report holding short runway " + runway.speak + ".")
                        : new TextSpeakPhrase(" Report holding short runway " + runway.text + " with " + airportCommCallsign + " " + independentComm.text + ".", " Report holding short runway " + runway.speak + " with " + airportCommCallsign + " " + independentComm.speak + ".");

                    // Example for an airliner: "Push or start at pilot's discretion. Hold for
                    // release." followed by the hold-short append.
                    groundFull = new TextSpeakPhrase(pushOrStartLongSpeak + " at pilot's discretion. Hold for release." + holdShortAppend.text, pushOrStartLongSpeak + " at pilot's discretion. Hold for release." + holdShortAppend.speak);
                }
                else
                {
                    // A center without hold for release gives no ground or tower instruction, so
                    // the closing transmission ends after "readback correct." and the handoff
                    // steps that follow are skipped.
                    spokeGroundTower = false;
                    groundFull = new TextSpeakPhrase(string.Empty);
                }
            }
            else if (IsProxy) // is proxy so do not tell go to tower / ground, script far too complicated
            {
                // The same wording is shown and spoken.
                groundFull = new TextSpeakPhrase("Pushback with me.");
            }
            else if (hasGroundComm)
            {
                // Unity's integer Random.Range leaves out the upper bound, so this gives 0 or 1
                // and each wording is picked about half the time.
                int groundTalkingType = UnityEngine.Random.Range(0, 2);
                if (groundTalkingType == 0)
                {
                    groundFull = new TextSpeakPhrase("Contact ground " + groundComm.text + " when ready for " + pushOrStart + ".", "Contact ground " + groundComm.speak + " when ready for " + pushOrStart + ".");
                }
                else
                {
                    groundFull = new TextSpeakPhrase("Contact ground " + groundComm.text + " when ready for " + pushOrStartLong + ".", "Contact ground " + groundComm.speak + " when ready for " + pushOrStartLong + ".");
                }
            }
            else if (hasTowerComm)
            {
                // Same even split as the ground case; tower is only used when the airport has no
                // ground frequency.
                int towerTalkingType = UnityEngine.Random.Range(0, 2);
                if (towerTalkingType == 0)
                {
                    groundFull = new TextSpeakPhrase("Contact tower " + towerComm.text + " when ready for " + pushOrStart + ".", "Contact tower " + towerComm.speak + " when ready for " + pushOrStart + ".");
                }
                else
                {
                    groundFull = new TextSpeakPhrase("Contact tower " + towerComm.text + " when ready for " + pushOrStartLong + ".", "Contact tower " + towerComm.speak + " when ready for " + pushOrStartLong + ".");
                }
            }
            else
            {
                // With no ground or tower frequency, the pilot may start at their discretion and
                // no frequency is named.
                groundFull = new TextSpeakPhrase(pushOrStartLongSpeak + " at pilot's discretion.");
            }

            // The phrase starts with a space and ends with a comma so it fits between the station
            // name's comma and " cleared to" or " expect runway". Example: "..., <station>, thanks
            // for information B, cleared to ...".
            if (gaveAtisIndex)
            {
                // Gives 0, 1 or 2; the value 0 falls to the final else, so each of the three
                // wordings comes up about a third of the time.
                int thanksForInfoType = UnityEngine.Random.Range(0, 3);
                if (thanksForInfoType == 1)
                {
                    thanksForAtis = new TextSpeakPhrase(" thanks for information " + atisLetter + ",", " thanks for information " + atisPhonetic + ",");
                }
                else if (thanksForInfoType == 2)
                {
                    thanksForAtis = new TextSpeakPhrase(" information " + atisLetter + " correct,", " information " + atisPhonetic + " correct,");
                }
                else
                {
                    thanksForAtis = new TextSpeakPhrase(" thanks for " + atisLetter + ",", " thanks for " + atisPhonetic + ",");
                }
            }

            // So, IFR script requires quite a few customizations
            // For example if the assigned runway is different it requires a custom depart runway
            // It also requires changing phraseology, for example for RNAV instead of gives you radar vectors

            tsNewRunwayAppend = new TextSpeakPhrase(string.Empty);
            // Reset just above, so a previous run's note never carries over; the flag is the same
            // one that stopped departure regeneration earlier in this method.
            if (TargetAircraft.AircraftStateFlags.stateNewRunwayInIfrClearance)
            {
                var tsRunway = ReturnTsRunway();
                tsNewRunwayAppend = new TextSpeakPhrase(" Expect runway " + tsRunway.text + ".", " Expect runway " + tsRunway.speak + ".");
            }

            // Each case adds the clearance and readback elements for its IFR type; any unlisted
            // value is treated as NoSid.
            var ifrType = TargetAircraft.AircraftStateFlags.ifrType;
            switch (ifrType)
            {
                case AircraftStateFlags.IfrType.RNavNoTopAltAndNoRestrictions:
                    RNavNoTopAltAndNoRestrictionsScript(ref script);
                    break;

                case AircraftStateFlags.IfrType.VectorsSid:
                    VectorsSidScript(ref script);
                    break;

                case AircraftStateFlags.IfrType.RNavHasTopAltAndHasRestrictions:
                    RNavHasTopAltAndHasRestrictionsScript(ref script);
                    break;

                case AircraftStateFlags.IfrType.RNavNoTopAltAndHasRestrictions:
                    RNavNoTopAltAndHasRestrictionsScript(ref script);
                    break;

                case AircraftStateFlags.IfrType.NoSid:
                default:
                    NoSidScript(ref script);
                    break;

            }

            // A plain proxy (not center, no hold for release) takes the short "call me back"
            // closing below; every other case takes the full handoff closing.
            if ((!IsProxy || ControllerAI.IsCenter) || plannedHoldForRelease)
            {
                atcComm = script.NewAtcCommunication(false);
                // groundFull may be empty, in which case the transmission ends at "readback
                // correct. " with nothing after it.
                atcComm.transmission.NewPhrase(callsignText + ", readback correct. " + groundFull.text, callsignSpoken + ", reedback correct. " + groundFull.speak);

                // The info box shows only the frequency the handoff actually named: ground if
                // present, otherwise tower, and additive is set on it together with the item.
                if (spokeGroundTower)
                {
                    if (hasGroundComm)
                    {
                        atcComm.infoBoxItemData.NewInfoBoxItem("Ground Frequency", groundComm.text);
                        atcComm.infoBoxItemData.additive = true;
                    }
                    else if (hasTowerComm)
                    {
                        atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", towerComm.text);
                        atcComm.infoBoxItemData.additive = true;
                    }
                }



                // The acknowledgement and its frequency check are added only when a handoff was
                // spoken, so the center case without hold for release ends on the controller's
                // transmission.
                if (spokeGroundTower)
                {
                    // Only add radio check if we spoke tower / ground
                    var signOff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData);
                    pilotComm = script.NewPilotCommunication(false);
                    action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
                    // In hold for release the pilot repeats the whole groundFull instruction,
                    // first letter capitalised, followed by the callsign and sign-off.
                    if (plannedHoldForRelease)
                    {
                        action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(groundFull.text) + ", " + callsignText + signOff + ".", StringUtilities.CapitalizeFirstInSentence(groundFull.speak) + ", " + callsignSpoken + signOff + ".");
                    }
                    else if (hasGroundComm)
                    {
                        // Two alternative readbacks are registered, a short "when ready" form and
                        // one naming the push or start wording.
                        action.transmission.NewPhrase("Ground " + groundComm.text + " when ready, " + callsignText + signOff + ".", "Ground " + groundComm.speak + " when ready, " + callsignSpoken + signOff + ".");
                        action.transmission.NewPhrase("Ground " + groundComm.text + " when ready for " + pushOrStartLong + ", " + callsignText + signOff + ".", "Ground " + groundComm.speak + " when ready for " + pushOrStartLong + ", " + callsignSpoken + signOff);
                    }
                    else if (hasTowerComm)
                    {
                        action.transmission.NewPhrase("Tower " + towerComm.text + " when ready, " + callsignText + signOff + ".", "Tower " + towerComm.speak + " when ready, " + callsignSpoken + signOff + ".");
                        action.transmission.NewPhrase("Tower " + towerComm.text + " when ready for " + pushOrStartLong + ", " + callsignText + signOff + ".", "Tower " + towerComm.speak + " when ready for " + pushOrStartLong + ", " + callsignSpoken + signOff);
                    }
                    else
                    {
                        // Reached when there is no ground or tower frequency and no hold for
                        // release, matching the discretion instruction chosen earlier.
                        action.transmission.NewPhrase("Startup and push at my discretion, " + callsignText + signOff + ".", "Startup and push at my discretion, " + callsignSpoken + signOff + ".");
                    }

                    // The frequency check follows the airport's frequencies, not the wording
                    // branch above, so with hold for release and a ground frequency the pilot's
                    // reply is still matched against the ground frequency.
                    if (hasGroundComm)
                    {
                        evaluator = action.parseEntry.NewEvaluator();
                        // RadioExact matches the frequency string itself; when it is missing the
                        // controller answers with the right frequency.
                        evaluator.NewKeyword(groundComm.text, KeywordParseRule.RadioExact);
                        evaluator.atcResponse.NewPhrase("Negative, ground on " + groundComm.text + ".", "Negative, ground on " + groundComm.speak + ".");
                    }
                    else if (hasTowerComm)
                    {
                        evaluator = action.parseEntry.NewEvaluator();
                        evaluator.NewKeyword(towerComm.text, KeywordParseRule.RadioExact);
                        evaluator.atcResponse.NewPhrase("Negative, tower on " + towerComm.text + ".", "Negative, tower on " + towerComm.speak + ".");
                    }
                    else
                    {
                        // With no frequency to check, any pilot reply is accepted for this
                        // acknowledgement.
                        action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join).passOnAnyResponse = true;
                    }
                }
            }
            else
            {
                // is proxy
                atcComm = script.NewAtcCommunication(false);
                // A proxy is told to call back, not to change frequency, so no frequency is set
                // for tuning.
                atcComm.transmission.NewPhrase(callsignText + ", readback correct. Call me back when ready for " + pushOrStartLong + ".", callsignSpoken + ", reedback correct. Call me back when ready for " + pushOrStartLong + ".");

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
                action.transmission.NewPhrase("Roger that, " + callsignText + ".", "Roger that, " + callsignSpoken + ".");
                action.transmission.NewPhrase("Wilco, " + callsignText + ".", "Wilco, " + callsignSpoken + ".");
                // Any reply is accepted, since this acknowledgement carries nothing to check.
                action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join).passOnAnyResponse = true;
            }

            // The returned script holds the elements in the order they were created here and in
            // the builder.
            return script;
        }

        // No SID, radar vectors to the first fix
        private Script NoSidScript(ref Script script)
        {
            // Setup Clearance Text
            string initialFix = TargetAircraft.FlightPlan.firstFixInFp.nameId.ToUpper(); // Sequenced 1
            // The displayed fix is the raw name in upper case; the spoken form comes from the
            // waypoint converter and is used in the speech and the ICAO info box.
            string initialFixSpoken = WordConverter.ConvertWaypoint(TargetAircraft.FlightPlan.firstFixInFp, ControllerAI.CommonData).ToUpper();

            int initialClimbAlt = TargetAircraft.FlightPlan.planInitialClimbAltFeet;
            // The transition altitude and cruise level are stored as strings and parsed here;
            // int.Parse throws on a non-numeric value.
            var tafl = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);
            int cruiseAlt = int.Parse(TargetAircraft.FlightPlan.planCruiseLevelFeet);
            // Two forms of the same altitude: the plain one is spoken and shown, and the one built
            // with the extra true argument is only used as readback keywords.
            TextSpeakPhrase initialLvl = StringUtilities.ReturnAltitudeDynamic(initialClimbAlt, tafl, depatureAirport.region, out _);
            TextSpeakPhrase initialLvlMaintain = StringUtilities.ReturnAltitudeDynamic(initialClimbAlt, tafl, depatureAirport.region, out _, true);

            TextSpeakPhrase cruiseLvl = StringUtilities.ReturnAltitudeDynamic(cruiseAlt, tafl, depatureAirport.region, out _);

            // Only the FAA branch uses this phrase.
            var fpClearanceText = ControllerAI.Region == Phraseology.FAA ? "then as filed" : "then flight planned route";

            if (ControllerAI.Region == Phraseology.FAA)
            {
                // "Expect" a cruise level is only given when it differs from the initial climb;
                // for example, a 5000 ft initial climb and a 35000 ft cruise give "Expect" plus
                // the cruise level and "10 minutes after departure".
                TextSpeakPhrase expectFl = initialClimbAlt == cruiseAlt ? new TextSpeakPhrase(string.Empty) : new TextSpeakPhrase("Expect " + cruiseLvl.text + " 10 minutes after departure. ", "Expect " + cruiseLvl.speak + ", ten minutes after departure. ");
                atcComm = script.NewAtcCommunication(false);
                // Assembled as: callsign, station, optional ATIS thanks, "cleared to" destination,
                // optional new-runway note, radar vectors to the fix, route phrase, maintain,
                // optional expect level, departure sentence, squawk. The spoken version uses the
                // spoken fix.
                atcComm.transmission.NewPhrase(callsignText + ", " + commName + "," + thanksForAtis.text + " cleared to " + destName + "." + tsNewRunwayAppend.text + " Radar vectors " + initialFix + ", " + fpClearanceText + ". Maintain " + initialLvl.text + ". " + expectFl.text + departureFullController.text + " Squawk " + squawk + ".", callsignSpoken + ", " + commName + "," + thanksForAtis.speak + " cleared to " + destName + "." + tsNewRunwayAppend.speak + " Radar vectors " + initialFixSpoken + ", " + fpClearanceText + ". Maintain " + initialLvl.speak + ". " + expectFl.speak + departureFullController.speak + " Squawk " + squawk + ".");

                // The runway info box comes from the flight plan's departure runway, whether or
                // not a new runway was announced.
                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", ReturnTsRunway().text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Radar Vectors", initialFix);
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", initialLvl.text);
                if (hasDepartureComm)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Departure Frequency", departureComm.text);
                }
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);

                pilotComm = script.NewPilotCommunication(false);
                // Allows up to four failed readback attempts for this element.
                pilotComm.maxFailureCountOverride = 4;
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr);
                // The expected readback mirrors the clearance without the callsign at the start,
                // using the pilot's departure sentence, with the callsign at the end.
                action.transmission.NewPhrase("Cleared to " + destName + "." + tsNewRunwayAppend.text + " Radar vectors " + initialFix + ", " + fpClearanceText + ". Maintain " + initialLvl.text + ". " + expectFl.text + departureFullPilot.text + " Squawk " + squawk + ", " + callsignText + ".", "Cleared to " + destName + "." + tsNewRunwayAppend.speak + " Radar vectors " + initialFixSpoken + ", " + fpClearanceText + ". Maintain " + initialLvl.speak + ". " + expectFl.speak + departureFullPilot.speak + " Squawk " + squawk + ", " + callsignSpoken + ".");

                // Each evaluator covers one part of the readback: its keywords are what is looked
                // for, and its atcResponse is the controller's correction when that part is
                // missing.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("radar vectors", KeywordParseRule.Exact);
                evaluator.NewKeyword("radar vector", KeywordParseRule.Exact);
                evaluator.NewKeyword("then", KeywordParseRule.Exact);
                evaluator.NewKeyword("filed", KeywordParseRule.Exact);
                // The correction always says "then as filed", the FAA route phrase.
                evaluator.atcResponse.NewPhrase("radar vectors " + initialFixSpoken + ", then as filed");

                // The altitude is accepted as an exact phrase with "maintain" or as a bare number
                // matched by NumericExact, using the keyword form of the level.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("maintain " + initialLvlMaintain.text, KeywordParseRule.Exact);
                evaluator.NewKeyword(initialLvlMaintain.text, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase("maintain " + initialLvl.text, "maintain " + initialLvl.speak);

                // The departure frequency is only checked when the airport has one; the center
                // fallback frequency is not checked.
                if (hasDepartureComm)
                {
                    evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                    evaluator.NewKeyword("departure frequency " + departureComm.text, KeywordParseRule.Exact);
                    evaluator.NewKeyword(departureComm.text, KeywordParseRule.RadioExact);
                    evaluator.atcResponse.NewPhrase("departure frequency " + departureComm.text, "departure frequency " + departureComm.speak);
                }

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("squawk " + squawk, KeywordParseRule.Exact);
                evaluator.NewKeyword(squawk, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase("squawk " + squawk);
            }
            else if (ControllerAI.Region == Phraseology.ICAO)
            {
                // The ICAO clearance gives an expected runway, a climb on the runway centreline
                // and expected vectors; there is no destination, departure sentence or new-runway
                // note.
                var runway = ReturnTsRunway();
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", " + commName + "," + thanksForAtis.text + " expect runway " + runway.text + ". Climb " + initialLvl.text + " on runway centerline, then expect radar vectors " + initialFixSpoken + ". Squawk " + squawk + ".", callsignSpoken + ", " + commName + "," + thanksForAtis.speak + "  expect runway " + runway.speak + ". Climb " + initialLvl.speak + " on runway centerline, then expect radar vectors " + initialFixSpoken + ". Squawk " + squawk + ".");

                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", ReturnTsRunway().text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", initialLvl.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Radar Vectors", initialFixSpoken);
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);

                pilotComm = script.NewPilotCommunication(false);
                pilotComm.maxFailureCountOverride = 4;
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr);
                // The readback ends with the callsign after a full stop.
                action.transmission.NewPhrase("Expect runway " + runway.text + ". Climb " + initialLvl.text + " on runway centerline, then expect radar vectors " + initialFixSpoken + ". Squawk " + squawk + ". " + callsignText, "Expect runway " + runway.speak + ". Climb " + initialLvl.speak + " on runway centerline, then expect radar vectors " + initialFixSpoken + ". Squawk " + squawk + ". " + callsignSpoken);

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("expect", KeywordParseRule.Exact);
                evaluator.NewKeyword("vectors", KeywordParseRule.Exact);
                evaluator.NewKeyword("radar vectors", KeywordParseRule.Exact);
                evaluator.NewKeyword("radar vector", KeywordParseRule.Exact);
                evaluator.atcResponse.NewPhrase("expect radar vectors " + initialFixSpoken);

                // The keywords use "maintain" even though the ICAO clearance says "climb"; the
                // correction says "climb".
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("maintain " + initialLvlMaintain.text, KeywordParseRule.Exact);
                evaluator.NewKeyword(initialLvlMaintain.text, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase("climb " + initialLvl.text, "climb " + initialLvl.speak);

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("squawk " + squawk, KeywordParseRule.Exact);
                evaluator.NewKeyword(squawk, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase("squawk " + squawk);
            }

            // The initial climb altitude becomes the assigned altitude after the region branches,
            // so it is set even when no clearance was added.
            TargetAircraft.AircraftStateFlags.assignedAltitude = initialClimbAlt;
            return script;
        }

        // Vectors / SID top alt, has restrictions
        private Script VectorsSidScript(ref Script script)
        {
            // Setup Clearance Text
            TextSpeakPhrase sidName = TargetAircraft.FlightPlan.assignedSid.ProcedureName;
            TextSpeakPhrase transitionName = TargetAircraft.FlightPlan.assignedSid.TransitionName;
            // An empty transition name only leaves out the Transition info box; the FAA clearance
            // text still puts transitionName into the sentence.
            bool hasTransition = !string.IsNullOrEmpty(transitionName.text); // los angeles special case

            int initialClimbAlt = TargetAircraft.FlightPlan.planInitialClimbAltFeet;
            var tafl = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);
            TextSpeakPhrase initialLvl = StringUtilities.ReturnAltitudeDynamic(initialClimbAlt, tafl, depatureAirport.region, out _);
            TextSpeakPhrase initialLvlMaintain = StringUtilities.ReturnAltitudeDynamic(initialClimbAlt, tafl, depatureAirport.region, out _, true);

            if (ControllerAI.Region == Phraseology.FAA)
            {
                atcComm = script.NewAtcCommunication(false);
                // Example shape: "<callsign>, <station>, cleared to <dest>. <SID> departure radar
                // vectors <transition>, then as filed. Maintain <level>. <departure sentence>
                // Squawk <code>."
                atcComm.transmission.NewPhrase(callsignText + ", " + commName + "," + thanksForAtis.text + " cleared to " + destName + "." + tsNewRunwayAppend.text + " " + sidName.text + " departure radar vectors " + transitionName.text + ", then as filed. Maintain " + initialLvl.text + ". " + departureFullController.text + " Squawk " + squawk + ".", callsignSpoken + ", " + commName + "," + thanksForAtis.speak + " cleared to " + destName + "." + tsNewRunwayAppend.speak + " " + sidName.speak + " departure radar vectors " + transitionName.speak + ", then as filed. Maintain " + initialLvl.speak + ". " + departureFullController.speak + " Squawk " + squawk + ".");

                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", ReturnTsRunway().text);
                atcComm.infoBoxItemData.NewInfoBoxItem("SID", sidName.text);
                if (hasTransition)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Transition", transitionName.text);
                }
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", initialLvl.text);
                if (hasDepartureComm)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Departure Frequency", departureComm.text);
                }
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);


                pilotComm = script.NewPilotCommunication(false);
                pilotComm.maxFailureCountOverride = 4;
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr);
                // The pilot readback repeats the clearance and ends with the callsign.
                action.transmission.NewPhrase("Cleared to " + destName + "." + tsNewRunwayAppend.text + " " + sidName.text + " departure radar vectors " + transitionName.text + ", then as filed. Maintain " + initialLvl.text + ". " + departureFullPilot.text + " Squawk " + squawk + ", " + callsignText + ".", "Cleared to " + destName + "." + tsNewRunwayAppend.speak + " " + sidName.speak + " departure radar vectors " + transitionName.speak + ", then as filed. Maintain " + initialLvl.speak + ". " + departureFullPilot.speak + " Squawk " + squawk + ", " + callsignSpoken );

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("radar vectors", KeywordParseRule.Exact);
                evaluator.NewKeyword("radar vector", KeywordParseRule.Exact);
                evaluator.NewKeyword("then", KeywordParseRule.Exact);
                evaluator.NewKeyword("filed", KeywordParseRule.Exact);
                // The correction repeats the SID, the vectors and "then as filed".
                evaluator.atcResponse.NewPhrase(sidName.text + " departure radar vectors " + transitionName.text + ", then as filed.", sidName.speak + " departure radar vectors " + transitionName.speak + ", then as filed.");

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("maintain " + initialLvlMaintain.text, KeywordParseRule.Exact);
                evaluator.NewKeyword(initialLvlMaintain.text, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase("maintain " + initialLvl.text, "maintain " + initialLvl.speak);

                if (hasDepartureComm)
                {
                    evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                    evaluator.NewKeyword("departure frequency " + departureComm.text, KeywordParseRule.Exact);
                    evaluator.NewKeyword(departureComm.text, KeywordParseRule.RadioExact);
                    evaluator.atcResponse.NewPhrase("departure frequency " + departureComm.text, "departure frequency " + departureComm.speak );
                }

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("squawk " + squawk, KeywordParseRule.Exact);
                evaluator.NewKeyword(squawk, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase("squawk " + squawk);
            }
            else if (ControllerAI.Region == Phraseology.ICAO)
            {
                // ICAO wording has no altitude, so only the squawk is checked in the readback.
                var runway = ReturnTsRunway();
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", " + commName + "," + thanksForAtis.text + " expect runway " + runway.text + ", " + sidName.text + " departure. Squawk " + squawk + ".", callsignSpoken + ", " + commName + "," + thanksForAtis.speak + " expect runway " + runway.speak + ", " + sidName.speak + " departure. Squawk " + squawk + ".");

                // The ICAO branch uses the runway fetched above for the info box.
                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", runway.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("SID", sidName.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);

                pilotComm = script.NewPilotCommunication(false);
                pilotComm.maxFailureCountOverride = 4;
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr);
                // The ICAO readback expected here is just the SID and squawk plus the callsign;
                // the runway is not part of it.
                action.transmission.NewPhrase(sidName.text + " departure. Squawk " + squawk + ", " + callsignText + ".", sidName.speak + " departure. Squawk " + squawk + ", " + callsignSpoken);

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("squawk " + squawk, KeywordParseRule.Exact);
                evaluator.NewKeyword(squawk, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase("squawk " + squawk);
            }

            // As in the other builders, the initial climb altitude is assigned for both regions.
            TargetAircraft.AircraftStateFlags.assignedAltitude = initialClimbAlt;
            return script;
        }

        // RNAV with sid top alt, has restrictions
        private Script RNavHasTopAltAndHasRestrictionsScript(ref Script script)
        {
            // Setup Clearance Text
            TextSpeakPhrase sidAndTransitionName = ReturnSidAndX();

            TextSpeakPhrase sidName = TargetAircraft.FlightPlan.assignedSid.ProcedureName;
            TextSpeakPhrase transitionName = TargetAircraft.FlightPlan.assignedSid.TransitionName;
            bool hasTransition = !string.IsNullOrEmpty(transitionName.text); // los angeles special case

            if (ControllerAI.Region == Phraseology.FAA)
            {
                atcComm = script.NewAtcCommunication(false);
                // Unlike the other builders, no altitude is read out and there is no Altitude
                // Clearance info box; the climb follows the SID.
                atcComm.transmission.NewPhrase(callsignText + ", " + commName + "," + thanksForAtis.text + " cleared to " + destName + "." + tsNewRunwayAppend.text + " " + sidAndTransitionName.text + ", then as filed. Climb via SID. " + departureFullController.text + " Squawk " + squawk + ".", callsignSpoken + ", " + commName + "," + thanksForAtis.speak + " cleared to " + destName + "." + tsNewRunwayAppend.speak + " " + sidAndTransitionName.speak + ", then as filed. Climb via SID. " + departureFullController.speak + " Squawk " + squawk + ".");

                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", ReturnTsRunway().text);
                atcComm.infoBoxItemData.NewInfoBoxItem("SID", sidName.text);
                if (hasTransition)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Transition", transitionName.text);
                }
                if (hasDepartureComm)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Departure Frequency", departureComm.text);
                }
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);


                pilotComm = script.NewPilotCommunication(false);
                pilotComm.maxFailureCountOverride = 4;
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr);
                action.transmission.NewPhrase("Cleared to " + destName + "." + tsNewRunwayAppend.text + " " + sidAndTransitionName.text + ", then as filed. Climb via SID. " + departureFullPilot.text + " Squawk " + squawk + ". " + callsignText + ".", "Cleared to " + destName + "." + tsNewRunwayAppend.speak + " " + sidAndTransitionName.speak + ", then as filed. Climb via SID. " + departureFullPilot.speak + " Squawk " + squawk + ". " + callsignSpoken);

                // "then as filed", "then" and "filed" are all keywords of one evaluator, and the
                // correction repeats the SID phrase with "then as filed".
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("then as filed", KeywordParseRule.Exact);
                evaluator.NewKeyword("then", KeywordParseRule.Exact);
                evaluator.NewKeyword("filed", KeywordParseRule.Exact);
                evaluator.atcResponse.NewPhrase(sidAndTransitionName.text + ", then as filed", sidAndTransitionName.speak + ", then as filed");

                // "climb via sid" is checked in its own evaluator, so a missing climb instruction
                // gets its own correction.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("climb via sid", KeywordParseRule.Exact);
                evaluator.NewKeyword("climb", KeywordParseRule.Exact);
                evaluator.atcResponse.NewPhrase("climb via sid");

                if (hasDepartureComm)
                {
                    evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                    evaluator.NewKeyword("departure frequency " + departureComm.text, KeywordParseRule.Exact);
                    evaluator.NewKeyword(departureComm.text, KeywordParseRule.RadioExact);
                    evaluator.atcResponse.NewPhrase("departure frequency " + departureComm.text, "departure frequency " + departureComm.speak );
                }

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("squawk " + squawk, KeywordParseRule.Exact);
                evaluator.NewKeyword(squawk, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase("squawk " + squawk);

                // In the FAA case the assigned altitude is the plan's departure altitude, not the
                // initial climb altitude.
                TargetAircraft.AircraftStateFlags.assignedAltitude = TargetAircraft.FlightPlan.planDepartureAltFeet;
            }
            else if (ControllerAI.Region == Phraseology.ICAO)
            {
                // The empty phrase as the last argument tells ReturnStandardICAOClearance to add
                // no "initial climb to" clause.
                ReturnStandardICAOClearance(ref script, sidAndTransitionName, sidName, transitionName.text, hasTransition, new TextSpeakPhrase(string.Empty));

                // ICAO assigns the SID's lowest altitude restriction when there are restrictions,
                // otherwise the parsed cruise level.
                if (TargetAircraft.FlightPlan.assignedSid.HasAltitudeRestrictions)
                {
                    TargetAircraft.AircraftStateFlags.assignedAltitude = TargetAircraft.FlightPlan.assignedSid.ReturnLowestAltRestriction();
                }
                else
                {
                    var cruiseAlt = int.Parse(TargetAircraft.FlightPlan.planCruiseLevelFeet);
                    TargetAircraft.AircraftStateFlags.assignedAltitude = cruiseAlt;
                }
            }

            return script;
        }

        // RNAV without sid top alt, has restrictions
        private Script RNavNoTopAltAndHasRestrictionsScript(ref Script script)
        {
            // Setup Clearance Text
            TextSpeakPhrase sidAndTransitionName = ReturnSidAndX();

            TextSpeakPhrase sidName = TargetAircraft.FlightPlan.assignedSid.ProcedureName;
            TextSpeakPhrase transitionName = TargetAircraft.FlightPlan.assignedSid.TransitionName;
            bool hasTransition = !string.IsNullOrEmpty(transitionName.text); // los angeles special case

            int initialClimbAlt = TargetAircraft.FlightPlan.planInitialClimbAltFeet;

            var tafl = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);

            // Both altitude forms feed only the FAA branch; the ICAO branch below does not use
            // them.
            TextSpeakPhrase initialLvl = StringUtilities.ReturnAltitudeDynamic(initialClimbAlt, tafl, depatureAirport.region, out _);
            TextSpeakPhrase initialLvlMaintain = StringUtilities.ReturnAltitudeDynamic(initialClimbAlt, tafl, depatureAirport.region, out _, true);

            if (ControllerAI.Region == Phraseology.FAA)
            {
                atcComm = script.NewAtcCommunication(false);
                // The "except maintain" clause is the difference from the no-restrictions
                // builder's plain "Maintain".
                atcComm.transmission.NewPhrase(callsignText + ", " + commName + "," + thanksForAtis.text + " cleared to " + destName + "." + tsNewRunwayAppend.text + " " + sidAndTransitionName.text + ", then as filed. Climb via SID except maintain " + initialLvl.text + ". " + departureFullController.text + " Squawk " + squawk + ".", callsignSpoken + ", " + commName + "," + thanksForAtis.speak + " cleared to " + destName + "." + tsNewRunwayAppend.speak + " " + sidAndTransitionName.speak + ", then as filed. Climb via SID except maintain " + initialLvl.speak + ". " + departureFullController.speak + " Squawk " + squawk + ".");

                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", ReturnTsRunway().text);
                atcComm.infoBoxItemData.NewInfoBoxItem("SID", sidName.text);
                if (hasTransition)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Transition", transitionName.text);
                }
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", initialLvl.text);
                if (hasDepartureComm)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Departure Frequency", departureComm.text);
                }
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);


                pilotComm = script.NewPilotCommunication(false);
                pilotComm.maxFailureCountOverride = 4;
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr);
                action.transmission.NewPhrase("Cleared to " + destName + "." + tsNewRunwayAppend.text + " " + sidAndTransitionName.text + ", then as filed. Climb via SID except maintain " + initialLvl.text + ". " + departureFullPilot.text + " Squawk " + squawk + ". " + callsignText + ".", "Cleared to " + destName + "." + tsNewRunwayAppend.speak + " " + sidAndTransitionName.speak + ", then as filed. Climb via SID except maintain " + initialLvl.speak + ". " + departureFullPilot.speak + " Squawk " + squawk + ". " + callsignSpoken );

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("then as filed", KeywordParseRule.Exact);
                evaluator.NewKeyword("then", KeywordParseRule.Exact);
                evaluator.NewKeyword("filed", KeywordParseRule.Exact);
                evaluator.atcResponse.NewPhrase(sidAndTransitionName.text + ", then as filed", sidAndTransitionName.speak + ", then as filed");

                // The level is matched as in the other builders, but the correction gives the
                // whole "climb via SID except maintain" clause.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("maintain " + initialLvlMaintain.text, KeywordParseRule.Exact);
                evaluator.NewKeyword(initialLvlMaintain.text, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase("climb via SID except maintain " + initialLvl.text, "climb via SID except maintain " + initialLvl.speak );

                if (hasDepartureComm)
                {
                    evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                    evaluator.NewKeyword("departure frequency " + departureComm.text, KeywordParseRule.Exact);
                    evaluator.NewKeyword(departureComm.text, KeywordParseRule.RadioExact);
                    evaluator.atcResponse.NewPhrase("departure frequency " + departureComm.text, "departure frequency " + departureComm.speak );
                }

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("squawk " + squawk, KeywordParseRule.Exact);
                evaluator.NewKeyword(squawk, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase("squawk " + squawk);
            }
            else if (ControllerAI.Region == Phraseology.ICAO)
            {
                // The initial climb is left out of the ICAO clearance here, yet the initial climb
                // altitude is still assigned below.
                ReturnStandardICAOClearance(ref script, sidAndTransitionName, sidName, transitionName.text, hasTransition, new TextSpeakPhrase(string.Empty));
            }

            TargetAircraft.AircraftStateFlags.assignedAltitude = initialClimbAlt;
            return script;
        }

        // RNAV without sid top alt, no restrictions
        private Script RNavNoTopAltAndNoRestrictionsScript(ref Script script)
        {
            // Setup Clearance Text
            TextSpeakPhrase sidAndTransitionName = ReturnSidAndX();

            TextSpeakPhrase sidName = TargetAircraft.FlightPlan.assignedSid.ProcedureName;
            TextSpeakPhrase transitionName = TargetAircraft.FlightPlan.assignedSid.TransitionName;
            bool hasTransition = !string.IsNullOrEmpty(transitionName.text); // los angeles special case

            int initialClimbAlt = TargetAircraft.FlightPlan.planInitialClimbAltFeet;

            var tafl = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);

            TextSpeakPhrase initialLvl = StringUtilities.ReturnAltitudeDynamic(initialClimbAlt, tafl, depatureAirport.region, out _);
            TextSpeakPhrase initialLvlMaintain = StringUtilities.ReturnAltitudeDynamic(initialClimbAlt, tafl, depatureAirport.region, out _, true);

            if (ControllerAI.Region == Phraseology.FAA)
            {
                atcComm = script.NewAtcCommunication(false);
                // Same shape as the restricted builder, with "Maintain" instead of "Climb via SID
                // except maintain".
                atcComm.transmission.NewPhrase(callsignText + ", " + commName + "," + thanksForAtis.text + " cleared to " + destName + "." + tsNewRunwayAppend.text + " " + sidAndTransitionName.text + ", then as filed. Maintain " + initialLvl.text + ". " + departureFullController.text + " Squawk " + squawk + ".", callsignSpoken + ", " + commName + "," + thanksForAtis.speak + " cleared to " + destName + "." + tsNewRunwayAppend.speak + " " + sidAndTransitionName.speak + ", then as filed. Maintain " + initialLvl.speak + ". " + departureFullController.speak + " Squawk " + squawk + ".");

                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", ReturnTsRunway().text);
                atcComm.infoBoxItemData.NewInfoBoxItem("SID", sidName.text);
                if (hasTransition)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Transition", transitionName.text);
                }
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", initialLvl.text);
                if (hasDepartureComm)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Departure Frequency", departureComm.text);
                }
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);

                pilotComm = script.NewPilotCommunication(false);
                pilotComm.maxFailureCountOverride = 4;
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr);
                action.transmission.NewPhrase("Cleared to " + destName + "." + tsNewRunwayAppend.text + " " + sidAndTransitionName.text + ", then as filed. Maintain " + initialLvl.text + ". " + departureFullPilot.text + " Squawk " + squawk + ". " + callsignText + ".", "Cleared to " + destName + "." + tsNewRunwayAppend.speak + " " + sidAndTransitionName.speak + ", then as filed. Maintain " + initialLvl.speak + ". " + departureFullPilot.speak + " Squawk " + squawk + ". " + callsignSpoken);

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("then as filed", KeywordParseRule.Exact);
                evaluator.NewKeyword("then", KeywordParseRule.Exact);
                evaluator.NewKeyword("filed", KeywordParseRule.Exact);
                evaluator.atcResponse.NewPhrase(sidAndTransitionName.text + ", then as filed", sidAndTransitionName.speak + ", then as filed");

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("maintain " + initialLvlMaintain.text, KeywordParseRule.Exact);
                evaluator.NewKeyword(initialLvlMaintain.text, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase("maintain " + initialLvl.text, "maintain " + initialLvl.speak );

                if (hasDepartureComm)
                {
                    evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                    evaluator.NewKeyword("departure frequency " + departureComm.text, KeywordParseRule.Exact);
                    evaluator.NewKeyword(departureComm.text, KeywordParseRule.RadioExact);
                    evaluator.atcResponse.NewPhrase("departure frequency " + departureComm.text, "departure frequency " + departureComm.speak );
                }

                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("squawk " + squawk, KeywordParseRule.Exact);
                evaluator.NewKeyword(squawk, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase("squawk " + squawk);
            }
            else if (ControllerAI.Region == Phraseology.ICAO)
            {
                // This is the only builder that passes a real altitude to the shared ICAO
                // clearance.
                ReturnStandardICAOClearance(ref script, sidAndTransitionName, sidName, transitionName.text, hasTransition, initialLvl);
            }

            TargetAircraft.AircraftStateFlags.assignedAltitude = initialClimbAlt;
            return script;
        }



        /// <summary>
        /// Runs when the Script finishes. It only acts when a ground or tower handoff was spoken
        /// and the generator is not a proxy, and it tunes to the same frequency the closing
        /// exchange named: ground first, otherwise tower.
        /// </summary>
        public override void OnScriptComplete()
        {
            // The center case without hold for release named no frequency, so there is nothing to
            // tune.
            if (spokeGroundTower == false)
            {
                return;
            }

            if (IsProxy)
            {
                return;
            }

            // The frequency text is passed as is; if there is neither ground nor tower, nothing is
            // tuned.
            if (hasGroundComm)
            {
                ControllerAI.TryAutoTuneRadio(TargetAircraft, groundComm.text);
            }
            else if (hasTowerComm)
            {
                ControllerAI.TryAutoTuneRadio(TargetAircraft, towerComm.text);
            }
        }

        /// <summary>
        /// Shared ICAO clearance for the RNAV builders: expect runway, the SID phrase, an optional
        /// initial climb, and squawk; only the squawk is checked in the readback. An empty
        /// tsInitialAlt means no climb clause.
        /// </summary>
        private void ReturnStandardICAOClearance(ref Script script, TextSpeakPhrase sidAndX, TextSpeakPhrase tsSidName, string sidXName, bool hasX, TextSpeakPhrase tsInitialAlt)
        {
            TextSpeakPhrase runway = ReturnTsRunway();
            // The empty branch keeps the empty phrase, so concatenating it below adds nothing.
            if (string.IsNullOrEmpty(tsInitialAlt.text))
            {
                // no initial alt
            }
            else
            {
                // Wraps a given altitude so it follows the SID phrase directly, for example "...
                // RNAV SID departure, initial climb to 5000 feet" once the level text is inserted.
                tsInitialAlt = new TextSpeakPhrase(", initial climb to " + tsInitialAlt.text, ", initial climb to " + tsInitialAlt.speak);
            }

            atcComm = script.NewAtcCommunication(false);
            // Example shape: "<callsign>, <station>, expect runway <rwy>, <SID phrase><climb
            // clause>. Squawk <code>." The new-runway note is not used in ICAO wording.
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + "," + thanksForAtis.text + " expect runway " + runway.text + ", " + sidAndX.text + tsInitialAlt.text + ". Squawk " + squawk + ".", callsignSpoken + ", " + commName + "," + thanksForAtis.speak + " expect runway " + runway.speak + ", " + sidAndX.speak + tsInitialAlt.speak + ". Squawk " + squawk + ".");

            atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", runway.text);
            // The info box shows the SID and transition names separately, even though the
            // transmission uses the joined phrase.
            atcComm.infoBoxItemData.NewInfoBoxItem("SID", tsSidName.text);
            if (hasX)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Transition", sidXName);
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);

            pilotComm = script.NewPilotCommunication(false);
            pilotComm.maxFailureCountOverride = 4;
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr);
            // The expected readback is only the SID phrase and squawk plus the callsign; the
            // runway and climb clause are not included.
            action.transmission.NewPhrase(sidAndX.text + ". Squawk " + squawk + ". " + callsignText + ".", sidAndX.speak + ". Squawk " + squawk + ". " + callsignSpoken);

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword("squawk " + squawk, KeywordParseRule.Exact);
            evaluator.NewKeyword(squawk, KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase("squawk " + squawk);

        }

        /// <summary>
        /// Always uses the flight plan's departure runway, turned into text and speech for the
        /// controller's region.
        /// </summary>
        private TextSpeakPhrase ReturnTsRunway()
        {
            string rwy = TargetAircraft.FlightPlan.planDepartRunway;
            var region = ControllerAI.Region;
            return ScriptCommon.ReturnTextSpeakRunway(rwy, region);
        }

        /// <summary>
        /// Builds the SID phrase: with a transition, "&lt;SID&gt; departure, [with the
        /// ]&lt;transition&gt; transition"; without one, "&lt;SID&gt; departure". With no SID at
        /// all, both strings are empty.
        /// </summary>
        private TextSpeakPhrase ReturnSidAndX()
        {
            bool hasSid = TargetAircraft.FlightPlan.planHasSid;
            // A transition only counts when there is a SID and its transition name is not empty.
            bool hasX = hasSid && !string.IsNullOrEmpty(TargetAircraft.FlightPlan.assignedSid.TransitionName.text); // los angeles special case

            StringBuilder sbResult = new StringBuilder();
            StringBuilder sbResultSpeak = new StringBuilder();

            if (hasSid && hasX)
            {
                string sidName = TargetAircraft.FlightPlan.assignedSid.ProcedureName.text;
                string sidNameSpeak = TargetAircraft.FlightPlan.assignedSid.ProcedureName.speak;
                TextSpeakPhrase xName = TargetAircraft.FlightPlan.assignedSid.TransitionName;

                // Add 'with' sometimes
                string randomWithStr = UnityEngine.Random.Range(0, 2) == 0 ? "with the " : string.Empty;

                sbResult.Append(sidName);
                sbResult.Append(" departure, " + randomWithStr + xName.text + " transition");

                sbResultSpeak.Append(sidNameSpeak);
                sbResultSpeak.Append(" departure, " + randomWithStr + xName.speak + " transition");

            }
            else if (hasSid && !hasX)
            {
                string sidName = TargetAircraft.FlightPlan.assignedSid.ProcedureName.text;
                string sidNameSpeak = TargetAircraft.FlightPlan.assignedSid.ProcedureName.speak;

                sbResult.Append(sidName + " departure");
                sbResultSpeak.Append(sidNameSpeak + " departure");
            }

            // The text and speech builders are filled in step, so both parts describe the same SID
            // and transition.
            return new TextSpeakPhrase(sbResult.ToString(), sbResultSpeak.ToString());
        }
    }
}
