/*
 * Handles an aircraft that returns to this controller after a go-around: ATC welcomes it back and
 * tells it to continue, and the pilot acknowledges.
 */
namespace AICommunicationSystem
{
    public class TraconGoAroundWithYouScript : ScriptGenerator
    {
        public TraconGoAroundWithYouScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // A non-center controller first expects the pilot to check in with the callsign. A
            // call without the callsign number gets a request to say it.
            if (!ControllerAI.IsCenter)
            {
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, $"{callsignText}.", $"{callsignSpoken}");
                evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
                evaluator.NewKeyword($"{callsignNumber}", KeywordParseRule.CallsignExact);
                evaluator.atcResponse.NewPhrase("Aircraft calling, say callsign.");
            }

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, welcome back. Continue.", $"{callsignSpoken} welcome back. Continue.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            action.transmission.NewPhrase($"Continue, {callsignText}.", $"Continue, {callsignSpoken}.");

            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
            // Any pilot reply passes, so this acknowledgement needs no keywords.
            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}
