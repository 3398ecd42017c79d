/*
 * Static helpers shared by the script generators: action name constants, randomly varied phrase
 * fragments, keyword sets for parsing readbacks, and builders for descent and vector instructions.
 * The random helpers use UnityEngine.Random.Range with an integer upper bound that is excluded, so
 * Range(0, 3) gives 0, 1 or 2. ReturnVectorInstruction writes spoken-state flags on the aircraft
 * while it assembles heading, localizer, altitude and speed clauses. Calling it therefore changes
 * what later calls will say.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Serialization;

namespace AICommunicationSystem
{
    public class ScriptCommon
    {
        // Actions
        public static readonly string acknowledgeInstruction = "Acknowledge Instruction";
        public static readonly string announceOnFreq = "Announce On Frequency";
        public static readonly string taxiReadback = "Readback Taxi Instruction";
        public static readonly string handoff = "Acknowledge Handoff";
        public static readonly string takeoff = "Acknowledge Takeoff Clearance";
        public static readonly string landing = "Acknowledge Landing Clearance";
        public static readonly string goAround = "Acknowledge Go Around Instruction";
        public static readonly string readback = "Readback Instruction";
        public static readonly string readbackIfr = "Readback IFR Clearance";
        public static readonly string submitTurbulencePirep = "Submit Turbulence Pirep";
        public static readonly string submitIcePirep = "Submit Icing Pirep";
        public static readonly string readyToCopy = "Ready to Copy";

        /// <summary>
        /// Builds an action named "none" that is hidden from the player.
        /// </summary>
        public static PlayerAction NoneAction(Aircraft aircraft, CommonData commonData)
        {
            PlayerAction action = new PlayerAction(aircraft, commonData);
            action.actionName = "none";
            action.showAction = false;
            return action;
        }
        public static string Greeting(CommonData commonData)
        {
            // Only a roll of 0 among 0, 1 and 2 gives a greeting, so about one call in three.
            // Other calls return an empty string, which callers can concatenate without checks.
            int choice = Random.Range(0, 3);
            if (choice != 0)
            {
                return string.Empty;
            }

            // Uses the lower-cased time-of-day name, with a leading space and a trailing comma so
            // it fits inside a sentence.
            return " good " + commonData.PlayerData.timeOfDay.ToString().ToLower() + ", ";
        }

        public static string Signoff(Phraseology region, CommonData commonData, bool includeGoodFlight = false)
        {
            // One call in three produces a sign-off; the rest return an empty string.
            int choice = Random.Range(0, 3);
            if (choice != 0)
            {
                return string.Empty;
            }

            // ICAO has three fixed phrases and other regions one. Both add the time-of-day phrase
            // and, optionally, the good-flight phrase, giving 4 or 5 choices for ICAO and 2 or 3
            // otherwise.
            List<string> choices = new List<string>();

            if (region is Phraseology.ICAO)
            {
                choices.Add(", take care");
                choices.Add(", have a good one");
                choices.Add(", see you");
            }
            else
            {
                choices.Add(", bye bye");
            }

            choices.Add(", have a good " + commonData.PlayerData.timeOfDay.ToString().ToLower());

            if (includeGoodFlight)
            {
                choices.Add(", have a good flight");
            }

            // Each remaining choice is equally likely.
            choice = Random.Range(0, choices.Count);
            return choices[choice];
        }

        public static string SignoffSoon()
        {
            // Half of calls return empty; the rest pick one of three phrases.
            int choice = Random.Range(0, 2);
            if (choice != 0)
            {
                return string.Empty;
            }

            List<string> choices = new List<string>();
            choices.Add(", talk to you in a bit");
            choices.Add(", talk to you in a minute");
            choices.Add(", speak soon");

            choice = Random.Range(0, choices.Count);
            return choices[choice];
        }

        /// <summary>
        /// Returns one of five climb wordings, chosen uniformly.
        /// </summary>
        public static string ReturnClimbWithYou()
        {
            List<string> choices = new List<string>()
            {
                "climbing",
                "passing",
                "crossing",
                "leaving",
                "out of",
            };

            int random = Random.Range(0, choices.Count);
            return choices[random];
        }
        /// <summary>
        /// Returns one of five descent wordings, chosen uniformly.
        /// </summary>
        public static string ReturnDescendWithYou()
        {
            List<string> choices = new List<string>()
            {
                "descending",
                "passing",
                "crossing",
                "leaving",
                "out of",
            };

            int random = Random.Range(0, choices.Count);
            return choices[random];
        }

        /// <summary>
        /// Returns one of four acknowledgement words, chosen uniformly.
        /// </summary>
        public static string ReturnGenericAcknowledge()
        {
            List<string> choices = new List<string>();
            choices.Add("roger");
            choices.Add("wilco");
            choices.Add("affirmative");
            choices.Add("affirm");

            int random = Random.Range(0, choices.Count);
            return choices[random];
        }

        /// <summary>
        /// Adds four Exact keywords to the given evaluator, which the caller sees because
        /// ParseEvaluator is a class.
        /// </summary>
        public static void GenericAcknowledge(ref ParseEvaluator evaluator)
        {
            evaluator.NewKeyword("roger", KeywordParseRule.Exact);
            evaluator.NewKeyword("wilco", KeywordParseRule.Exact);
            evaluator.NewKeyword("affirm", KeywordParseRule.Exact);
            evaluator.NewKeyword("afirm", KeywordParseRule.Exact);
        }

        /// <summary>
        /// Builds the opening of a descent clearance plus matching info box rows. The
        /// StringBuilders are returned so the caller can keep appending to them.
        /// </summary>
        public static (StringBuilder initialText, StringBuilder initialSpeak, List<InfoBoxItemData.InfoBoxData> infoBoxItems) 
            ReturnInitialDescentInstruction(Aircraft aircraft, Airport airport, TextSpeakPhrase tsRunway)
        {
            StringBuilder initialText = new StringBuilder();
            StringBuilder initialSpeak = new StringBuilder();
            bool planHasStar = aircraft.FlightPlan.planHasStar;

            List<InfoBoxItemData.InfoBoxData> infoBoxItems = new List<InfoBoxItemData.InfoBoxData>();

            // With a STAR the text starts with the procedure name and no leading space; without
            // one, each branch begins with a space.
            if (planHasStar)
            {
                TextSpeakPhrase tsStarName = aircraft.FlightPlan.assignedStar.ProcedureName;
                initialText.Append(tsStarName.text ?? "");
                initialSpeak.Append(tsStarName.speak ?? "");

                infoBoxItems.Add(new InfoBoxItemData.InfoBoxData("STAR", tsStarName.text ?? ""));


                TextSpeakPhrase tsTransitionName = aircraft.FlightPlan.assignedStar.TransitionName;
                string final = aircraft.FlightPlan.assignedStar.ReturnLastWaypointInProcedure().nameId;
                // The transition is named only when it is non-empty and equals the last waypoint
                // of the STAR; otherwise the STAR name is closed with a full stop.
                if (!string.IsNullOrEmpty(tsTransitionName.text) && tsTransitionName.text == final)
                {
                    initialText.Append(" with the " + tsTransitionName.text + " transition");
                    initialSpeak.Append(" with the " + tsTransitionName.speak + " transition");

                    infoBoxItems.Add(new InfoBoxItemData.InfoBoxData("Transition", tsTransitionName.text ?? ""));
                }
                else
                {
                    initialText.Append(".");
                    initialSpeak.Append(".");
                }

                // The runway clause is appended only when the flight plan has a destination
                // runway.
                if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
                {
                    initialText.Append(", runway " + tsRunway.text + ".");
                    initialSpeak.Append(", runway " + tsRunway.speak + ".");
                }
                else
                {
                    initialText.Append(".");
                    initialSpeak.Append(".");
                }
            }
            else
            {
                // Without a STAR, if the route does not lead straight into the approach, radar
                // vectors are given. They go to the approach name for procedure approaches and to
                // the runway otherwise, and an Expect row is added.
                if (!aircraft.FlightPlan.lastInRouteIsFirstInApproach)
                {
                    if (aircraft.ReturnApproachType(airport) is Airport.ApproachType.Procedure)
                    {
                        TextSpeakPhrase tsApchName = aircraft.FlightPlan.approachName;
                        initialText.Append(" radar vectors, " + tsApchName.text + ".");
                        initialSpeak.Append(" radar vectors, " + tsApchName.speak + ".");
                    }
                    else
                    {
                        initialText.Append(" radar vectors, runway " + tsRunway.text + ".");
                        initialSpeak.Append(" radar vectors, runway " + tsRunway.speak + ".");
                    }

                    infoBoxItems.Add(new InfoBoxItemData.InfoBoxData("Expect", "Radar Vectors"));
                }
                else if (aircraft.ReturnApproachType(airport) is Airport.ApproachType.Procedure)
                {
                    // The route joins the approach directly, so only the approach name follows.
                    TextSpeakPhrase tsApchName = aircraft.FlightPlan.approachName;
                    initialText.Append(" " + tsApchName.text + ".");
                    initialSpeak.Append(" " + tsApchName.speak + ".");
                }
                else
                {
                    // In every remaining case the aircraft gets a visual approach to the runway.
                    initialText.Append(" visual approach, runway " + tsRunway.text + ".");
                    initialSpeak.Append(" visual approach, runway " + tsRunway.speak + ".");
                }
            }

            // Every path ends with an Arrival Runway row.
            infoBoxItems.Add(new InfoBoxItemData.InfoBoxData("Arrival Runway", tsRunway.text ?? ""));
            return (initialText, initialSpeak, infoBoxItems);
        }

        // Correctly describes the vector, altitude, and speed instructions for the specified instruction package
        public static TsVectorInstruction ReturnVectorInstruction(
            Aircraft aircraft,
            ControllerAI controllerAI,
            VectorInstructions.VectorInstruction instruction,
            bool forceAltQuery = true,
            bool forceSpeedQuery = true,
            bool forceSpeakInstruction = false,
            bool forceSpeakAltimeterIfBelowFl = false,
            bool sayContinueInstruction = false
            )
        {
            // The queries run before the checks below, which read HasAltInstruction and
            // HasSpeedInstruction.
            if (forceAltQuery)
            {
                instruction.QueryAltInstruction(); 
            }

            if (forceSpeedQuery)
            {
                instruction.QuerySpeedInstruction();
            }

            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            StringBuilder sbText = new StringBuilder();
            StringBuilder sbSpeak = new StringBuilder();
            InfoBoxItemData infoBox = new InfoBoxItemData();
            // Each spoken clause that needs checking adds its own Join evaluator here, and the
            // caller receives them in TsVectorInstruction.evaluators.
            List<ParseEvaluator> evaluators = new List<ParseEvaluator>();

            // Vector instruction
            bool spokeVector = false;
            bool isPresentHeading = false;
            // The | operator binds tighter than &&, so this means: not yet cleared for the
            // localizer, and either a vector is pending or speaking is forced. After a localizer
            // clearance no vector is spoken, even when forced.
            if (!flags.hasSpokenClearedLocalizer && instruction.HasVectorInstruction | forceSpeakInstruction)
            {
                // Front means the current heading is kept: "fly present heading" with no number,
                // info row or evaluator.
                isPresentHeading = instruction.VectorLR is PositionUtilities.LeftRight.Front;
                string phrase = isPresentHeading ? "fly present heading" : instruction.VectorLR is PositionUtilities.LeftRight.Left ? "turn left" : "turn right";
                string headingPhrase = isPresentHeading ? string.Empty : ", heading " + instruction.VectorHeadingFormatted;
                sbText.Append(phrase + headingPhrase);
                sbSpeak.Append(phrase + headingPhrase);
                if (!isPresentHeading)
                {
                    infoBox.NewInfoBoxItem(StringUtilities.CapitalizeFirstLetterInAllWords(phrase), instruction.VectorHeadingFormatted);

                    var craftEvaluator = new ParseEvaluator();
                    craftEvaluator.NewKeyword(instruction.VectorHeadingFormatted, KeywordParseRule.NumericExact);
                    // Both heading forms are accepted, e.g. "090" and "90".
                    craftEvaluator.NewKeyword(instruction.VectorHeadingFormatted.TrimStart('0'), KeywordParseRule.NumericExact);
                    craftEvaluator.atcResponse.NewPhrase(phrase + headingPhrase);
                    evaluators.Add(craftEvaluator);
                }

                spokeVector = true;
            }

            // Localizer instruction
            bool gotLocalizerInstruction = instruction.ReturnAndConsumeLocalizerInstruction();
            // Clause order depends on whether a vector came first: ", intercept the 27 localizer"
            // follows a vector, while "intercept the 27 localizer, " opens the text.
            if (gotLocalizerInstruction)
            {
                string runway = aircraft.AircraftStateFlags.assignedRunway;
                Phraseology region = controllerAI.Region;
                TextSpeakPhrase tsRunway = ReturnTextSpeakRunway(runway, region);

                if (spokeVector)
                {
                    sbText.Append(", intercept the " + tsRunway.text + " localizer");
                    sbSpeak.Append(", intercept the " + tsRunway.speak + " localizer");
                }
                else
                {
                    sbText.Append("intercept the " + tsRunway.text + " localizer, ");
                    sbSpeak.Append("intercept the " + tsRunway.speak + " localizer, ");
                }

                // Once this is set, later calls skip the vector clause (see the check above).
                flags.hasSpokenClearedLocalizer = true;
            }

            // Altitude instruction
            bool spokeAlt = false;
            // Same precedence as the vector check: the assigned altitude must be positive, and
            // either an altitude instruction is pending or speaking is forced.
            if (flags.assignedAltitude > 0 && instruction.HasAltInstruction | forceSpeakInstruction)
            {
                Phraseology region = controllerAI.Region;

                // Get the local airport's transition level if aircraft has flightplan, or else use defaults
                int transitionLevel;
                if (flags.hasFlightPlan)
                {
                    transitionLevel = aircraft.ReturnClosestAirport().transitionLevel;
                }
                else
                {
                    // Without a flight plan the transition level falls back to 18000 for FAA and
                    // 5000 otherwise.
                    transitionLevel = region is Phraseology.FAA ? 18000 : 5000;
                }

                // sayContinueInstruction switches the wording to "continue climb to" or "continue
                // descent to".
                string firstPhrase = ReturnClimbDescendFromAssignedAlt(aircraft, region, sayContinueInstruction);

                TextSpeakPhrase tsAlt = StringUtilities.ReturnAltitudeDynamic(
                    flags.assignedAltitude,
                    transitionLevel,
                    region,
                    out bool isUnderBelowFl,
                    false);

                string metar = aircraft.ReturnClosestAirport().metar;
                (string tsQNH, Phraseology pQNH) = StringUtilities.GetQNHOrAltimeterFromMetar(region, metar, false);
                // With forceSpeakAltimeterIfBelowFl, the altimeter is included whenever
                // isUnderBelowFl is set. Otherwise it is included only when isUnderBelowFl is set
                // and the value differs from the last one spoken, so an unchanged setting is not
                // repeated.
                bool useQNHThisInstruction = forceSpeakAltimeterIfBelowFl ? isUnderBelowFl : isUnderBelowFl && tsQNH != flags.lastSpokenAltimeter;
                if (useQNHThisInstruction)
                {
                    flags.lastSpokenAltimeter = tsQNH;
                }

                // Empty defaults make the appends below add nothing when the altimeter is not
                // spoken.
                string qnhKey = string.Empty;
                TextSpeakPhrase tsAltimeter = new TextSpeakPhrase();
                TextSpeakPhrase tsParsedAltimeter = new TextSpeakPhrase();
                if (useQNHThisInstruction)
                {
                    (string key, TextSpeakPhrase altimeter) = StringUtilities.ReturnAltimeterParsed(metar, region);
                    qnhKey = key;
                    tsParsedAltimeter = altimeter;
                    tsAltimeter = new TextSpeakPhrase(", " + tsParsedAltimeter.text, ", " + tsParsedAltimeter.speak);
                }

                // A separating comma is needed only after a vector; a localizer clause that opens
                // the text already ends in ", ".
                if (spokeVector)
                {
                    sbText.Append(", ");
                    sbSpeak.Append(", ");
                }

                sbText.Append(firstPhrase + " " + tsAlt.text + tsAltimeter.text);
                sbSpeak.Append(firstPhrase + " " + tsAlt.speak + tsAltimeter.speak);

                // The keyword is the written form when isUnderBelowFl is set, and the spoken form
                // otherwise.
                string altKey = isUnderBelowFl ? tsAlt.text : tsAlt.speak;
                var craftEvaluator = new ParseEvaluator();
                craftEvaluator.NewKeyword(altKey, KeywordParseRule.NumericExact);
                craftEvaluator.atcResponse.NewPhrase(firstPhrase + " " + tsAlt.text, firstPhrase + " " + tsAlt.speak);
                evaluators.Add(craftEvaluator);

                infoBox.NewInfoBoxItem(StringUtilities.CapitalizeFirstLetterInAllWords(firstPhrase), tsAlt.text);

                if (useQNHThisInstruction)
                {
                    infoBox.NewInfoBoxItem(qnhKey, tsParsedAltimeter.text);
                    if (region is Phraseology.ICAO)
                    {
                        // For ICAO, a QNH altimeter gets its own evaluator, keyed on its spoken
                        // form.
                        if (tsParsedAltimeter.text.Contains("QNH"))
                        {
                            craftEvaluator = new ParseEvaluator();
                            craftEvaluator.NewKeyword(tsParsedAltimeter.speak, KeywordParseRule.NumericExact);
                            craftEvaluator.atcResponse.NewPhrase(tsParsedAltimeter.text, tsParsedAltimeter.speak);
                            evaluators.Add(craftEvaluator);
                        }
                    }
                }

                spokeAlt = true;
                flags.lastSpokenAltitude = flags.assignedAltitude;
            }

            // Speed instruction
            bool spokeSpeed = false;
            // Positive assigned speeds are spoken here. The next branch treats -1 as resume normal
            // speed, and 0 or any other negative value says nothing.
            if (flags.assignedSpeed > 0 && instruction.HasSpeedInstruction | forceSpeakInstruction)
            {
                float currentSpeed = aircraft.AircraftData.AirSpeedKnots;
                if (spokeVector | spokeAlt)
                {
                    sbText.Append(", ");
                    sbSpeak.Append(", ");
                }

                // Being within 10 knots either side, inclusive, counts as holding speed. With 250
                // assigned, 240 to 260 gives maintain, 262 gives reduce and 238 gives increase.
                if (currentSpeed >= flags.assignedSpeed - 10 && currentSpeed <= flags.assignedSpeed + 10)
                {
                    // The written form abbreviates to "kts"; the spoken form says "knots".
                    sbText.Append(string.Format("maintain speed {0} kts", flags.assignedSpeed));
                    sbSpeak.Append(string.Format("maintain {0} knots", flags.assignedSpeed));
                    infoBox.NewInfoBoxItem("Maintain Speed", string.Format("{0}", flags.assignedSpeed));
                }
                else if (currentSpeed > flags.assignedSpeed)
                {
                    sbText.Append(string.Format("reduce speed to {0} kts", flags.assignedSpeed));
                    sbSpeak.Append(string.Format("reduce speed to {0} knots", flags.assignedSpeed));
                    infoBox.NewInfoBoxItem("Reduce Speed", string.Format("{0}", flags.assignedSpeed));
                }
                else
                {
                    sbText.Append(string.Format("increase speed to {0} kts", flags.assignedSpeed));
                    sbSpeak.Append(string.Format("increase speed to {0} knots", flags.assignedSpeed));
                    infoBox.NewInfoBoxItem("Increase Speed", string.Format("{0}", flags.assignedSpeed));
                }

                spokeSpeed = true;
                flags.lastSpokenSpeed = flags.assignedSpeed;
            }
            else if (flags.assignedSpeed == -1 && instruction.HasSpeedInstruction | forceSpeakInstruction)
            {
                if (spokeVector | spokeAlt)
                {
                    sbText.Append(", ");
                    sbSpeak.Append(", ");
                }

                sbText.Append(string.Format("resume normal speed"));
                sbSpeak.Append(string.Format("resume normal speed"));
                infoBox.NewInfoBoxItem("Resume", "Normal Speed");
                spokeSpeed = true;
                flags.lastSpokenSpeed = -1;
                // Resuming normal speed also clears the speed restriction flag.
                flags.hasEnteredSpeedRestriction = false;
            }


            TsVectorInstruction toReturn = new TsVectorInstruction();
            // The distance hint is added only after a spoken vector, and never alongside a
            // localizer clause.
            if (spokeVector && instruction.SpeakDistanceToNextVector && !gotLocalizerInstruction) 
            {
                int distanceToNextVectorMiles = instruction.DistToNextVectorMiles; 
                toReturn.nextInstructionAddition = new TextSpeakPhrase($". Expect further clearance in about {distanceToNextVectorMiles} miles");
            }

            toReturn.instruction = new TextSpeakPhrase(sbText.ToString(), sbSpeak.ToString());
            toReturn.infoBoxItems = infoBox;
            toReturn.evaluators = evaluators;
            // The & operator binds tighter than |. Any localizer clause counts as an instruction.
            // Otherwise a heading change, an altitude or a speed does, so a lone "fly present
            // heading" gives false.
            toReturn.hasInstruction = (gotLocalizerInstruction) ? true : (spokeVector && !isPresentHeading) || spokeAlt || spokeSpeed | spokeVector & spokeAlt;
            // True only when altitude was the sole vector, altitude or speed clause; a localizer
            // clause does not affect it.
            toReturn.onlyAltInstruction = !spokeVector && !spokeSpeed && spokeAlt;
            return toReturn;
        }

        // Returns either "climb and maintain" or "descend and maintain" based on the alt values in the provided Aircraft
        public static string ReturnClimbDescendFromAssignedAlt(Aircraft aircraft, Phraseology region, bool sayContinueInstruction = false)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            string instruction;
            // Only a strictly higher assigned altitude means climb, so an assigned altitude equal
            // to the current one gets the descend wording.
            if (sayContinueInstruction)
            {
                instruction = flags.assignedAltitude > aircraft.AircraftData.Altitude ? "continue climb to" : "continue descent to";
            }
            else if (region is Phraseology.ICAO)
            {
                // ICAO picks "climb and maintain" or "climb maintain" (or the descend pair) at
                // even odds.
                int random = Random.Range(0, 2);
                if (random == 0)
                {
                    instruction = flags.assignedAltitude > aircraft.AircraftData.Altitude ? "climb and maintain" : "descend and maintain";
                }
                else
                {
                    instruction = flags.assignedAltitude > aircraft.AircraftData.Altitude ? "climb maintain" : "descend maintain";
                }
            }
            else
            {
                // Regions other than ICAO use "climb to" or "descend to".
                instruction = flags.assignedAltitude > aircraft.AircraftData.Altitude ? "climb to" : "descend to";
            }

            return instruction;
        }

        /// <summary>
        /// The text keeps the region-adjusted runway id, and the speech is parsed from that same
        /// id.
        /// </summary>
        public static TextSpeakPhrase ReturnTextSpeakRunway(string runwayId, Phraseology region)
        {
            var runwayRegional = StringUtilities.RunwayRemoveLeadingZeroForRegion(runwayId, region);
            string tsSpeak = StringUtilities.ParseSpokenRunway(runwayRegional, false);
            return new TextSpeakPhrase(runwayRegional, tsSpeak);
        }

        public static string ReturnWindAtAirport(Airport airport, CommonData commonData)
        {
            string wind = string.Empty;
            string metar = airport.metar;

            // Returns an empty string when the airport has no METAR.
            if (string.IsNullOrEmpty(metar))
            {
                return wind;
            }

            List<string> metarWords = StringUtilities.ReturnWordsInStringAsList(metar);
            foreach (string word in metarWords)
            {
                // The first word ending in KT that is not the airport id is taken as the wind
                // group.
                if (word.EndsWith("KT") && airport.icaoId != word)
                {
                    wind = StringUtilities.GetWindFromMetar(word, airport.magneticDeclination, commonData);
                    break;
                }
            }

            // Any "000" in the result is rewritten as "360".
            if (wind.Contains("000"))
            {
                wind = wind.Replace("000", "360");
            }

            return wind;
        }

        /// <summary>
        /// Adds nine Exact keywords straight to the list, including the bare "000" and "00".
        /// </summary>
        public static void AddCommonWithYou(ref ParseEvaluator evaluator)
        {
            evaluator.keywords.Add(new ParseKeyword("climbing", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("climb", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("descending", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("descend", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("with you", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("flight level", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("thousand", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("000", KeywordParseRule.Exact));
            evaluator.keywords.Add(new ParseKeyword("00", KeywordParseRule.Exact));
        }

        /// <summary>
        /// Result of ReturnVectorInstruction; nextInstructionAddition stays default unless the
        /// distance hint applies.
        /// </summary>
        public struct TsVectorInstruction
        {
            public bool hasInstruction;
            public bool onlyAltInstruction;
            public TextSpeakPhrase nextInstructionAddition;
            public TextSpeakPhrase instruction;
            public InfoBoxItemData infoBoxItems;
            public List<ParseEvaluator> evaluators;
        }
    }
}
