/*
 * Builds the controller's descent clearance for an aircraft heading to its destination, with the
 * pilot's readback that must follow it. GenerateScript first loads the destination's name, region,
 * altimeter phrase, transition altitude and validated runway into fields. It can add a
 * say-callsign exchange, then hands off to one builder chosen by whether the flight plan has a
 * STAR, whether that STAR has altitude restrictions, whether the aircraft has already left it, and
 * the region's phraseology. Each builder writes the assigned altitude into the aircraft's state
 * flags and adds an ATC transmission with info box items. It then adds a pilot action whose
 * evaluators check the key spoken elements. When the script finishes, OnScriptComplete records the
 * descent as given, so the next generation uses the shorter ICAO wording.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;
using System.Text;

namespace AICommunicationSystem
{
    /// <summary>
    /// One instance serves one aircraft; the fields below are filled at the start of GenerateScript
    /// and read by the private builders it calls afterwards.
    /// </summary>
    public class DescentInstructionScript : ScriptGenerator
    {
        
        private string destIcao;

        private string destName;

        /// <summary>
        /// Info box title for the altimeter, returned together with tsAltimeter by
        /// ReturnAltimeterParsed for the destination's METAR and region.
        /// </summary>
        private string altTitle;

        /// <summary>
        /// Destination transition altitude; ReturnAltitudeDynamic compares altitudes against it to
        /// choose the wording and to report appendFL.
        /// </summary>
        int transAlt;

        Phraseology region;

        CommonData commonData;

        TextSpeakPhrase tsRunway;
        TextSpeakPhrase tsAltimeter;

        Airport destAirport;

        /// <summary>
        /// When true, the script opens by asking the pilot to say their callsign before any
        /// clearance is given.
        /// </summary>
        bool verifyCallsign;

        public DescentInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool verifyCallsign)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.verifyCallsign = verifyCallsign;
        }

        public override Script GenerateScript()
        {
            // Cached so the builders can use commonData without going back through ControllerAI.
            commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;

            // The flag is set while the script is being built, before the exchange has been heard;
            // OnScriptComplete sets it again at the end.
            asf.hasDescentInstruction = true;

            // Response Data
            destIcao = TargetAircraft.FlightPlan.planDestinationIcao;
            // The same airport entry is looked up twice: once here for its formatted name, and
            // once on the next line for the object itself.
            destName = WordConverter.FormatAirportName(commonData.AirportData.AirportsByIcao[destIcao].name);
            destAirport = ControllerAI.CommonData.AirportData.AirportsByIcao[destIcao];
            region = destAirport.region;
            (altTitle, tsAltimeter) = StringUtilities.ReturnAltimeterParsed(destAirport.metar, region);

           
            bool hasStar = TargetAircraft.FlightPlan.planHasStar;
            // Restrictions are read only when a STAR exists, so assignedStar is never touched for
            // flights without one.
            bool hasStarAltRestrictions = hasStar && TargetAircraft.FlightPlan.assignedStar.HasAltitudeRestrictions;

            // The flight plan stores the transition altitude as a string; int.Parse throws
            // FormatException if it is not a plain integer.
            transAlt = int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);

            // Get Runway
            var runway = TargetAircraft.FlightPlan.GetAndValidateDestRunway(TargetAircraft, commonData);

            // Persist in state flags 
            TargetAircraft.AircraftStateFlags.assignedRunway = runway;
            // The runway is stored in the state flags first, and the phrase is built from that
            // stored value so both stay the same.
            tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, region);

            // This exchange is added first, so it comes before the clearance that one of the
            // builders below appends.
            if (verifyCallsign == true)
            {
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);

                evaluator = action.parseEntry.NewEvaluator();

                // The pilot's reply passes only if it contains the exact callsign number.
                evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExact);

                evaluator.atcResponse.NewPhrase("Aircraft calling for descent instruction, say callsign.");
            }

            // The branches cover every case, so exactly one builder runs. An aircraft that entered
            // its STAR but whose current waypoint is no longer on it gets the no-STAR vectoring
            // clearance. Otherwise STAR flights split on restrictions, and flights without a STAR
            // fall through to the last branch.
            if (hasStar && asf.hasEnteredStar && !TargetAircraft.WaypointPath.CurrentWaypoint.isStar)
            {
                NoStar(ref script);
            }
            else if (hasStar && !hasStarAltRestrictions)
            {
                // DescendStarICAO is reached only for non-FAA regions, so its FAA wording branch
                // never runs from here.
                if (region == Phraseology.FAA)
                    DescendStarNoRestrictionsFAA(ref script);
                else
                    DescendStarICAO(ref script, false, region);
            }
            else if (hasStar && hasStarAltRestrictions)
            {
                if (region == Phraseology.FAA)
                    DescendStarWithRestrictionsFAA(ref script);
                else
                    DescendStarICAO(ref script, true, region);
            }
            else if (!hasStar)
            {
                NoStar(ref script);
            }

            return script;
        }

        /// <summary>
        /// Runs once the whole script has played out. Setting waitingCallReadyDescent makes the
        /// next DescendStarICAO call skip the full initial descent instruction.
        /// </summary>
        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.waitingCallReadyDescent = true;
            TargetAircraft.AircraftStateFlags.hasDescentInstruction = true;
            // The refresh happens after both flags are set, so the controller rebuilds its actions
            // from the updated state.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }

        // Functions that make sure the script we generate
        // Is based on the Destination Approach Type (STAR/Custom) and whether it has altitude restrictions

        void NoStar(ref Script script)
        {
            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;

            Waypoint currentWaypoint = TargetAircraft.WaypointPath.CurrentWaypoint;

            // The complete flight plan path is moved to the aircraft's current waypoint, so the
            // search for a planned altitude looks ahead from there.
            WaypointPath path = TargetAircraft.FlightPlan.ReturnCompletePath();
            path.SetIndexFromSampleId(currentWaypoint.nameId);
            Waypoint nextAltitudeRestriction = path.ReturnNextWaypointWithPlannedAlt(asf.assignedAltitude, false);

            // Vectors are computed from the current waypoint with no target waypoint.
            asf.customVectorInstruction.CalculateCustomVectorInstruction(currentWaypoint, Waypoint.invalidWaypoint);

            // The next restriction's altitude is used only when a next restriction with a planned
            // altitude was found; otherwise the earlier assignment stays. For example, 7,400 rounds to
            // 7,000.
            asf.assignedAltitude = !nextAltitudeRestriction.Equals(Waypoint.invalidWaypoint) && nextAltitudeRestriction.plannedAlt > 0 ? nextAltitudeRestriction.plannedAlt.RoundToNearestThousand() : asf.assignedAltitude;

            // Returns the phrased vector instruction together with its info box items and readback
            // evaluators, all reused below.
            var instructions = ScriptCommon.ReturnVectorInstruction(TargetAircraft, ControllerAI, asf.customVectorInstruction, true, true, false, true, false);

            var instruction = instructions.instruction;

            // Kept equal to the assigned altitude so later scripts know which altitude was last
            // said to the pilot.
            asf.lastSpokenAltitude = asf.assignedAltitude;

            atcComm = script.NewAtcCommunication();

            // Produces, for example, "<callsign>, <vector instruction>, <destination> landing
            // runway <runway>."; the text and spoken forms differ only in the callsign,
            // instruction and runway.
            atcComm.transmission.NewPhrase(
                string.Format("{0}, {1}, {2} landing runway {3}.", callsignText, instruction.text, destName, tsRunway.text),
                string.Format("{0}, {1}, {2} landing runway {3}.", callsignSpoken, instruction.speak, destName, tsRunway.speak));

            foreach (InfoBoxItemData.InfoBoxData i in instructions.infoBoxItems.infoBoxItems)
                atcComm.infoBoxItemData.NewInfoBoxItem(i.title, i.info);

            // Runway and altimeter items go after the vector items, so they appear last in the
            // info box.
            atcComm.infoBoxItemData.NewInfoBoxItem("Landing Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, tsAltimeter.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");

            action.transmission.NewPhrase(
                string.Format("{0}, {1} landing runway {2}, {3}.", instruction.text.CapitalizeFirstInSentence(), destName, tsRunway.text, callsignText),
                string.Format("{0}, {1} landing runway {2}, {3}.", instruction.speak.CapitalizeFirstInSentence(), destName, tsRunway.speak, callsignSpoken));

            // The vector evaluators replace the list outright, so they must be assigned before the
            // runway evaluator is added on the next lines.
            action.parseEntry.parseEvaluators = instructions.evaluators.ToList();

            evaluator = action.parseEntry.NewEvaluator(true, priority: 0, appendRule: ElementAppendRule.Join);

            // A readback passes this check only if it names the exact runway; otherwise the
            // controller's attached reply restates "runway <runway>".
            evaluator.NewKeyword(tsRunway.speak, KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase(string.Format("runway {0}", tsRunway.text), string.Format("runway {0}", tsRunway.speak));
        }

        /// <summary>
        /// Picks the descent altitude. With restrictions, it uses the next restricted waypoint
        /// after the last passed waypoint, below the current altitude; otherwise it falls back to
        /// the shelf altitude. It then builds one of two exchanges, depending on whether the
        /// initial descent instruction has already been given.
        /// </summary>
        void DescendStarICAO(ref Script script, bool useRestrictions, Phraseology region)
        {
            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;
            TextSpeakPhrase altitude;

            int newAlt = 0;

            if (useRestrictions)
            {
                Waypoint lastWaypoint = TargetAircraft.WaypointPath.LastWaypoint;
                // Before any waypoint has been passed the last waypoint is invalid, so the search
                // starts from the current one.
                if (lastWaypoint.Equals(Waypoint.invalidWaypoint))
                    lastWaypoint = TargetAircraft.WaypointPath.CurrentWaypoint;

                int currAlt = Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude);

                WaypointPath path = TargetAircraft.FlightPlan.ReturnCompletePath(true);
                path.SetIndexFromSampleId(lastWaypoint.nameId, false);
                // A plannedAlt of -1 means no restriction was found ahead, which the next check
                // turns into the shelf-altitude fallback.
                newAlt = path.ReturnNextWaypointWithRestriction(currAlt, true, true, true).plannedAlt;

                if (newAlt == -1)
                    useRestrictions = false;
            }

            if (!useRestrictions)
            {
                int approachShelfAlt = TargetAircraft.FlightPlan.ReturnShelfAltFromApproach();
                int shelfAlt = TargetAircraft.FlightPlan.shelfAltitide;
                // Uses the higher of the two shelves, rounded to the nearest hundred: an approach
                // shelf of 3,000 and a flight plan shelf of 4,240 give 4,200.
                newAlt = Mathf.Max(approachShelfAlt, shelfAlt).RoundToNearestHundred();
            }

            asf.assignedAltitude = newAlt;
            asf.lastSpokenAltitude = newAlt;

            altitude = StringUtilities.ReturnAltitudeDynamic(newAlt, transAlt, region, out var appendFL );

            // The readback check matches the text form of the altitude when appendFL is set, and
            // the spoken form otherwise.
            string altitudeKeyword = appendFL ? altitude.text : altitude.speak;
            string altimeter = tsAltimeter.text;
            // When appendFL is set, the altimeter becomes ", <altimeter>" so it can be joined
            // straight after the altitude; otherwise it becomes empty and nothing is added. The
            // plain text is kept in altimeter for the info box.
            tsAltimeter = appendFL ? new TextSpeakPhrase($", {tsAltimeter.text}", $", {tsAltimeter.speak}") : new TextSpeakPhrase(string.Empty);
            
            // GenerateScript calls this method only for non-FAA regions, so the wording used here
            // is "descend to".
            string instruction = region == Phraseology.FAA ? "descend and maintain" : "descend to";
            string capitalizedInstruction = instruction.CapitalizeFirstInSentence();

            // On first contact the flag is still false, so the full initial descent instruction is
            // sent. OnScriptComplete then sets the flag, and later calls take the short form after
            // this block.
            if (!asf.waitingCallReadyDescent)
            {
                // Returns a tuple: the instruction text, its spoken form and its info box items.
                var descent = ScriptCommon.ReturnInitialDescentInstruction(TargetAircraft, destAirport, tsRunway);

                StringBuilder response = descent.Item1;
                StringBuilder responseParse = descent.Item2;
                List<InfoBoxItemData.InfoBoxData> infoBoxes = descent.Item3;

                atcComm = script.NewAtcCommunication();

                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {response}, {instruction} {altitude.text}{tsAltimeter.text}.",
                    $"{callsignSpoken}, {responseParse}, {instruction} {altitude.speak}{tsAltimeter.speak}.");

                foreach (InfoBoxItemData.InfoBoxData i in infoBoxes)
                    atcComm.infoBoxItemData.NewInfoBoxItem(i.title, i.info);

                atcComm.infoBoxItemData.NewInfoBoxItem(capitalizedInstruction, altitude.text);

                // The altimeter info box item is added only when the altimeter was spoken in the
                // transmission.
                if (appendFL)
                    atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, altimeter);

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readback, true, "", "");

                action.transmission.NewPhrase(
                    $"{response.ToString().CapitalizeFirstInSentence()}, {instruction} {altitude.text}, {callsignText}.",
                    $"{responseParse.ToString().CapitalizeFirstInSentence()}, {instruction} {altitude.speak}, {callsignSpoken}.");

                evaluator = action.parseEntry.NewEvaluator();

                // The readback must contain the altitude; if it does not, the controller answers
                // "Negative, descend to <altitude>".
                evaluator.NewKeyword(altitudeKeyword, KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"Negative, {instruction} {altitude.text}", $"Negative, {instruction} {altitude.speak}");
                // Returning here keeps the short-form exchange below from being added as well.
                return;
            }

            // Short form for later calls: only the altitude, plus the altimeter when appendFL is
            // set.
            atcComm = script.NewAtcCommunication();

            atcComm.transmission.NewPhrase(
                $"{callsignText}, {instruction} {altitude.text}{tsAltimeter.text}.", $"{callsignSpoken}, {instruction} {altitude.speak}{tsAltimeter.speak}.");

            atcComm.infoBoxItemData.NewInfoBoxItem(capitalizedInstruction, altitude.text);

            if(appendFL)
                atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, altimeter);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readback, true, "", "");

            action.transmission.NewPhrase(
                $"{capitalizedInstruction} {altitude.text}, {callsignText}.",
                $"{capitalizedInstruction} {altitude.speak}, {callsignSpoken}.");

            evaluator = action.parseEntry.NewEvaluator();

            evaluator.NewKeyword(altitudeKeyword, KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase($"Negative, {instruction} {altitude.text}", $"Negative, {instruction} {altitude.speak}");
        }


        /// <summary>
        /// Clears the aircraft via a STAR without altitude restrictions, with a pilot's discretion
        /// descent. The target comes from the STAR's calculated path but is never lower than the
        /// highest planned altitude on the approach.
        /// </summary>
        void DescendStarNoRestrictionsFAA(ref Script script)
        {
            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;

            int currAlt = Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude);
            // The highest planned altitude on the assigned approach, relative to the current
            // altitude, serves as the STAR's end altitude and as the lowest altitude allowed in
            // the clearance.
            int transThresholdAlt = TargetAircraft.FlightPlan.assignedApproach.ReturnHighestPlannedAltInPath(currAlt, false);

            // calculate the STAR path's expected altitudes with the approach entry threshold as the
            // target end altitude.
            var path = TargetAircraft.FlightPlan.assignedStar.Path;
            path.CalculateAltitudesOnPath(transThresholdAlt, currAlt, transThresholdAlt, true);

            // get the next waypoint with planned altitude
            Waypoint currWpt = TargetAircraft.WaypointPath.CurrentWaypoint;
            path.SetIndexFromSampleId(currWpt.nameId);
            // The search starts at the aircraft's current waypoint on the STAR path, whose
            // altitudes were just recalculated.
            Waypoint nextAltWpt = path.ReturnNextWaypointWithPlannedAlt(currAlt, false, true);

            var procedureName = TargetAircraft.FlightPlan.assignedStar.ProcedureName;
            // The clearance is phrased "after <waypoint>", naming the current waypoint if it is on
            // the STAR, or the STAR's first waypoint otherwise.
            Waypoint procedureEntryWaypoint = currWpt.isStar ? currWpt : TargetAircraft.FlightPlan.assignedStar.ReturnFirstWaypointInProcedure();

            // clear aircraft to descend to the target altitude, making sure it's at least as high as the
            // approach entry threshold.
            int desiredAlt = nextAltWpt.plannedAlt.RoundToNearestThousand();
            // For example, a next planned altitude of 6,400 rounds to 6,000, but with an approach
            // threshold of 7,000 the clearance is 7,000.
            desiredAlt = Mathf.Max(desiredAlt, transThresholdAlt);

            asf.assignedAltitude = desiredAlt;
            asf.lastSpokenAltitude = desiredAlt;
            // Records the waypoint whose planned altitude set this clearance.
            asf.clearedDescentWaypointId = nextAltWpt.nameId;

            TextSpeakPhrase altitude = StringUtilities.ReturnAltitudeDynamic(desiredAlt, transAlt, region, out var appendFL);

            // Only FAA regions reach this method, so the wording here is "descend and maintain".
            string instruction = region == Phraseology.FAA ? "descend and maintain" : "descend to";

            string transmitText = string.Format("after {0}, cleared via {1}, pilot's discretion {2} {3}", procedureEntryWaypoint.nameId, 
                                                procedureName.text, instruction, altitude.text);

            string transmitSpoken = string.Format("after {0}, cleared via {1}, pilot's discretion {2} {3}", 
                                                procedureEntryWaypoint.nameSpoken, procedureName.speak, instruction, altitude.speak);

            // Becomes the title of the altitude info box item; here it is "At and Maintain".
            string capitalizedInstruction = region == Phraseology.FAA ? "At and Maintain" : "At Altitude";

            TextSpeakPhrase response = new TextSpeakPhrase(transmitText, transmitSpoken);

            atcComm = script.NewAtcCommunication();

            // Example: "<callsign>, after <waypoint>, cleared via <STAR>, pilot's discretion
            // descend and maintain <altitude>, <destination> landing runway <runway>,
            // <altimeter>."
            atcComm.transmission.NewPhrase(string.Format("{0}, {1}, {2} landing runway {3}, {4}.", callsignText, response.text, destName, tsRunway.text, tsAltimeter.text),
                string.Format("{0}, {1}, {2} landing runway {3}, {4}.", callsignSpoken, response.speak, destName, tsRunway.speak, tsAltimeter.speak));

            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Via", procedureName.text);
            atcComm.infoBoxItemData.NewInfoBoxItem(capitalizedInstruction, altitude.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Landing Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, tsAltimeter.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readback, true, "", "");

            action.transmission.NewPhrase(
                $"{response.text.CapitalizeFirstInSentence()}, {destName} landing runway {tsRunway.text}, {tsAltimeter.text}, {callsignText}.",
                $"{response.speak.CapitalizeFirstInSentence()}, {destName} landing runway {tsRunway.speak}, {tsAltimeter.speak}, {callsignSpoken}.");

            // The first check needs the altitude in text form; if it is missing, the controller
            // repeats the whole clearance phrase.
            evaluator = action.parseEntry.NewEvaluator(true, priority: 0, appendRule: ElementAppendRule.Join);
            evaluator.NewKeyword(altitude.text, KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase(transmitText, transmitSpoken);

            evaluator = action.parseEntry.NewEvaluator(true, priority: 0, appendRule: ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak, KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase(string.Format("runway {0}", tsRunway.text), string.Format("runway {0}", tsRunway.speak));
        }

        /// <summary>
        /// Issues a "descend via" clearance for a STAR that has altitude restrictions, so the
        /// restrictions limit the descent instead of a stated altitude.
        /// </summary>
        void DescendStarWithRestrictionsFAA(ref Script script)
        {
            TextSpeakPhrase descendVia;
            StringBuilder responseStringBuilder = new StringBuilder();
            StringBuilder parseStringBuilder = new StringBuilder();

            List<InfoBoxItemData.InfoBoxData> infoBoxItems = new List<InfoBoxItemData.InfoBoxData>();

            descendVia = TargetAircraft.FlightPlan.assignedStar.ProcedureName;

            int starMinimumAltitude = TargetAircraft.FlightPlan.assignedStar.ReturnLowestAltRestriction();
            // If the STAR reports no restriction flag, the previous assigned altitude is kept;
            // otherwise its lowest restriction becomes the assigned altitude.
            if (starMinimumAltitude != Waypoint.noRestrictionFlag)
            {
                TargetAircraft.AircraftStateFlags.assignedAltitude = starMinimumAltitude;
            }

            // Produces "descend via <STAR> arrival" in both text and spoken form.
            responseStringBuilder.Append("descend via " + descendVia.text + " arrival");
            parseStringBuilder.Append("descend via " + descendVia.speak + " arrival");

            infoBoxItems.Add(new InfoBoxItemData.InfoBoxData("Descend Via", descendVia.text));

            TextSpeakPhrase descendPhrase = new TextSpeakPhrase(responseStringBuilder.ToString(), parseStringBuilder.ToString());

            atcComm = script.NewAtcCommunication();

            atcComm.transmission.NewPhrase(
                $"{callsignText}, {descendPhrase.text}, {destName} landing runway {tsRunway.text}, {tsAltimeter.text}.",
                $"{callsignSpoken}, {descendPhrase.speak}, {destName} landing runway {tsRunway.speak}, {tsAltimeter.speak}.");

            foreach (InfoBoxItemData.InfoBoxData i in infoBoxItems)
                atcComm.infoBoxItemData.NewInfoBoxItem(i.title, i.info);

            atcComm.infoBoxItemData.NewInfoBoxItem("Landing Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem(altTitle, tsAltimeter.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readback, true, "", "");

            action.transmission.NewPhrase(
                string.Format("{0}, {1} landing runway {2}, {3}, {4}.", descendPhrase.text.CapitalizeFirstInSentence(), destName, tsRunway.text, tsAltimeter.text, callsignText),
                string.Format("{0}, {1} landing runway {2}, {3}, {4}.", descendPhrase.speak, destName, tsRunway.speak, tsAltimeter.speak, callsignSpoken));

            // Several wordings of the descend-via element are registered as keywords; on a miss,
            // the controller repeats the descend-via phrase.
            evaluator = action.parseEntry.NewEvaluator(true, priority: 0, appendRule: ElementAppendRule.Join);
            evaluator.NewKeyword("descend via");
            evaluator.NewKeyword("descend");
            evaluator.NewKeyword("descent");
            evaluator.NewKeyword("descending");
            evaluator.NewKeyword("via");
            evaluator.atcResponse.NewPhrase(descendPhrase.text, descendPhrase.speak);

            // A separate evaluator checks the exact runway, just as the other builders do.
            evaluator = action.parseEntry.NewEvaluator(true, priority: 0, appendRule: ElementAppendRule.Join);

            evaluator.NewKeyword(tsRunway.speak, KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase(string.Format("runway {0}", tsRunway.text), string.Format("runway {0}", tsRunway.speak));
        }
    }

    
}
