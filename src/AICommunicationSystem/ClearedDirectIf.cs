/*
 * Turns the aircraft toward the intermediate fix and clears it for the approach. It works out a
 * turn direction and heading to the target waypoint, adds the distance from a procedure waypoint
 * when one is given, and tells the aircraft to maintain an altitude until established. The
 * controller gets two phrasings plus info box items. The pilot readback gets a heading evaluator
 * when a turn is issued, and always an altitude evaluator. The aircraft's custom vector
 * instruction is recalculated toward the target waypoint before its direction and heading are
 * read. Completion refreshes the controller's actions for the aircraft.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem
{
    public class ClearedDirectIf : ScriptGenerator
    {
        /// <summary>
        /// Used only for the distance prefix. It may be Waypoint.invalidWaypoint, in which case the
        /// prefix is left out.
        /// </summary>
        private Waypoint procedureWaypoint;
        /// <summary>
        /// The waypoint that the turn direction and heading are calculated toward.
        /// </summary>
        private Waypoint targetWaypoint;
        private int wpAlt;
        private bool isIls;
        
        public ClearedDirectIf(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Waypoint procedureWaypoint, Waypoint targetWaypoint, int wpAlt, bool isIls) 
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.procedureWaypoint = procedureWaypoint;
            this.targetWaypoint = targetWaypoint;
            this.wpAlt = wpAlt;
            this.isIls = isIls;
        }

        public override Script GenerateScript()
        {
            //common data
            CommonData commonData = ControllerAI.CommonData;

            //script 
            Script script = new Script(OnScriptComplete);

            //get common data
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            Phraseology phraseology = ControllerAI.Region;
            TextSpeakPhrase tsApproach = TargetAircraft.FlightPlan.approachName;
            
            //remove the ILS
            if (!isIls)
            {
                // Case-sensitive, so only an uppercase "ILS" is replaced, in both forms of the
                // name.
                tsApproach.text = tsApproach.text.Replace("ILS", "approach");
                tsApproach.speak = tsApproach.speak.Replace("ILS", "approach");
            }
            
            
            //get the transition
            int speakTransition = int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);
            // Converts wpAlt to words against the parsed destination transition altitude;
            // int.Parse throws on a non-integer string.
            TextSpeakPhrase tsAlt = StringUtilities.ReturnAltitudeDynamic(wpAlt, speakTransition, phraseology, out _, false);
            
            //get the vector
            float dist = TransformUtilities.WorldCoordDistanceMilesFloat(TargetAircraft.WorldPosition.worldCoord, procedureWaypoint.worldPos.worldCoord);
            // Distances under one mile are said in words; otherwise they are rounded to whole
            // miles, for example 7.4 becomes "7 miles". The distance is computed even for an
            // invalid procedure waypoint, but then it is never used.
            string tsDist = dist < 1 ? "less than one mile" : $"{Mathf.Round(dist)} miles";
            
            //make vector
            VectorInstructions.VectorInstruction runwayVi = flags.customVectorInstruction;
            Waypoint lWp = targetWaypoint;
            Waypoint rWp = Waypoint.invalidWaypoint;
            // The vector is computed toward the target fix alone; the second waypoint slot is
            // given as invalid.
            runwayVi.CalculateCustomVectorInstruction(lWp, rWp);

            // A Front result gives "fly present heading" and no heading. Left gives "turn left",
            // and any other result gives "turn right".
            bool isPresent = runwayVi.VectorLR == PositionUtilities.LeftRight.Front;
            string dir = isPresent ? "fly present heading" : runwayVi.VectorLR == PositionUtilities.LeftRight.Left ? "turn left" : "turn right";
            // hdg starts with a comma so it can follow dir directly, for example "turn left,
            // heading 090" when the heading is formatted that way.
            string hdg = isPresent ? string.Empty : $", heading {runwayVi.VectorHeadingFormatted}";
            
            //get the proc waypoint
            TextSpeakPhrase tsWaypoint = new TextSpeakPhrase(string.Empty);
            // Without a valid procedure waypoint, tsWaypoint stays empty and the line goes
            // straight from the callsign to the turn.
            if (!procedureWaypoint.Equals(Waypoint.invalidWaypoint))
            {
                TextSpeakPhrase tsProcedureWaypoint = new TextSpeakPhrase(procedureWaypoint.nameId, procedureWaypoint.nameSpoken);
                tsWaypoint = new TextSpeakPhrase($"{tsDist} from {tsProcedureWaypoint.text}, ", $"{tsDist} from {tsProcedureWaypoint.speak}, ");
            }
            
            //transmission
            atcComm = script.NewAtcCommunication();
            // The first phrasing says "final approach course"; the second, below, shortens it to
            // "established".
            atcComm.transmission.NewPhrase($"{callsignText}, {tsWaypoint.text}{dir}{hdg}, maintain {tsAlt.text} until established on the final approach course, cleared {tsApproach.text}.",
                                           $"{callsignSpoken}, {tsWaypoint.speak}{dir}{hdg}, maintain {tsAlt.speak} until established on the final approach course, cleared {tsApproach.speak}.");
            
            atcComm.transmission.NewPhrase($"{callsignText}, {tsWaypoint.text}{dir}{hdg}, maintain {tsAlt.text} until established, cleared {tsApproach.text}.",
                                           $"{callsignSpoken}, {tsWaypoint.speak}{dir}{hdg}, maintain {tsAlt.speak} until established, cleared {tsApproach.speak}.");

            if (!isPresent)
            {
                // The title comes from dir, so a turn shows as "Turn Left" or "Turn Right".
                // Nothing is added for present heading.
                atcComm.infoBoxItemData.NewInfoBoxItem(dir.CapitalizeFirstLetterInAllWords(), runwayVi.VectorHeadingFormatted);
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Maintain", tsAlt.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Approach", tsApproach.text);
            
            //action
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            // The readback drops "maintain" and keeps the turn, heading, altitude and approach.
            action.transmission.NewPhrase($"{dir.CapitalizeFirstInSentence()}{hdg}, {tsAlt.text} until established, cleared {tsApproach.text}, {callsignText}.",
                                          $"{dir.CapitalizeFirstInSentence()}{hdg}, {tsAlt.speak} until established, cleared {tsApproach.speak}, {callsignSpoken}.");

            if (!isPresent)
            {
                // Added only when a heading was issued. Both the formatted heading and the same
                // value with leading zeros trimmed are keywords, for example "090" and "90".
                evaluator = action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join);
                evaluator.NewKeyword(runwayVi.VectorHeadingFormatted ?? "", KeywordParseRule.NumericExact);
                evaluator.NewKeyword(runwayVi.VectorHeadingFormatted!.TrimStart('0') ?? "", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"{dir}{hdg}");
            }

            evaluator = action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join);
            evaluator.NewKeyword(tsAlt.text ?? "", KeywordParseRule.NumericExact);
            // This evaluator's correction repeats the altitude as "maintain" followed by the
            // altitude.
            evaluator.atcResponse.NewPhrase($"maintain {tsAlt.text}", $"maintain {tsAlt.speak}");
            
            return script;
        }
        
        public override void OnScriptComplete()
        {
            // Completion callback registered with the Script; it refreshes the controller's
            // actions for this aircraft.
            ControllerAI.TryRefreshActions(TargetAircraft); 
        }
    }
}
