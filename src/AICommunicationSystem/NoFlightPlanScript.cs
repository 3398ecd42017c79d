/*
 * Tells the aircraft that the controller has no flight plan on file for it and asks it to file one
 * before calling again. There are two controller phrasings and three pilot acknowledgements, with
 * an evaluator that accepts any response. The controller names itself with the frequency name from
 * its CommDetails. Nothing here reads the aircraft's flight plan.
 */
namespace AICommunicationSystem
{
    public class NoFlightPlanScript : ScriptGenerator
    {
        public NoFlightPlanScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) 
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
            string commonName = ControllerAI.CommDetails.commName;
            atcComm = script.NewAtcCommunication();
            // The frequency name follows the callsign, so the controller identifies itself before
            // the request.
            atcComm.transmission.NewPhrase($"{callsignText}, {commonName}, looks like I don't have a flight plan filed for you. Please file your flight plan before contacting me.",
                                           $"{callsignSpoken}, {commonName}, looks like I don't have a flight plan filed for you. Please file your flight plan before contacting me.");
            // A second phrasing of the same request asks the pilot to file the plan and then call
            // again.
            atcComm.transmission.NewPhrase($"{callsignText}, {commonName}, I don't seem to have a flight plan on file for you. Please file your flight plan and contact me again.",
                                           $"{callsignSpoken}, {commonName}, I don't seem to have a flight plan on file for you. Please file your flight plan and contact me again.");

            //action
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            // Three acknowledgements are registered, with "Roger", "Wilco", and "Roger" followed
            // by a closing remark.
            action.transmission.NewPhrase($"Roger, {callsignText}.",
                                          $"Roger, {callsignSpoken}.");
            action.transmission.NewPhrase($"Wilco, {callsignText}.",
                                          $"Wilco, {callsignSpoken}.");
            action.transmission.NewPhrase($"Roger, {callsignText}. Speak to you in a bit.",
                                          $"Roger, {callsignSpoken}. Speak to you in a bit.");
            
            // No keywords are added; any pilot response passes.
            action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join).passOnAnyResponse = true;
            
            //return
            return script;
        }
    }
}
