/*
 * Builds the takeoff clearance exchange and picks its wording from the departure plan: RNAV SID
 * with a parallel runway, RNAV SID without one, or a heading instruction when there is no RNAV
 * SID. GenerateScript first stores the shared parts in fields: facility name, wind, runway phrase
 * and wake caution. It adds the pilot's opening call unless the clearance is a command, then calls
 * exactly one of three helpers. Each helper appends a tower clearance and a pilot readback keyed
 * on the runway. The helpers read those fields, so they only work after GenerateScript has filled
 * them.
 */
using System;
using UnityEngine;
using static AircraftData;

namespace AICommunicationSystem
{
    public class TakeoffClearanceScript : ScriptGenerator
    {
        /// <summary>
        /// Supplied by the caller. When true, the script starts with the tower transmission and has
        /// no pilot opening call.
        /// </summary>
        bool isCommand;
        string commName;
        string wind;
        string clearedForTakeoff;
        string cautionWakeTurbulence;
        TextSpeakPhrase tsRunway;
        CommonData commonData;
        /// <summary>
        /// Wake designation of the previous aircraft on the runway, supplied by the caller. It is
        /// compared with this aircraft's own wake type.
        /// </summary>
        WakeDesignation lastWakeOnRunway;
        public TakeoffClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, WakeDesignation lastWakeOnRunway): base(targetAircraft, controllerAI, isProxy) 
        {
            this.isCommand = isCommand;
            this.lastWakeOnRunway = lastWakeOnRunway;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            ProcedureRoute sid = TargetAircraft.FlightPlan.assignedSid;

            string runway = TargetAircraft.AircraftStateFlags.assignedRunway;
            bool runwayHasParallel = ControllerAI.Airport.runwaysById[runway].hasParallel;
            bool hasSid = TargetAircraft.FlightPlan.planHasSid;
            // Both flags require an RNav SID and differ only in the parallel-runway test, so at
            // most one of them is true. sid.Type is read only when planHasSid is true, because &&
            // stops at the first false operand.
            bool useRNavWithParallels = hasSid && sid.Type == ProcedureRoute.ProcedureType.RNav && runwayHasParallel;
            bool useRNav = hasSid && sid.Type == ProcedureRoute.ProcedureType.RNav && !runwayHasParallel;

            commName = ControllerAI.CommDetails.commName;
            wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            // Non-empty wind gets a trailing ", " because in these phrases it comes before the
            // instruction. Empty wind adds nothing.
            wind = string.IsNullOrEmpty(wind) ? string.Empty : wind + ", ";
            Phraseology type = ControllerAI.Region;
            tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, type);
            clearedForTakeoff = "cleared for takeoff";

            WakeDesignation currentWake = TargetAircraft.AircraftData.AirframeWakeType;

            // The caution is added when the previous aircraft's wake value, cast to int, is
            // greater than this aircraft's. Equal or lower values give an empty string. The test
            // relies on the numeric order of WakeDesignation.
            cautionWakeTurbulence = (int)(lastWakeOnRunway) > (int)(currentWake) ? " Caution wake turbulence." : string.Empty;

            Script script = new Script(OnScriptComplete);

