/*
 * Starts with the pilot stating its callsign, then gives a heading toward the next fix or the
 * current vector. If the aircraft is vectoring, or its valid current waypoint is flagged as
 * go-around, the current vector is recalculated and repeated with the helper's evaluators. If
 * there is no current waypoint, the controller says "unable". Otherwise a custom vector toward the
 * current waypoint is computed and the controller says "direct" followed by the waypoint and that
 * vector. The last two branches accept any pilot response.
 */
using System;
using System.Linq;

namespace AICommunicationSystem
{
    public class HeadingToFixScript : ScriptGenerator
    {
        public HeadingToFixScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) 
            : base(targetAircraft, controllerAI, isProxy)
        {
        }
    
        public override Script GenerateScript()
        {
            //common data
            CommonData commonData = ControllerAI.CommonData;
    
            //script 
            Script script = new Script(OnScriptComplete);
            
            //references
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            // The validity test comes first, so the go-around flag is read only for a real
            // waypoint. An invalid waypoint therefore never selects the vector branch through that
            // flag.
            bool isVectoring = flags.currentVectorInstruction.IsInVectorSegment ||
                               (!TargetAircraft.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint) && TargetAircraft.WaypointPath.CurrentWaypoint.isGoAround);
            WaypointPath path = TargetAircraft.WaypointPath;

            //action
            pilotComm = script.NewPilotCommunication();
            // The callsign number is matched as an exact callsign; a null number becomes an empty
            // keyword.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, $"{callsignText}.", callsignSpoken);
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact);
            evaluator.atcResponse.NewPhrase($"Aircraft calling, say callsign.");
            
            //process vector
            if (isVectoring)
            {
                // Recalculated before it is turned into phrases, so the words come from the
                // recalculated values and not from what the instruction last held.
                flags.currentVectorInstruction.RecalculateInstruction();

                // Passes false as the last argument, where ConfirmNextFixHeadingScript passes
                // true.
                ScriptCommon.TsVectorInstruction tsVector = ScriptCommon.ReturnVectorInstruction(TargetAircraft, ControllerAI, flags.currentVectorInstruction, false);
                TextSpeakPhrase tsInstruction = tsVector.instruction;

                //transmission
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, {tsInstruction.text}.",
                                               $"{callsignSpoken}, {tsInstruction.speak}.");

                foreach (InfoBoxItemData.InfoBoxData itemData in tsVector.infoBoxItems.infoBoxItems)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(itemData.title, itemData.info);
                }

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
                
                action.transmission.NewPhrase($"{tsInstruction.text.CapitalizeFirstInSentence()}, {callsignText}.",
                                              $"{tsInstruction.speak.CapitalizeFirstInSentence()}, {callsignSpoken}.");
                
                // The readback is judged with a new list of the vector helper's own evaluators,
                // replacing any already on the parse entry.
                action.parseEntry.parseEvaluators = tsVector.evaluators.ToList();
            }
            else if (path.CurrentWaypoint.Equals(Waypoint.invalidWaypoint))
            {
                // Same "unable" reply as ConfirmNextFixHeadingScript when there is no current
                // waypoint.
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, unable.", 
                                               $"{callsignSpoken}, unable.");

                pilotComm = script.NewPilotCommunication();
                string tsAcknowledge = ScriptCommon.ReturnGenericAcknowledge();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
                action.transmission.NewPhrase($"{tsAcknowledge.CapitalizeFirstInSentence()}, {callsignText}.", 
                                              $"{tsAcknowledge.CapitalizeFirstInSentence()}, {callsignSpoken}.");
                
                action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join).passOnAnyResponse = true;
            }
            else
            {
                //get the waypoint
                Waypoint cWaypoint = path.CurrentWaypoint;
                // Only the spoken name is used, in both the text and the speech lines; the
                // waypoint id is never shown.
                string waypointSpoken = cWaypoint.nameSpoken;
                
                //get the vector
                flags.customVectorInstruction.CalculateCustomVectorInstruction(cWaypoint, Waypoint.invalidWaypoint);

                // Only the instruction phrase is kept from the helper; its info box items and
                // evaluators are dropped, so this branch shows no info box.
                TextSpeakPhrase tsCustomVector = ScriptCommon.ReturnVectorInstruction(TargetAircraft, ControllerAI, flags.customVectorInstruction, false).instruction;
                
                //transmission
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, direct {waypointSpoken}, {tsCustomVector.text}.", 
                                               $"{callsignSpoken},  direct {waypointSpoken}, {tsCustomVector.speak}.");

                pilotComm = script.NewPilotCommunication();
                string tsAcknowledge = ScriptCommon.ReturnGenericAcknowledge();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
                action.transmission.NewPhrase($"{tsAcknowledge.CapitalizeFirstInSentence()}, direct {waypointSpoken}, {tsCustomVector.text}, {callsignText}.", 
                                              $"{tsAcknowledge.CapitalizeFirstInSentence()}, direct {waypointSpoken}, {tsCustomVector.speak}, {callsignSpoken}.");

                // No keywords are added; any pilot response passes.
                action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join).passOnAnyResponse = true;
            }
            
            return script;
        }
    }
}
