/*
 * Corrects an aircraft that is away from its assigned altitude. The controller states the assigned
 * altitude and the current altitude, then repeats the climb or descend instruction. The pilot
 * reads it back, and the readback is checked for the assigned altitude. Both altitudes are
 * converted to words against one transition altitude. That value comes from the flight plan or,
 * when there is none, from a fixed default for the region.
 */
namespace AICommunicationSystem
{
    public class CruiseAltitudeCorrectScript : ScriptGenerator
    {
        public CruiseAltitudeCorrectScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) 
            : base(targetAircraft, controllerAI, isProxy)
        {
        }
    
        public override Script GenerateScript()
        {
            //common data
            CommonData commonData = ControllerAI.CommonData;
    
            //script 
            Script script = new Script(OnScriptComplete);
            
            //get common data
            Phraseology phraseology = ControllerAI.Region;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            int altitudeInt = (int) TargetAircraft.AircraftData.Altitude;
            int speakTransition;
            
            // With a flight plan, the destination transition altitude string is parsed, and
            // int.Parse throws if it is not an integer. Without one, FAA phraseology uses 18000
            // and every other phraseology uses 5000.
            if (flags.hasFlightPlan)
            {
                speakTransition = int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);
            }
            else
            {
                speakTransition = phraseology == Phraseology.FAA ? 18000 : 5000;
            }
            
            //get the flight plan
            string dir = ScriptCommon.ReturnClimbDescendFromAssignedAlt(TargetAircraft, phraseology, false);

            //get the transition
            TextSpeakPhrase tsAlt = StringUtilities.ReturnAltitudeDynamic(flags.assignedAltitude, speakTransition, phraseology, out _, false);
            // Uses the same transition as the assigned altitude, so both altitudes in the sentence
            // are expressed the same way.
            TextSpeakPhrase tsActualAlt = StringUtilities.ReturnAltitudeDynamic(altitudeInt, speakTransition, phraseology, out _, false);

            //transmission
            atcComm = script.NewAtcCommunication();
            // Only the written line capitalizes dir as a sentence start; the spoken line uses dir
            // as returned.
            atcComm.transmission.NewPhrase($"{callsignText}, you were assigned {tsAlt.text}. I show you at {tsActualAlt.text}. {dir.CapitalizeFirstInSentence()} {tsAlt.text}.",
                                           $"{callsignSpoken}, you were assigned {tsAlt.speak}. I show you at {tsActualAlt.speak}. {dir} {tsAlt.speak}.");
            // The item title is dir with every word capitalized, and its value is the assigned
            // altitude.
            atcComm.infoBoxItemData.NewInfoBoxItem(dir.CapitalizeFirstLetterInAllWords(), tsAlt.text);

            //action
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            // Two readback phrasings are registered, opening with "Roger" and with "Wilco".
            action.transmission.NewPhrase($"Roger, {dir.CapitalizeFirstInSentence()} {tsAlt.text}, {callsignText}.",
                                          $"Roger, {dir.CapitalizeFirstInSentence()} {tsAlt.speak}, {callsignSpoken}.");
            action.transmission.NewPhrase($"Wilco, {dir.CapitalizeFirstInSentence()} {tsAlt.text}, {callsignText}.",
                                          $"Wilco, {dir.CapitalizeFirstInSentence()} {tsAlt.speak}, {callsignSpoken}.");

            //action evaluator
            evaluator = action.parseEntry.NewEvaluator();
            // This check uses the text form of the altitude, like the other scripts.
            evaluator.NewKeyword(tsAlt.text ?? "", KeywordParseRule.NumericExact);
            // The correction restates the instruction without the current altitude.
            evaluator.atcResponse.NewPhrase($"Negative, {dir} {tsAlt.text}.",
                                            $"Negative, {dir} {tsAlt.speak}.");
            
            //return
            return script;
        }
    }
}
