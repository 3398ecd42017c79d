/*
 * Wraps a caller-supplied text and speech phrase in a script that holds a single traffic
 * communication. It adds no controller instruction, pilot reply or evaluator.
 */
namespace AICommunicationSystem
{
    public class GenericTrafficOutgoingScript : ScriptGenerator
    {
        private TextSpeakPhrase tsPhrase;
        
        public GenericTrafficOutgoingScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, TextSpeakPhrase tsPhrase) 
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.tsPhrase = tsPhrase;
        }
    
        public override Script GenerateScript()
        {
            //common data
            CommonData commonData = ControllerAI.CommonData;
    
            //script
            Script script = new Script(OnScriptComplete);

            trafficComm = script.NewTrafficCommunication();
            trafficComm.transmission.NewPhrase(tsPhrase.text, tsPhrase.speak);
            
            return script;
        }
    }
}
