/*
 * Builds a controller-only reply to an aircraft, with no pilot response, and refreshes the
 * controller's actions for that aircraft when it completes.
 */
using UnityEngine;
using static AircraftData;

namespace AICommunicationSystem
{
    public class TraconAcknowledgeEstablishedScript : ScriptGenerator
    {

        public TraconAcknowledgeEstablishedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy){}

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            //--------

            //Proword Play
            //--------

            //controller -> pilot: roger
            atcComm = script.NewAtcCommunication();
            // These are three alternative wordings. The spoken form of "affirm" is written "a
            // firm", while its text form stays "affirm".
            atcComm.transmission.NewPhrase(callsignText + ", roger.", callsignSpoken + ", roger.");
            atcComm.transmission.NewPhrase(callsignText + ", affirm.", callsignSpoken + ", a firm.");
            atcComm.transmission.NewPhrase(callsignText + ", affirmative.", callsignSpoken + ", affirmative.");

            //--------

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
