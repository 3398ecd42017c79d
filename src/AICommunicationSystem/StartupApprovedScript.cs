/*
 * Builds the exchange for an approved engine start: a callsign check, the controller's approval
 * with an instruction to call when ready for taxi, and an info box entry. It ends with the pilot's
 * acknowledgement. That evaluator passes any reply, so after the callsign step no wording is
 * checked.
 */
using System.Linq;

namespace AICommunicationSystem
{
    /// <summary>
    /// A communication script for when startup has been approved for an aircraft.
    /// </summary>
    public class StartupApprovedScript : ScriptGenerator
    {
        /// <summary>
        /// A communication script for when startup has been approved for an aircraft.
        /// </summary>
        public StartupApprovedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {

        }

        /// <summary>
        /// Returns the communication script.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            string commName = ControllerAI.CommDetails.commName;

            Script script = new Script(OnScriptComplete);

            pilotComm = script.NewPilotCommunication();
            // The first step expects the exact callsign number on its own, and its response asks
            // the caller to say the callsign.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExact);
            evaluator.atcResponse.NewPhrase("Aircraft calling for startup, say callsign.");

            atcComm = script.NewAtcCommunication();
            // The two variants differ only in "startup" versus "engine start". The pilot's
            // readback offers the same pair.
            atcComm.transmission.NewPhrase(callsignText + ", " + "startup approved, call when ready for taxi.", callsignSpoken + ", " + "startup approved, call when ready for taxi.");
            atcComm.transmission.NewPhrase(callsignText + ", " + "engine start approved, call when ready for taxi.", callsignSpoken + ", " + "engine start approved, call when ready for taxi.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Startup", "Approved");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);

            // One acknowledgement word is picked per script and shared by both readback variants.
            // It is capitalised because it starts the sentence.
            string acknowledge = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.ReturnGenericAcknowledge());

            action.transmission.NewPhrase(acknowledge + ", " + "startup approved, " + callsignText + ".", acknowledge + ", " + "startup approved, " + callsignSpoken + ".");
            action.transmission.NewPhrase(acknowledge + ", " + "engine start approved, " + callsignText + ".", acknowledge + ", " + "engine start approved, " + callsignSpoken + ".");

            // This evaluator has no keywords, so setting passOnAnyResponse accepts whatever the
            // pilot says.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}
