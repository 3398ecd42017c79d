/*
 * Hands the aircraft off to tower. It picks either the aircraft's destination airport or the
 * controller's own airport, then looks up that airport's tower frequency and name for the assigned
 * runway. It builds the contact-tower instruction, two pilot readbacks and an evaluator that
 * checks the frequency. The frequency is kept in a field because OnScriptComplete, registered with
 * the Script, uses it to auto-tune the aircraft's radio. That field is set only once
 * GenerateScript has run.
 */
namespace AICommunicationSystem
{
    public class GenericTowerHandoffScript : ScriptGenerator
    {
        /// <summary>
        /// Written in GenerateScript and read in OnScriptComplete. Until generation it holds its
        /// default value.
        /// </summary>
        private TextSpeakPhrase towerComm;
        private bool useAircraftDestAirport;
        
        public GenericTowerHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool useAircraftDestAirport) 
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.useAircraftDestAirport = useAircraftDestAirport;
        }
    
        public override Script GenerateScript()
        {
            //script
            Script script = new Script(OnScriptComplete);
            
            //common data
            CommonData commonData = ControllerAI.CommonData;
            
            //get the correct airport
            Airport airport = useAircraftDestAirport ? 
                TargetAircraft.ReturnDestAirport() : ControllerAI.Airport;
            
            //frequencies
            towerComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(airport.icaoId, Frequency.Tower, 
                                                                          ControllerAI.Region, commonData, TargetAircraft.AircraftStateFlags.assignedRunway);
            
            //acquire relevant information
            CommDetails commDetails = airport.ReturnCommDetailsByFrequency(Frequency.Tower, TargetAircraft.AircraftStateFlags.assignedRunway);
            // A null converted name becomes an empty string, which leaves a doubled space before
            // the frequency.
            string towerName = WordConverter.ConvertFrequencyName(commDetails.commName, airport, commDetails, airport.region, false) ?? "";

            // Both sign-offs pass false as the third argument, unlike GenericNoFrequencyScript.
            // The controller's uses the controller region and the pilot's uses the aircraft's
            // region.
            string signOff = ScriptCommon.Signoff(ControllerAI.Region, commonData, false);
            string ownSignOff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false);
            
            //transmission
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, contact {towerName} {towerComm.text}{signOff}.", 
                                           $"{callsignSpoken}, contact {towerName} {towerComm.speak}{signOff}.");
            // The info box carries only the frequency, not the tower name.
            atcComm.infoBoxItemData.NewInfoBoxItem($"Tower Frequency", towerComm.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff);
            action.transmission.NewPhrase($"Contact tower {towerComm.text}, {callsignText}{ownSignOff}.",
                                          $"Contact tower {towerComm.speak}, {callsignSpoken}{ownSignOff}.");
            // A second readback phrasing uses "Over to tower" with the same frequency and
            // sign-off.
            action.transmission.NewPhrase($"Over to tower {towerComm.text}, {callsignText}{ownSignOff}.",
                                          $"Over to tower {towerComm.speak}, {callsignSpoken}{ownSignOff}.");
            
            evaluator = action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join);
            // The frequency text is matched with the RadioExact rule; a null text becomes an empty
            // keyword.
            evaluator.NewKeyword(towerComm.text ?? "", KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase($"tower on {towerComm.text}", $"tower on {towerComm.speak}");

            return script;
        }

        public override void OnScriptComplete()
        {
            // Tunes using the frequency text stored during generation; the "!" does not check it
            // for null.
            ControllerAI.TryAutoTuneRadio(TargetAircraft, towerComm.text!);
        }
    }
}
