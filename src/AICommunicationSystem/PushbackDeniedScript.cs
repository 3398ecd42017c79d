/*
 * Builds the exchange for a refused pushback: a callsign check, the controller's hold instruction
 * and the pilot's acknowledgement, in that order. The acknowledgement must contain "hold" or "hold
 * position". The hold wording says "company traffic" when the blocking aircraft given at
 * construction has the same callsign as the target.
 */
using System.Linq;

namespace AICommunicationSystem
{
    /// <summary>
    /// A communication script for when pushback has been denied for an aircraft.
    /// </summary>
    public class PushbackDeniedScript : ScriptGenerator
    {
        private Aircraft blockingAircraft;

        /// <summary>
        /// A communication script for when pushback has been denied for an aircraft.
        /// </summary>
        public PushbackDeniedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Aircraft blockingAircraft) : base(targetAircraft, controllerAI, isProxy)
        {
            this.blockingAircraft = blockingAircraft;
        }

        /// <summary>
        /// Returns the communication script.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            string commName = ControllerAI.CommDetails.commName;

            Script script = new Script(OnScriptComplete);

            // The same hold reason is used in the controller's instruction and in the negative
            // response given when the readback lacks the keywords.
            string holdReason = TargetAircraft.IsCallsignSame(blockingAircraft) ? "hold position for company traffic" : "hold position for traffic";

            pilotComm = script.NewPilotCommunication();
            // The first step expects the exact callsign number on its own, and its response asks
            // the caller to say the callsign.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExact);
            evaluator.atcResponse.NewPhrase("Aircraft calling for pushback, say callsign.");

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", " + holdReason + ".", callsignSpoken + ", " + commName + ", " + holdReason + ".");
            // This is the alternative wording, which adds a promise to call back.
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", " + holdReason + ". I'll call you back.", callsignSpoken + ", " + commName + ", " + holdReason + ". I'll call you back.");

            // The info box text is fixed and does not change with the hold reason.
            atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", "Crossing Traffic");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase("Hold position, " + callsignText + ".", "Hold position, " + callsignSpoken + ".");
            action.transmission.NewPhrase("Hold position for traffic, " + callsignText + ".", "Hold position for traffic, " + callsignSpoken + ".");

            // The readback passes if it contains either keyword. Otherwise the response is
            // "Negative, " followed by the hold reason.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword("hold position");
            evaluator.NewKeyword("hold");
            evaluator.atcResponse.NewPhrase("Negative, " + holdReason + ".");

            return script;
        }
    }
}
