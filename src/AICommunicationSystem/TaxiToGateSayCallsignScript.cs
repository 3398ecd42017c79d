namespace AICommunicationSystem
{
    /// <summary>
    /// A communication script for issuing the aircraft to say their callsign before giving a taxi instruction.
    /// </summary>
    public class TaxiToGateSayCallsignScript : ScriptGenerator
    {
        /// <summary>
        /// A communication script for issuing the aircraft to say their callsign before giving a taxi instruction.
        /// </summary>
        public TaxiToGateSayCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {

        }

        /// <summary>
        /// Returns the communication script.
        /// </summary>
        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            CommonData commonData = ControllerAI.CommonData;

            pilotComm = script.NewPilotCommunication();
            // The callsign must be confirmed before the gate evaluation is retried.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExact);
            evaluator.atcResponse.NewPhrase("Aircraft calling for taxi instruction, say callsign.");

            EvaluatorCommunication evalComm = script.NewEvaluatorCommunication();
            // Passes skipCallsign true so the evaluator does not ask for the callsign again and
            // loop back here.
            evalComm.pushScriptOnStart = new TaxiToGateEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, true);

            return script;
        }
    } 
}
