/*
 * Wraps a ready-made text and speech phrase, chosen by the caller, in a script with one generic
 * communication created with true. No reply, action or evaluator is added.
 */
namespace AICommunicationSystem
{
    public class GenericPlayerAutoScript : ScriptGenerator
    {
        private TextSpeakPhrase tsPhrase;
        
        public GenericPlayerAutoScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, TextSpeakPhrase tsPhrase) 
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

            playerAutoComm = script.NewGenericCommunication(true);
            playerAutoComm.transmission.NewPhrase(tsPhrase.text, tsPhrase.speak);
            
            return script;
        }
    }
}