            // The opening call is matched on the callsign number. A null number becomes an empty
            // keyword.
            if(!isCommand)
            {
                pilotComm = script.NewPilotCommunication();

                action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact, "");
                evaluator.atcResponse.NewPhrase("Aircraft calling for departure, say callsign.");
            }

            // An RNAV SID without a parallel runway uses the short clearance. With a parallel
            // runway, FAA phraseology names the SID's first waypoint, while every other region
            // falls back to the short clearance. No SID, or a non-RNAV SID, gets a heading
            // instruction.
            if(useRNav)
            {
                RNavNoParallel(ref script);
            }
            else if(useRNavWithParallels)
            {
                switch(type)
                {
                    case Phraseology.FAA:
                    RNavWithParallel(ref script);
                    break;
                    default:
                    RNavNoParallel(ref script);
                    break;
                }
            }
            else
            {
                NoSidOrOther(ref script);
            }

            return script;
        }

        /// <summary>
        /// Finds the first waypoint after the runway and takes the magnetic bearing from the
        /// aircraft to it, rounded to tens. If ReturnLeftRightFromBearing reports that bearing as
        /// Front relative to the runway direction, the phrase is "fly runway heading". Otherwise it
        /// is "fly heading" followed by the three-digit bearing.
        /// </summary>
        void NoSidOrOther(ref Script script)
        {
            //if no flight path exists, generate one
            if(TargetAircraft.WaypointPath.Waypoints.Count <= 1)
            {
                Airport airportData = commonData.AirportData.ReturnAirportByIcao(TargetAircraft.FlightPlan.planDepartureIcao);
                Singleton<FlightPlanningUtilities>.main.SetupDepartureRegeneration(airportData, TargetAircraft, ControllerAI, false);
            }

            Waypoint wp = TargetAircraft.WaypointPath.ReturnFirstWaypointInPath(false);
            // If the first waypoint is the runway itself, the second waypoint is used instead.
            // This needs the path to hold at least two waypoints at this point.
            if(wp.isRunway)
            {
                wp = TargetAircraft.WaypointPath.Waypoints[1];
            }

            Vector3 aircraftPos = TargetAircraft.WorldPosition.Position;

            // Mathf.RoundToInt gives whole degrees first (87.4 becomes 87), and the tens rounding
            // is applied to that result.
            int exactDegrees = Mathf.RoundToInt(PositionUtilities.ReturnBearingToPosition(wp.worldPos.Position, aircraftPos, TargetAircraft.ReturnMagneticDeclination()));
            int degreeRoundToNearestTen = exactDegrees.RoundToNearestTen();

            // The "000" format pads to three digits, so 90 becomes "090". A value that formats as
            // "000" is replaced with "360".
            string deg = degreeRoundToNearestTen.ToString("000");
            if(deg == "000")
            {
                deg = "360";
            }

            string assignedRunway = TargetAircraft.AircraftStateFlags.assignedRunway;
            RunwayDetails runwayDetails = ControllerAI.Airport.runwaysById[assignedRunway];

            Vector3 runwayStartPos = runwayDetails.ReturnStartPos(ControllerAI.CommonData.PlayerData, TargetAircraft.AircraftStateFlags.assignedExtendedThreshold);
            // The runway direction runs from the start position, which is given the assigned
            // extended threshold, to the end position, and is normalized. It is the reference for
            // the Front test below.
            Vector3 runwayDir = (runwayDetails.ReturnEndPos(ControllerAI.CommonData.PlayerData) - runwayStartPos).normalized;
            // For example, a rounded bearing of 270 that is not reported as Front gives "fly
            // heading 270".
            string noSid = PositionUtilities.ReturnLeftRightFromBearing(degreeRoundToNearestTen, runwayDir, true) == PositionUtilities.LeftRight.Front ? "fly runway heading" : "fly heading " + deg;
           
            //Build some phrases

            //tower -> pilot: no sid/procedure
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", " + wind + noSid +  ", runway " + tsRunway.text + ", " + clearedForTakeoff + "." + cautionWakeTurbulence, callsignSpoken + "," + commName + ", " + wind + noSid +  ", runway " + tsRunway.speak + ", " + clearedForTakeoff + "." + cautionWakeTurbulence);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);

            //pilot -> tower: fly heading / sid, runway ...
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff, true, "", "");
            action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(noSid) + ", runway " + tsRunway.text + ", " + clearedForTakeoff + ", " + callsignText + ".", StringUtilities.CapitalizeFirstInSentence(noSid) + ", runway " + tsRunway.speak + ", " + clearedForTakeoff + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // All three helpers check the readback on the spoken runway form with RunwayExact, and
            // all use the same "NO!" correction.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "");
            evaluator.atcResponse.NewPhrase("NO! " + callsignText + " " + clearedForTakeoff + " runway " + tsRunway.text + "!", "NO! " + callsignSpoken + " " + clearedForTakeoff + " runway " + tsRunway.speak + "!");
        }

        /// <summary>
        /// FAA wording for an RNAV SID on a runway with a parallel. Both the tower call and the
        /// readback name the SID's first waypoint, using nameId in the text form and nameSpoken in
        /// the speech form.
        /// </summary>
        void RNavWithParallel(ref Script script)
        {
            string rnavTo = TargetAircraft.FlightPlan.assignedSid.ReturnFirstWaypointInProcedure().nameId;
            string rnavToSpoken = TargetAircraft.FlightPlan.assignedSid.ReturnFirstWaypointInProcedure().nameSpoken;

            //tower -> pilot: rnav to ... (parallel runways)
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", " + wind + "RNAV to " + rnavTo +  ", runway " + tsRunway.text + ", " + clearedForTakeoff + "." + cautionWakeTurbulence, callsignSpoken + "," + commName + ", " + wind + "RNAV to " + rnavToSpoken +  ", runway " + tsRunway.speak + ", " + clearedForTakeoff + "." + cautionWakeTurbulence);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);

            //pilot -> tower: runway ..., rnav to ...
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff, true, "", "");
            action.transmission.NewPhrase("Runway " + tsRunway.text + ", RNAV to " + rnavTo + ", " + clearedForTakeoff + ", " + callsignText + ".", "Runway " + tsRunway.speak + ", RNAV to " + rnavToSpoken + ", " + clearedForTakeoff + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "");
            evaluator.atcResponse.NewPhrase("NO! " + callsignText + " " + clearedForTakeoff + " runway " + tsRunway.text + "!", "NO! " + callsignSpoken + " " + clearedForTakeoff + " runway " + tsRunway.speak + "!");
        }

        /// <summary>
        /// Shortest form, used for RNAV SIDs without a parallel runway and for non-FAA regions that
        /// have one. It gives only the runway and the clearance, with wind and any wake caution
        /// included in the tower call.
        /// </summary>
        void RNavNoParallel(ref Script script)
        {
            //tower -> pilot: runway ..., cleared for takeoff
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", " + wind + "runway " + tsRunway.text + ", " + clearedForTakeoff + "." + cautionWakeTurbulence, callsignSpoken + "," + commName + ", " + wind + "runway " + tsRunway.speak + ", " + clearedForTakeoff + "." + cautionWakeTurbulence);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Takeoff", tsRunway.text);

            //pilot -> tower: runway ..., cleared for takeoff
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff, true, "", "");
            action.transmission.NewPhrase("Runway " + tsRunway.text + ", " + clearedForTakeoff + ", " + callsignText + ".", "Runway " + tsRunway.speak + ", " + clearedForTakeoff + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "");
            evaluator.atcResponse.NewPhrase("NO! " + callsignText + " " + clearedForTakeoff + " runway " + tsRunway.text + "!", "NO! " + callsignSpoken + " " + clearedForTakeoff + " runway " + tsRunway.speak + "!");
        }

        /// <summary>
        /// The flag is set whichever of the three wordings was generated.
        /// </summary>
        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.hasTakeoffClearance = true;
        }
    }
}
