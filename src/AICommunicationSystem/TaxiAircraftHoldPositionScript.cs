/*
 * Builds a hold-position instruction for a taxiing aircraft, with no callsign step and no station
 * name. The controller gives the hold, with or without a promise to call back. The pilot's
 * acknowledgement must contain "hold" or "hold position". A null blocking aircraft is accepted and
 * gives the plain "traffic" wording.
 */
using System.Linq;

namespace AICommunicationSystem
{
    /// <summary>
    /// A communication script for instructing a taxiing aircraft to hold position for traffic.
    /// </summary>
    public class TaxiAircraftHoldPositionScript : ScriptGenerator
    {
        private Aircraft blockingAircraft;

        /// <summary>
        /// A communication script for instructing a taxiing aircraft to hold position for traffic.
        /// </summary>
        public TaxiAircraftHoldPositionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Aircraft blockingAircraft) : base(targetAircraft, controllerAI, isProxy)
        {
            this.blockingAircraft = blockingAircraft;

        }

        /// <summary>
        /// Returns the communication script.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            string holdReason;
            // The null check comes first, so a missing blocking aircraft yields "hold position for
            // traffic". A blocking aircraft with the same callsign yields the "company traffic"
            // wording.
            holdReason = blockingAircraft != null && this.TargetAircraft.IsCallsignSame(blockingAircraft) ? "hold position for company traffic" : "hold position for traffic";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + holdReason + ".", callsignSpoken + ", " + holdReason + ".");
            atcComm.transmission.NewPhrase(callsignText + ", " + holdReason + ". I'll call you back.", callsignSpoken + ", " + holdReason + ". I'll call you back.");

            // The info box text is fixed whatever the hold reason is.
            atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", "Crossing Traffic");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase("Hold position, " + callsignText + ".", "Hold position, " + callsignSpoken + ".");
            action.transmission.NewPhrase("Hold position for traffic, " + callsignText + ".", "Hold position for traffic, " + callsignSpoken + ".");

            // If the readback lacks both keywords, the response is "Negative, " followed by the
            // hold reason.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword("hold position");
            evaluator.NewKeyword("hold");
            evaluator.atcResponse.NewPhrase("Negative, " + holdReason + ".");

            return script;
        }
    }
}
