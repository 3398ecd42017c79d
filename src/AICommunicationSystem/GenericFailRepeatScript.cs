/*
 * Produces a single controller transmission: the callsign followed by the controller's frequency
 * name as a question. No pilot communication, action or evaluator is added.
 */
namespace AICommunicationSystem
{
    public class GenericFailRepeatScript : ScriptGenerator
    {
        public GenericFailRepeatScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) 
            : base(targetAircraft, controllerAI, isProxy)
        {
        }
    
        public override Script GenerateScript()
        {
            //common data
            CommonData commonData = ControllerAI.CommonData;
    
            //script
            Script script = new Script(OnScriptComplete);

            //transmission
            string frequencyName = ControllerAI.CommDetails.commName;
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {frequencyName}?", 
                                           $"{callsignSpoken}, {frequencyName}?");
            
            return script;
        }
    }
}
