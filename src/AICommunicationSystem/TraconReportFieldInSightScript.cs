/*
 * Tells an aircraft where the airport lies, as a clock position and a whole-mile distance, and
 * asks it to report the field in sight. Both values are measured from the assigned runway's start
 * point, which honours the extended-threshold flag. A player aircraft may first answer that it is
 * still looking. Reporting the field pushes a visual approach clearance script, and completion
 * refreshes the controller's actions.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    public class TraconReportFieldInSightScript : ScriptGenerator
    {
        public TraconReportFieldInSightScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            var stateFlags = TargetAircraft.AircraftStateFlags;
            var runwayID = stateFlags.assignedRunway;
            // The runway is taken from the destination airport by id, even for a non-center
            // controller.
            var targetRunway = TargetAircraft.ReturnDestAirport().runwaysById[runwayID];
            var runwayPos = targetRunway.ReturnStartPos(ControllerAI.CommonData.PlayerData, stateFlags.assignedExtendedThreshold);
            var runwayCoord = targetRunway.ReturnStartCoord(stateFlags.assignedExtendedThreshold);
            var aircraftCoord = TargetAircraft.WorldPosition.worldCoord;

            // The bearing between runway start and aircraft is made relative to the aircraft's
            // true heading, then turned into a clock-style direction with text and spoken forms.
            float bearingToAirport = PositionUtilities.ReturnBearingToPosition(runwayPos, TargetAircraft.WorldPosition.Position);
            TextSpeakPhrase directionText = StringUtilities.GetCompassDirectionClock(PositionUtilities.ReturnRelativeBearing(TargetAircraft.AircraftData.HeadingTrue, bearingToAirport));

            // Distance runs to the runway start coordinate. Mathf.RoundToInt rounds halves to the
            // even number, so 4.5 miles is spoken as 4 and 5.5 as 6.
            int distance = Mathf.RoundToInt(TransformUtilities.WorldCoordDistanceMilesFloat(runwayCoord, aircraftCoord));

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, airport is at your {directionText.text} {distance} miles. Report the field in sight.", $"{callsignSpoken}, airport is at your {directionText.speak} {distance} miles. Report the field in sight.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Airport Direction", directionText.text);

            pilotComm = script.NewPilotCommunication();

            // Only the player gets the "Looking for Field" option, and it is added before Field in
            // Sight on the same pilot communication.
            if (TargetAircraft.IsPlayer)
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Looking for Field");
                action.clearFailedEvaluators = true;
                action.transmission.NewPhrase($"Will report field in sight, {callsignText}.", $"Will report field in sight, {callsignSpoken}.");
                action.transmission.NewPhrase($"Looking for field, {callsignText}.", $"Looking for field, {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator(true, 0);
                // These phrasings cover promising to report, still looking and not seeing the
                // field. The response asks the pilot to verify the field is in sight.
                evaluator.NewKeyword("will report", KeywordParseRule.Exact);
                evaluator.NewKeyword("looking", KeywordParseRule.Exact);
                evaluator.NewKeyword("looking for field", KeywordParseRule.Exact);
                evaluator.NewKeyword("looking 4 field", KeywordParseRule.Exact);
                evaluator.NewKeyword("not in sight", KeywordParseRule.Exact);
                evaluator.NewKeyword("not in view", KeywordParseRule.Exact);
                evaluator.NewKeyword("cannot find", KeywordParseRule.Exact);
                evaluator.NewKeyword("can't find", KeywordParseRule.Exact);
                evaluator.NewKeyword("cannot see", KeywordParseRule.Exact);
                evaluator.NewKeyword("can't see", KeywordParseRule.Exact);
                evaluator.NewKeyword("report", KeywordParseRule.Exact);
                evaluator.atcResponse.NewPhrase($"{callsignText}, verify you have the field in sight.", $"{callsignSpoken}, verify you have the field in sight.");
            }

            // Every aircraft, player or not, gets the Field in Sight action.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Field in Sight");
            action.clearFailedEvaluators = true;
            action.transmission.NewPhrase($"Field in sight, {callsignText}.", $"Field in sight, {callsignSpoken}.");

            evaluator = action.parseEntry.NewEvaluator(true, 0);
            // The variants include "insight" and "and site" spellings, and airport or runway in
            // place of field.
            evaluator.NewKeyword("field in sight", KeywordParseRule.Exact);
            evaluator.NewKeyword("have the field", KeywordParseRule.Exact);
            evaluator.NewKeyword("field in sight", KeywordParseRule.Exact);
            evaluator.NewKeyword("airport in sight", KeywordParseRule.Exact);
            evaluator.NewKeyword("air port in sight", KeywordParseRule.Exact);
            evaluator.NewKeyword("runway in sight", KeywordParseRule.Exact);
            evaluator.NewKeyword("field insight", KeywordParseRule.Exact);
            evaluator.NewKeyword("fields insight", KeywordParseRule.Exact);
            evaluator.NewKeyword("field and site", KeywordParseRule.Exact);
            evaluator.NewKeyword("airport insight", KeywordParseRule.Exact);
            evaluator.NewKeyword("air port insight", KeywordParseRule.Exact);
            evaluator.NewKeyword("airport and site", KeywordParseRule.Exact);
            evaluator.NewKeyword("air port and site", KeywordParseRule.Exact);
            evaluator.NewKeyword("runway insight", KeywordParseRule.Exact);
            evaluator.NewKeyword("runway and site", KeywordParseRule.Exact);
            evaluator.NewKeyword("have the field", KeywordParseRule.Exact);
            evaluator.NewKeyword("we have the field", KeywordParseRule.Exact);
            evaluator.NewKeyword("we have the runway", KeywordParseRule.Exact);

            // Success pushes the visual clearance script with the same proxy flag, and that script
            // then sets calledFieldInSight.
            action.pushScriptOnSuccess = new TraconClearedVisualScript(TargetAircraft, ControllerAI, IsProxy);
            evaluator.atcResponse.NewPhrase($"{callsignText}, verify you have the field in sight.", $"{callsignSpoken}, verify you have the field in sight.");

            return script;
        }

        public override void OnScriptComplete() { ControllerAI.TryRefreshActions(TargetAircraft); }
    }
}
