/*
 * Builds a two-step exchange telling the aircraft to hold short of a runway: the controller's
 * instruction with a promise to call back, then the pilot's acknowledgement. Any reply to the
 * acknowledgement passes. The runway identifier is stored at construction and turned into a text
 * form and a spoken form when the script is generated.
 */
using System.Linq;

namespace AICommunicationSystem
{
    /// <summary>
    /// A communication script for issuing a hold short of runway instruction.
    /// </summary>
    public class RunwayCrossingHoldShortScript : ScriptGenerator
    {
        private string runwayId;

        /// <summary>
        /// A communication script for issuing a hold short of runway instruction.
        /// </summary>
        public RunwayCrossingHoldShortScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string runwayId) : base(targetAircraft, controllerAI, isProxy)
        {
            this.runwayId = runwayId;
        }

        /// <summary>
        /// Returns the communication script.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            // The text form is the identifier as given. The spoken form comes from
            // ParseSpokenRunway.
            TextSpeakPhrase runway = new TextSpeakPhrase(runwayId, StringUtilities.ParseSpokenRunway(runwayId));

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", hold short of " + runway.text + ". I'll call you back.", callsignSpoken + ", hold short of " + runway.speak + ". I'll call you back.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", runway.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);

            // One generic acknowledgement word is picked per script, so both readback variants
            // share it. It is capitalised because it opens the sentence.
            string acknowledge = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.ReturnGenericAcknowledge());

            action.transmission.NewPhrase(acknowledge + ", hold short of " + runway.text + ", " + callsignText + ".", acknowledge + ", hold short of " + runway.speak + ", " + callsignSpoken + ".");
            // This variant adds "for traffic" after the runway.
            action.transmission.NewPhrase(acknowledge + ", hold short of " + runway.text + " for traffic, " + callsignText + ".", acknowledge + ", hold short of " + runway.speak + " for traffic, " + callsignSpoken + ".");

            // The evaluator has no keywords, and passOnAnyResponse makes any reply pass.
            action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join).passOnAnyResponse = true;

            return script;
        }
    }
}
