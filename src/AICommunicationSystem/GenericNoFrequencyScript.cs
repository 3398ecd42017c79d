/*
 * Tells the aircraft that the named service is not available at its destination airport and
 * approves a frequency change. The pilot then reads back the approval as a handoff action that
 * accepts any response. The destination ICAO code from the flight plan is the key into the airport
 * data, so a flight plan is needed.
 */
namespace AICommunicationSystem
{
    public class GenericNoFrequencyScript : ScriptGenerator
    {
        private string frequencyName;
        
        public GenericNoFrequencyScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string frequencyName) 
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.frequencyName = frequencyName;
        }
    
        public override Script GenerateScript()
        {
            //common data
            CommonData commonData = ControllerAI.CommonData;
            
            //script
            Script script = new Script(OnScriptComplete);
        
            //acquire relevant information
            string icaoId = TargetAircraft.FlightPlan.planDestinationIcao;
            string airportName = WordConverter.FormatAirportName(commonData.AirportData.AirportsByIcao[icaoId].name);
            // Two sign-offs are built: the controller's from the controller's region and the
            // pilot's from the aircraft's own region, so each side closes with its own
            // phraseology.
            string signOff = ScriptCommon.Signoff(ControllerAI.Region, commonData);
            string ownSignOff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData);
            
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, no {frequencyName} services available at {airportName}, frequency change approved{signOff}.",
                                           $"{callsignSpoken}, no {frequencyName} services available at {airportName}, frequency change approved{signOff}.");
            // The info boxes are cleared, so this transmission shows none.
            atcComm.infoBoxItemData.ClearInfoBoxes();

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff);
            action.transmission.NewPhrase($"Frequency change approved, {callsignText}{ownSignOff}.",
                                          $"Frequency change approved, {callsignSpoken}{ownSignOff}.");

            evaluator = action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join);
            // No keywords are added; any pilot response passes.
            evaluator.passOnAnyResponse = true;
            
            return script;
        }
    }
}
