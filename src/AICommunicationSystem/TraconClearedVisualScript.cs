/*
 * Issues a visual approach clearance to the assigned runway and checks that the pilot's readback
 * names it. When the script completes, the controller refreshes the actions it offers for the
 * aircraft.
 */
namespace AICommunicationSystem
{
    public class TraconClearedVisualScript : ScriptGenerator
    {
        public TraconClearedVisualScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            var stateFlags = TargetAircraft.AircraftStateFlags;
            var runwayID = stateFlags.assignedRunway;
            var isCenter = ControllerAI.IsCenter;
            var targetAirport = isCenter ? TargetAircraft.ReturnDestAirport() : ControllerAI.Airport;
            // The runway wording follows the target airport's region rather than the controller's.
            var phraseology = targetAirport.region;
            var tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayID, phraseology);

            // The field-in-sight flag is set as soon as the script is built, before any readback
            // is checked.
            stateFlags.calledFieldInSight = true;

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, cleared visual approach runway {tsRunway.text}.", $"{callsignSpoken}, cleared visual approach runway {tsRunway.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Visual", tsRunway.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            action.transmission.NewPhrase($"Cleared visual approach {tsRunway.text}, {callsignText}.", $"Cleared visual approach {tsRunway.speak}, {callsignSpoken}.");
            // A readback without the runway gets a "Negative" that restates the clearance.
            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
            evaluator.NewKeyword(tsRunway.text, KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase($"Negative, cleared visual approach runway {tsRunway.text}.", $"Negative, cleared visual approach runway {tsRunway.speak}.");

            return script;
        }

        public override void OnScriptComplete() { ControllerAI.TryRefreshActions(TargetAircraft); }
    }
}
