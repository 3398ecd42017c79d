/*
 * Orders a go-around: the aircraft flies runway heading or centerline, depending on region, and
 * maintains the planned altitude of the first waypoint on its go-around path. That altitude is
 * written into the aircraft's state before any wording is built. The pilot's readback must contain
 * it, and completion triggers a refresh of the controller's actions.
 */
namespace AICommunicationSystem
{
    public class TraconInitiateGoAroundScript : ScriptGenerator
    {
        public TraconInitiateGoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            var stateFlags = TargetAircraft.AircraftStateFlags;
            var flightPlan = TargetAircraft.FlightPlan;
            var phraseology = ControllerAI.Region;
            var abeamWaypoint = flightPlan.goAround.ReturnFirstWaypointInPath(false);
            var abeamAlt = abeamWaypoint.plannedAlt;
            // Assigned and last-spoken altitude are both updated here, before
            // ReturnClimbDescendFromAssignedAlt is called with the aircraft.
            stateFlags.assignedAltitude = abeamAlt;
            stateFlags.lastSpokenAltitude = abeamAlt;
            // int.Parse throws on a non-numeric transition altitude. ReturnAltitudeDynamic uses
            // the parsed value and the region to choose how the altitude is worded.
            var transitionAlt = int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);

            var tsAltitude = StringUtilities.ReturnAltitudeDynamic(abeamAlt, transitionAlt, phraseology, out _);

            var directions = ScriptCommon.ReturnClimbDescendFromAssignedAlt(TargetAircraft, phraseology);
            directions = StringUtilities.CapitalizeFirstLetterInAllWords(directions);

            string instruction = ControllerAI.Region == Phraseology.ICAO ? "Fly runway heading" : "Fly runway centerline";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, I'm going to bring you around for another try. {instruction}, maintain {tsAltitude.text}.", $"{callsignSpoken}, I'm going to bring you around for another try. {instruction}, maintain {tsAltitude.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Go Around Instruction", "Fly Runway Heading");
            atcComm.infoBoxItemData.NewInfoBoxItem(directions, tsAltitude.text);
            
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.goAround);
            var genericAcknowledge = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.ReturnGenericAcknowledge());
            action.transmission.NewPhrase($"{genericAcknowledge}, {instruction}, maintain {tsAltitude.text}, {callsignText}.", $"{genericAcknowledge}, {instruction}, maintain {tsAltitude.speak}, {callsignSpoken}.");
            // The readback must contain the altitude's text form, and ATC repeats the altitude
            // phrase as its response.
            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
            evaluator.NewKeyword(tsAltitude.text, KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase(tsAltitude);

            return script;
        }

        public override void OnScriptComplete() { ControllerAI.TryRefreshActions(TargetAircraft); }
    }
}
